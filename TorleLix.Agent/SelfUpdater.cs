using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    /// <summary>
    /// Installs a newer agent offered by the panel: from a trusted download host only, after its SHA-256 is
    /// checked, through the Windows installer. Any failure throws, so the loop tries again later.
    /// </summary>
    internal static class SelfUpdater
    {
        public static async Task TryUpdateAsync(SelfUpdatePayload payload, AgentState state, CancellationToken cancellationToken)
        {
            if (!AgentEndpoints.IsTrustedDownload(payload.downloadUrl))
            {
                TorriTecLog.Warning("Update {Version} refused: {Url} is not a trusted download address", payload.version, payload.downloadUrl);
                return;
            }
            if (!AgentState.IsNewer(payload.version, ServerClient.AgentVersion))
            {
                TorriTecLog.Information("Update {Version} skipped: not newer than {Current}", payload.version, ServerClient.AgentVersion);
                return;
            }

            state.SetActivity("در حال به\u200Cروزرسانی برنامه", AgentControl.Activities.Updating);
            Directory.CreateDirectory(AgentSettingsStore.UpdateDirectory);
            var file = Path.Combine(AgentSettingsStore.UpdateDirectory, Path.GetFileName(new Uri(payload.downloadUrl).LocalPath));
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            using (var response = await http.GetAsync(payload.downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (var output = File.Create(file))
                {
                    await response.Content.CopyToAsync(output).ConfigureAwait(false);
                }
            }

            string actual;
            using (var sha = SHA256.Create())
            using (var input = File.OpenRead(file))
            {
                actual = string.Concat(sha.ComputeHash(input).Select(x => x.ToString("x2")));
            }
            if (!string.Equals(actual, payload.sha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                throw new InvalidOperationException("SHA-256 of the downloaded update is " + actual + ", not " + payload.sha256);
            }

            TorriTecLog.Information("Update {Version} downloaded and checked; starting the installer", payload.version);
            Process.Start(new ProcessStartInfo("msiexec.exe", "/i \"" + file + "\" /qn /norestart") { UseShellExecute = false, CreateNoWindow = true });
        }
    }
}
