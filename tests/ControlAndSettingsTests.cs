/*
 * Runs a real AgentHost against the machine's settings store and calls it through the control
 * client. A second test checks the store's one-time move of legacy data and its handling of a
 * missing settings file. Settings are saved before the host starts because the host loads them
 * from the store. The second test deletes the settings file and relies on Load creating settings
 * with a fresh installation id.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using TorleLix.Agent;
using TorleLix.Core;
using Xunit;

namespace TorleLix.Tests
{
    public class ControlAndSettingsTests
    {
        [Fact]
        public async Task TheControlPipeServesStatusSetServerAndRemoveCompany()
        {
            // Two businesses are saved so that, after one is removed, the other can be seen to
            // remain.
            var settings = PanelStandIn.UnpairedSettings();
            settings.EnsureCompany(41).CompanyName = "Kept";
            settings.EnsureCompany(42).CompanyName = "Removed";
            AgentSettingsStore.Save(settings);

            using (var host = new AgentHost())
            {
                host.Start();
                try
                {
                    var status = await AgentControlClient.GetStatusAsync();
                    Assert.False(status.paired);
                    Assert.Equal(settings.InstallationId, status.installationId);

                    // The first address is refused. The second is accepted, and Load reads it
                    // back, so SetServer stores only an address it accepts.
                    var refused = await AgentControlClient.SendAsync(AgentControl.Actions.SetServer, new SetServerPayload { serverBaseUrl = "https://api.sync-service.example.evil.test" });
                    Assert.False(refused.success);
                    var saved = await AgentControlClient.SendAsync(AgentControl.Actions.SetServer, new SetServerPayload { serverBaseUrl = "https://my-api.sync-portal.example" });
                    Assert.True(saved.success);
                    Assert.Equal("https://my-api.sync-portal.example", AgentSettingsStore.Load().ServerBaseUrl);

                    var removed = await AgentControlClient.SendAsync(AgentControl.Actions.RemoveCompany, new CompanyPayload { companyId = 42 });
                    // RemoveCompany answers with a status snapshot in which only business 41 is
                    // left.
                    Assert.Equal(new[] { 41 }, removed.Result<AgentStatusSnapshot>().companies.ConvertAll(x => x.companyId));
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public void LegacySettingsMoveOnceAndALoadWithoutSettingsSavesANewInstallationId()
        {
            // Fresh folders under the temp path keep the move away from the agent's real data
            // folder.
            var legacy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var target = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(legacy, "DatabaseObjectBackups"));
            File.WriteAllText(Path.Combine(legacy, "agent-settings.dat"), "old");
            File.WriteAllText(Path.Combine(legacy, "DatabaseObjectBackups", "view.sql"), "backup");
            // The settings file and the backups subfolder turn up in the target. A second call
            // returns false, so the move runs only once.
            Assert.True(AgentSettingsStore.MigrateLegacyData(legacy, target));
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "agent-settings.dat")));
            Assert.True(File.Exists(Path.Combine(target, "DatabaseObjectBackups", "view.sql")));
            Assert.False(AgentSettingsStore.MigrateLegacyData(legacy, target));

            // With the file gone, Load must produce settings that already carry an installation
            // id.
            File.Delete(AgentSettingsStore.SettingsPath);
            var created = AgentSettingsStore.Load();
            Assert.False(string.IsNullOrWhiteSpace(created.InstallationId));
            // A changed PanelBaseUrl does not survive a save and load, and the default comes back.
            // PollWaitSeconds keeps its value of 11.
            created.PanelBaseUrl = "https://panel.evil.test";
            created.PollWaitSeconds = 11;
            AgentSettingsStore.Save(created);
            var loaded = AgentSettingsStore.Load();
            Assert.Equal(created.InstallationId, loaded.InstallationId);
            Assert.Equal(11, loaded.PollWaitSeconds);
            Assert.Equal(AgentEndpoints.DefaultPanelBaseUrl, loaded.PanelBaseUrl);
        }
    }
}
