using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorleLix.Core;

// The tray program's part, from a console: sends one control action to the running agent and prints the answer.
//   mono AgentControlExample.exe <action> [payload JSON]
// e.g. status, pair '{"code":"123456"}', setConnection '{"companyId":7,"server":"host,1433",...}'
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: AgentControlExample.exe <action> [payload JSON]");
            return 2;
        }
        if (args[0] == AgentControl.Actions.Status)
        {
            var status = await AgentControlClient.GetStatusAsync();
            Console.WriteLine(status == null ? "the agent did not answer" : JsonConvert.SerializeObject(status, Formatting.Indented));
            return status == null ? 1 : 0;
        }
        var response = await AgentControlClient.SendAsync(args[0], args.Length > 1 ? JToken.Parse(args[1]) : null);
        Console.WriteLine(response.success
            ? (response.resultJson == null ? "ok" : JToken.Parse(response.resultJson).ToString(Formatting.Indented))
            : "failed: " + response.error);
        return response.success ? 0 : 1;
    }
}
