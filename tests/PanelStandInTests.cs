using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.Observability;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>Starts the panel stand-in (stubs/PanelStandIn) for the tests; the machine is prepared by stubs/panel.sh --prepare.</summary>
    public sealed class PanelStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly HttpClient _operator = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };

        public PanelStandIn()
        {
            var project = StubFolder("PanelStandIn");
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(project, "bin", "Debug", "net10.0", "PanelStandIn.dll") + "\"")
                { WorkingDirectory = project, UseShellExecute = false });
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    _operator.GetStringAsync("operator/profile").Wait();
                    return;
                }
                catch (AggregateException) when (attempt < 60)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>The folder of a stand-in project under stubs/ of this checkout.</summary>
        public static string StubFolder(string project)
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TorleLix.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            return Path.Combine(root, "stubs", project);
        }

        /// <summary>Unpaired settings that talk to the trusted panel address, with a short poll.</summary>
        public static void ResetSettings()
        {
            var settings = AgentSettingsStore.Load();
            settings.Token = settings.AgentKey = null;
            settings.ServerBaseUrl = AgentEndpoints.DefaultServerBaseUrl;
            settings.PollWaitSeconds = 2;
            settings.Companies.Clear();
            AgentSettingsStore.Save(settings);
        }

        public async Task<JObject> PostAsync(string path, object body)
        {
            var response = await _operator.PostAsync(path, new StringContent(JObject.FromObject(body ?? new object()).ToString(), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
        }

        public async Task<JObject> GetAsync(string path)
        {
            return JObject.Parse(await _operator.GetStringAsync(path));
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            _process.WaitForExit(10000);
            _operator.Dispose();
        }
    }

    public class PanelStandInTests : IClassFixture<PanelStandIn>
    {
        private readonly PanelStandIn _panel;

        public PanelStandInTests(PanelStandIn panel)
        {
            _panel = panel;
            PanelStandIn.ResetSettings();
        }

        private static async Task Until(Func<Task<bool>> done)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!await done())
            {
                Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                await Task.Delay(250);
            }
        }

        [Fact]
        public async Task PairingThenAQueuedCommandComesBackWithTheAgentsResult()
        {
            var code = (string)(await _panel.PostAsync("operator/pair-codes", new { companyId = 7, companyName = "Demo" }))["code"];
            using (var host = new AgentHost())
            {
                var company = await host.PairAsync(code, CancellationToken.None);
                Assert.Equal(7, company.companyId);
                Assert.True(AgentSettingsStore.Load().IsPaired);

                var id = (long)(await _panel.PostAsync("operator/commands", new { commandType = "Ping", companyId = 7 }))["commandId"];
                host.Start();
                JObject command = null;
                await Until(async () => (command = await _panel.GetAsync("operator/commands/" + id))["result"].HasValues);
                host.Stop();
                Assert.True((bool)command["result"]["success"]);
                Assert.Equal(ServerClient.AgentVersion, (string)JObject.Parse((string)command["result"]["resultJson"])["agentVersion"]);
            }
        }

        [Fact]
        public async Task ARevokedTokenShowsAsRevokedAccess()
        {
            var code = (string)(await _panel.PostAsync("operator/pair-codes", new { companyId = 9, companyName = "Revoked" }))["code"];
            using (var host = new AgentHost())
            {
                await host.PairAsync(code, CancellationToken.None);
                host.Start();
                await _panel.PostAsync("operator/revoke", null);
                await Until(() => Task.FromResult(host.State.AccessRevoked));
                host.Stop();
                Assert.Equal(AgentControl.Activities.Revoked, host.State.Snapshot().activityState);
            }
        }
    }

    public class AgentLoopWaitTests
    {
        [Fact]
        public async Task WakesMadeDuringAPollEndAtMostTheNextWait()
        {
            var logs = Path.Combine(Path.GetTempPath(), "torlelix-wait-" + Guid.NewGuid().ToString("N"));
            TorriTecLog.Configure(logs);
            PanelStandIn.ResetSettings();
            using (var panel = new PanelStandIn())
            using (var host = new AgentHost())
            {
                var code = (string)(await panel.PostAsync("operator/pair-codes", new { companyId = 7, companyName = "Demo" }))["code"];
                await host.PairAsync(code, CancellationToken.None);
                host.Start();
                while (host.State.Snapshot().activityState != AgentControl.Activities.Idle) await Task.Delay(100);
                for (var i = 0; i < 5; i++) host.State.Wake();
                panel.Dispose();
                await Task.Delay(3000);
                TorriTecLog.Close();
                host.Stop();
            }
            var lines = File.ReadAllLines(Directory.GetFiles(logs)[0]);
            Assert.Single(lines, line => line.Contains("Server unreachable"));
        }
    }
}
