using System.ServiceProcess;
using TorleLix.Core;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    internal static class Program
    {
        private static void Main()
        {
            TorriTecLog.Configure(AgentSettingsStore.LogDirectory);
            ServiceBase.Run(new AgentService());
        }
    }

    /// <summary>The Windows service; under Mono it runs with mono-service.</summary>
    internal sealed class AgentService : ServiceBase
    {
        public const string Name = "TorleLixAgent";

        private AgentHost _host;

        public AgentService()
        {
            ServiceName = Name;
        }

        protected override void OnStart(string[] args)
        {
            _host = new AgentHost();
            _host.Start();
        }

        protected override void OnStop()
        {
            _host?.Stop();
            _host?.Dispose();
            _host = null;
            TorriTecLog.Close();
        }
    }
}
