/*
 * Drives an agent against an HTTP panel process through the panel's operator endpoints.
 * PanelStandIn launches the built panel project and waits until it answers. It then offers helpers
 * that create pair codes, queue commands, set the profile and read results. PanelStandInTests
 * shares one panel as an xunit class fixture and saves unpaired settings before each test. Each
 * test builds an AgentHost, pairs it with a fresh code and uses Until to poll the panel or agent
 * state until it reaches the expected value. AgentLoopWaitTests starts its own panel so it can
 * kill it mid-run and count connection failures in the log.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>Starts the panel stand-in (stubs/PanelStandIn) for the tests; the machine is prepared by stubs/panel.sh --prepare.</summary>
    public sealed class PanelStandIn : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// All operator calls use paths relative to this fixed local address.
        /// </summary>
        private readonly HttpClient _operator = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };

        public PanelStandIn()
        {
            var project = StubFolder("PanelStandIn");
            // Runs the compiled dll from the project's bin folder, so the panel project must
            // already be built.
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(project, "bin", "Debug", "net10.0", "PanelStandIn.dll") + "\"")
                { WorkingDirectory = project, UseShellExecute = false });
            // Polls the profile endpoint until it answers, sleeping 500 ms after each failure.
            // After 60 retries the when filter stops catching, and the exception escapes after
            // about 30 s.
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
            // Walks up from the folder of the test binaries until it finds the one holding the
            // solution file.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "TorleLix.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            return Path.Combine(root, "stubs", project);
        }

        /// <summary>The stored settings made unpaired, with no business, the trusted panel address and a short poll; not saved.</summary>
        public static AgentSettings UnpairedSettings()
        {
            // Starts from the stored settings so the installation id is kept. It clears token and
            // agent key, points the server at the default, sets a 2 s poll wait and removes every
            // business.
            var settings = AgentSettingsStore.Load();
            settings.Token = settings.AgentKey = null;
            settings.ServerBaseUrl = AgentEndpoints.DefaultServerBaseUrl;
            settings.PollWaitSeconds = 2;
            settings.Companies.Clear();
            return settings;
        }

        public async Task<string> PairCodeFor(int companyId)
        {
            // The panel's reply carries the pair code in its code field.
            return (string)(await PostAsync("operator/pair-codes", new { companyId, companyName = "Business " + companyId }))["code"];
        }

        public async Task<JObject> PostAsync(string path, object body)
        {
            // A null body is sent as an empty JSON object. An empty reply gives null instead of a
            // parse error.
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
            // Kills the process only if it is still running, then waits up to 10 s for it to exit.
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
            // xunit builds a new instance for each test, so every test starts from unpaired saved
            // settings.
            AgentSettingsStore.Save(PanelStandIn.UnpairedSettings());
        }

        internal static async Task Until(Func<Task<bool>> done)
        {
            // Re-checks the condition every 250 ms and fails the test once 30 s have passed.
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
            using (var host = new AgentHost())
            {
                // Pairing happens before Start, and the command is queued before the loop runs, so
                // the first poll picks it up.
                var company = await host.PairAsync(await _panel.PairCodeFor(7), CancellationToken.None);
                Assert.Equal(7, company.companyId);
                Assert.True(AgentSettingsStore.Load().IsPaired);

                var id = (long)(await _panel.PostAsync("operator/commands", new { commandType = "Ping", companyId = 7 }))["commandId"];
                host.Start();
                JObject command = null;
                // The result field gains values only once the agent reports back. Its resultJson
                // is a JSON string holding the agent version.
                await Until(async () => (command = await _panel.GetAsync("operator/commands/" + id))["result"].HasValues);
                host.Stop();
                Assert.True((bool)command["result"]["success"]);
                Assert.Equal(ServerClient.AgentVersion, (string)JObject.Parse((string)command["result"]["resultJson"])["agentVersion"]);
            }
        }

        [Fact]
        public async Task ARevokedTokenShowsAsRevokedAccessAndANewCodePairsAnew()
        {
            using (var host = new AgentHost())
            {
                await host.PairAsync(await _panel.PairCodeFor(9), CancellationToken.None);
                var revokedToken = AgentSettingsStore.Load().Token;
                host.Start();
                await _panel.PostAsync("operator/revoke", null);
                // Once the panel revokes the token, the running loop must mark access as revoked,
                // which the snapshot reports as the Revoked activity.
                await Until(() => Task.FromResult(host.State.AccessRevoked));
                host.Stop();
                Assert.Equal(AgentControl.Activities.Revoked, host.State.Snapshot().activityState);

                // Linking with the rejected token fails, so the same code pairs the agent anew.
                Assert.Equal(10, (await host.PairAsync(await _panel.PairCodeFor(10), CancellationToken.None)).companyId);
                var settings = AgentSettingsStore.Load();
                Assert.NotEqual(revokedToken, settings.Token);
                // Only business 10 is left, so pairing anew replaces the earlier list of
                // businesses.
                Assert.Equal(new[] { 10 }, settings.Companies.Select(x => x.CompanyId));
            }
        }

        [Fact]
        public async Task ProfileSettingsAreAppliedAndAWakeSendsTheStatusOfEachBusinessWithItsDatabase()
        {
            // The profile belongs to the shared panel, so the finally block puts the poll wait
            // back to 25 for later tests.
            await _panel.PostAsync("operator/profile", new { pollWaitSeconds = 3 });
            using (var host = new AgentHost())
            {
                try
                {
                    await host.PairAsync(await _panel.PairCodeFor(21), CancellationToken.None);
                    host.Start();
                    // The agent takes the poll wait from the panel's profile and saves it to the
                    // store.
                    await Until(() => Task.FromResult(AgentSettingsStore.Load().PollWaitSeconds == 3));
                    await Until(() => Task.FromResult(host.State.Snapshot().activityState == AgentControl.Activities.Idle));
                    // The connection is set only in memory. The Wake sent through the pipe makes
                    // the agent report early, and the panel's status then shows the database name.
                    host.State.UpdateConnection(21, new DatabaseConnectionSettings { Server = "localhost,14331", Database = "Acc21", Username = "sa", Password = "x" });
                    Assert.True((await AgentControlClient.SendAsync(AgentControl.Actions.Wake)).success);
                    await Until(async () => (string)(await _panel.GetAsync("operator/status"))["companies"][0]["databaseName"] == "Acc21");
                }
                finally
                {
                    host.Stop();
                    await _panel.PostAsync("operator/profile", new { pollWaitSeconds = 25 });
                }
            }
        }

        [Fact]
        public async Task ThePipePairsLinksASecondBusinessAndPassesOnThePanelsRefusal()
        {
            using (var host = new AgentHost())
            {
                host.Start();
                try
                {
                    // Pair and LinkCompany both go through the control pipe, and the second code
                    // adds a business rather than replacing the first.
                    Assert.True((await AgentControlClient.SendAsync(AgentControl.Actions.Pair, new PairRequestPayload { code = await _panel.PairCodeFor(11) })).success);
                    Assert.True((await AgentControlClient.SendAsync(AgentControl.Actions.LinkCompany, new PairRequestPayload { code = await _panel.PairCodeFor(12) })).success);
                    Assert.Equal(new[] { 11, 12 }, AgentSettingsStore.Load().Companies.Select(x => x.CompanyId).OrderBy(x => x));
                    // The panel refuses the code "1", and its own refusal text is passed through
                    // in the error.
                    var wrong = await AgentControlClient.SendAsync(AgentControl.Actions.LinkCompany, new PairRequestPayload { code = "1" });
                    Assert.Contains("کد اتصال معتبر نیست", wrong.error);
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task ThePipeOpensThePanelWithATicketQueuesAnOfferedUpdateAndUnpairs()
        {
            // The offered update is set on the shared panel's profile and cleared again in the
            // finally block.
            await _panel.PostAsync("operator/profile", new { latestAgentVersion = "9.1.0", latestAgentDownloadUrl = "https://download.sync-service.example/agent-9.1.0.msi", latestAgentSha256 = "00" });
            using (var host = new AgentHost())
            {
                try
                {
                    await host.PairAsync(await _panel.PairCodeFor(31), CancellationToken.None);
                    host.Start();
                    await Until(() => Task.FromResult(host.State.Snapshot().activityState == AgentControl.Activities.Idle));
                    // While paired, OpenPanel returns a single sign-on ticket address.
                    var ticket = (await AgentControlClient.SendAsync(AgentControl.Actions.OpenPanel, new CompanyPayload { companyId = 31 })).Result<OpenPanelResult>();
                    Assert.True(ticket.singleSignOn);
                    Assert.StartsWith("https://my.sync-portal.example/ticket/", ticket.url);

                    // CheckUpdate returns a snapshot with the offered version and also records it
                    // as the pending update.
                    var update = (await AgentControlClient.SendAsync(AgentControl.Actions.CheckUpdate)).Result<AgentStatusSnapshot>();
                    Assert.Equal("9.1.0", update.updateAvailableVersion);
                    Assert.Equal("9.1.0", host.State.PendingUpdate.version);

                    // After Unpair, OpenPanel falls back to the address from PlainPanelUrl with
                    // singleSignOn false.
                    Assert.False((await AgentControlClient.SendAsync(AgentControl.Actions.Unpair)).Result<AgentStatusSnapshot>().paired);
                    Assert.False(AgentSettingsStore.Load().IsPaired);
                    var plain = (await AgentControlClient.SendAsync(AgentControl.Actions.OpenPanel, new CompanyPayload { companyId = 31 })).Result<OpenPanelResult>();
                    Assert.Equal((AgentHost.PlainPanelUrl(AgentSettingsStore.Load()), false), (plain.url, plain.singleSignOn));
                }
                finally
                {
                    host.Stop();
                    await _panel.PostAsync("operator/profile", new { latestAgentVersion = (string)null, latestAgentDownloadUrl = (string)null, latestAgentSha256 = (string)null });
                }
            }
        }

        [Fact]
        public async Task SelfUpdateDownloadsOnlyANewerVersionFromTheDownloadHostAndChecksItsHash()
        {
            // A unique installer name keeps an earlier run's file from matching. The file goes
            // into the panel project's downloads folder, and its SHA-256 is written as lowercase
            // hex.
            var name = "agent-" + Guid.NewGuid().ToString("N") + ".msi";
            var bytes = Encoding.UTF8.GetBytes("installer " + name);
            var downloads = Directory.CreateDirectory(Path.Combine(PanelStandIn.StubFolder("PanelStandIn"), "downloads")).FullName;
            File.WriteAllBytes(Path.Combine(downloads, name), bytes);
            string hash;
            using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(bytes).Select(x => x.ToString("x2")));
            var url = "https://download.sync-service.example/" + name;
            var file = Path.Combine(AgentSettingsStore.UpdateDirectory, name);
            // Each call builds a fresh AgentState, so nothing from one attempt carries into the
            // next.
            Func<string, string, string, Task> update = (version, from, sha256) =>
                SelfUpdater.TryUpdateAsync(new SelfUpdatePayload { version = version, downloadUrl = from, sha256 = sha256 }, new AgentState(new AgentSettings()), CancellationToken.None);

            // Neither an address on another host nor a version equal to the running one leaves a
            // file.
            await update("9.0.0", "https://cp.sync-service.example/" + name, hash);
            await update(ServerClient.AgentVersion, url, hash);
            Assert.False(File.Exists(file));
            // A wrong hash throws, and no file is left behind.
            await Assert.ThrowsAsync<InvalidOperationException>(() => update("9.0.0", url, "00"));
            Assert.False(File.Exists(file));
            // The checked file stays; the Windows installer it is handed to is not on this machine.
            await Assert.ThrowsAsync<Win32Exception>(() => update("9.0.0", url, hash));
            Assert.Equal(bytes, File.ReadAllBytes(file));
        }
    }

    public class AgentLoopWaitTests
    {
        [Fact]
        public async Task WakesMadeDuringAPollEndAtMostTheNextWait()
        {
            // A fresh log folder means the only file read afterwards holds this run's lines.
            var logs = Path.Combine(Path.GetTempPath(), "torlelix-wait-" + Guid.NewGuid().ToString("N"));
            TorriTecLog.Configure(logs);
            AgentSettingsStore.Save(PanelStandIn.UnpairedSettings());
            using (var panel = new PanelStandIn())
            using (var host = new AgentHost())
            {
                await host.PairAsync(await panel.PairCodeFor(7), CancellationToken.None);
                host.Start();
                await PanelStandInTests.Until(() => Task.FromResult(host.State.Snapshot().activityState == AgentControl.Activities.Idle));
                // Five wakes come while idle, and then the panel is killed. Within 3 s the log
                // must hold exactly one unreachable line, so the wakes do not each cause a failed
                // poll.
                for (var i = 0; i < 5; i++) host.State.Wake();
                panel.Dispose();
                await Task.Delay(3000);
                // The log is closed before the host stops and before its file is read.
                TorriTecLog.Close();
                host.Stop();
            }
            var lines = File.ReadAllLines(Directory.GetFiles(logs)[0]);
            Assert.Single(lines, line => line.Contains("Server unreachable"));
        }
    }
}
