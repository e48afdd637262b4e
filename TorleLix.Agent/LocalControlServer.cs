using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    /// <summary>
    /// Serves the tray program's actions (<see cref="AgentControl.Actions"/>) on the local control pipe, several
    /// clients at once, one framed JSON request and answer at a time.
    /// </summary>
    internal sealed class LocalControlServer : IDisposable
    {
        private readonly AgentState _state;
        private readonly AgentHost _host;
        private CancellationTokenSource _stopping;
        private Task _accepting;

        public LocalControlServer(AgentState state, AgentHost host)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _host = host;
        }

        public void Start(CancellationToken cancellationToken)
        {
            _stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _accepting = Task.Run(() => AcceptAsync(_stopping.Token));
        }

        public void Stop()
        {
            if (_stopping == null) return;
            _stopping.Cancel();
            // A pending wait for a client does not always watch the token (Mono's does not); a client of our
            // own ends it.
            try
            {
                using (var wake = new NamedPipeClientStream(".", AgentControl.PipeName, PipeDirection.InOut)) wake.Connect(500);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
            }
            try { _accepting?.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }

        private async Task AcceptAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                NamedPipeServerStream pipe;
                try
                {
                    pipe = CreatePipe();
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    if (cancellationToken.IsCancellationRequested) { pipe.Dispose(); break; }
                }
                catch (Exception ex) when (cancellationToken.IsCancellationRequested && (ex is OperationCanceledException || ex is ObjectDisposedException || ex is IOException))
                {
                    break;
                }
                catch (Exception ex)
                {
                    TorriTecLog.Error(ex, "Control pipe could not accept a client");
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                    continue;
                }
                var client = pipe;
                _ = Task.Run(() => ServeAsync(client, cancellationToken));
            }
        }

        private static NamedPipeServerStream CreatePipe()
        {
            try
            {
                return new NamedPipeServerStream(AgentControl.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, AgentControl.CreatePipeSecurity());
            }
            catch (PlatformNotSupportedException)
            {
                // Mono has no pipe ACLs; the pipe is then made without one.
                return new NamedPipeServerStream(AgentControl.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            }
        }

        private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
        {
            using (pipe)
            {
                try
                {
                    string message;
                    while ((message = await AgentControl.ReadMessageAsync(pipe, cancellationToken).ConfigureAwait(false)) != null)
                    {
                        var request = JsonConvert.DeserializeObject<ControlRequest>(message, AgentControl.Json) ?? new ControlRequest();
                        var response = await HandleAsync(request, cancellationToken).ConfigureAwait(false);
                        await AgentControl.WriteMessageAsync(pipe, JsonConvert.SerializeObject(response, AgentControl.Json), cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is OperationCanceledException || ex is JsonException || ex is InvalidDataException)
                {
                    TorriTecLog.Warning("Control pipe client dropped: {Error}", ex.Message);
                }
            }
        }

        internal async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellationToken)
        {
            try
            {
                switch (request.action)
                {
                    case AgentControl.Actions.Status:
                        return ControlResponse.Ok(_state.Snapshot());

                    case AgentControl.Actions.Pair:
                    case AgentControl.Actions.LinkCompany:
                        return ControlResponse.Ok(await _host.PairAsync(request.Payload<PairRequestPayload>().code, cancellationToken).ConfigureAwait(false));

                    case AgentControl.Actions.SetConnection:
                        return ControlResponse.Ok(await SetConnectionAsync(request.Payload<SetConnectionPayload>()).ConfigureAwait(false));

                    case AgentControl.Actions.TestConnection:
                        return ControlResponse.Ok(await _host.TestConnectionAsync(request.Payload<CompanyPayload>().companyId, null).ConfigureAwait(false));

                    case AgentControl.Actions.RemoveCompany:
                        var removed = request.Payload<CompanyPayload>().companyId;
                        _state.ReplaceSettings(s => { s.Companies.RemoveAll(x => x.CompanyId == removed); return s; });
                        return ControlResponse.Ok(_state.Snapshot());

                    case AgentControl.Actions.Unpair:
                        _host.Unpair();
                        return ControlResponse.Ok(_state.Snapshot());

                    case AgentControl.Actions.OpenPanel:
                        var url = await _host.CreatePanelUrlAsync(request.Payload<CompanyPayload>().companyId, cancellationToken).ConfigureAwait(false);
                        return ControlResponse.Ok(new OpenPanelResult { url = url, singleSignOn = url != AgentHost.PlainPanelUrl(_state.Settings) });

                    case AgentControl.Actions.SetServer:
                        return SetServer(request.Payload<SetServerPayload>());

                    case AgentControl.Actions.Wake:
                        _host.RequestStatusReport();
                        return ControlResponse.Ok();

                    case AgentControl.Actions.CheckUpdate:
                        var profile = await _host.RefreshProfileAsync(cancellationToken, freshRelease: true).ConfigureAwait(false);
                        if (profile != null && _state.UpdateAvailableVersion != null)
                        {
                            _state.RequestUpdateCheck(new SelfUpdatePayload { version = profile.latestAgentVersion, downloadUrl = profile.latestAgentDownloadUrl, sha256 = profile.latestAgentSha256 });
                        }
                        return ControlResponse.Ok(_state.Snapshot());

                    case AgentControl.Actions.CheckViews:
                        var companyId = request.Payload<CompanyPayload>().companyId;
                        var views = request.Payload<CheckViewsPayload>();
                        var company = _state.Settings.FindCompany(companyId);
                        if (company == null || !company.Database.IsConfigured)
                        {
                            return ControlResponse.Fail("اتصال به پایگاه داده برای این کسب‌وکار تنظیم نشده است.");
                        }
                        var target = CompanyDatabases.For(company).Resolve(views.fiscalYear);
                        return ControlResponse.Ok(await new AccountingDatabase(target.Connection, _state.DatabaseObjectsFor(companyId)).CheckViewsAsync(views).ConfigureAwait(false));

                    default:
                        return ControlResponse.Fail("فرمان «" + request.action + "» برای سرویس شناخته\u200Cشده نیست.");
                }
            }
            catch (HttpRequestException ex)
            {
                return ControlResponse.Fail("سرور معتمد آسا در دسترس نیست: " + ex.GetBaseException().Message);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                TorriTecLog.Warning("Control action {Action} failed: {Error}", request.action, ex.Message);
                return ControlResponse.Fail(ex is System.Data.SqlClient.SqlException ? AccountingDatabase.DescribeSqlError(ex) : ex.Message);
            }
        }

        private async Task<UpdateConnectionResult> SetConnectionAsync(SetConnectionPayload payload)
        {
            var stored = _state.Settings.FindCompany(payload.companyId)?.Database;
            var candidate = new DatabaseConnectionSettings
            {
                Server = payload.server,
                Database = payload.database,
                AuthMode = payload.authMode == AgentDatabaseAuthModes.Windows ? AgentDatabaseAuthModes.Windows : AgentDatabaseAuthModes.SqlServer,
                Username = payload.username,
                Password = payload.keepPassword ? stored?.Password : payload.password
            };
            var test = await _host.TestConnectionAsync(payload.companyId, candidate).ConfigureAwait(false);
            if (payload.testOnly || !test.ok)
            {
                return new UpdateConnectionResult { ok = test.ok, saved = false, message = test.message, test = test };
            }
            _state.UpdateConnection(payload.companyId, candidate);
            _state.RecordConnectionCheck(payload.companyId, true, test.message);
            return new UpdateConnectionResult { ok = true, saved = true, message = "تنظیمات اتصال ذخیره شد.", test = test };
        }

        /// <summary>Only addresses that <see cref="AgentEndpoints"/> trusts are saved; a blank one is left as it is.</summary>
        private ControlResponse SetServer(SetServerPayload payload)
        {
            var server = payload.serverBaseUrl?.Trim();
            var panel = payload.panelBaseUrl?.Trim();
            if ((!string.IsNullOrEmpty(server) && !AgentEndpoints.IsTrustedServer(server)) || (!string.IsNullOrEmpty(panel) && !AgentEndpoints.IsTrustedPanel(panel)))
            {
                return ControlResponse.Fail("این نشانی جزو نشانی\u200Cهای مجاز معتمد آسا نیست.");
            }
            _state.ReplaceSettings(s =>
            {
                if (!string.IsNullOrEmpty(server)) s.ServerBaseUrl = server;
                if (!string.IsNullOrEmpty(panel)) s.PanelBaseUrl = panel;
                return s;
            });
            return ControlResponse.Ok(_state.Snapshot());
        }

        public void Dispose()
        {
            Stop();
            _stopping?.Dispose();
        }
    }
}
