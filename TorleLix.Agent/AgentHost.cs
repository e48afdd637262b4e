/*
 * Runs the agent as a background service. While it is paired, a single loop does periodic upkeep,
 * long-polls the server for commands, runs each one through the command executor and posts its
 * result back. One AgentState object is shared with the executor and the local control server. Its
 * WakeRequested event releases a semaphore that cuts the loop's waits short, and its
 * SettingsChanged event rebuilds the HTTP client when the server URL or token changes. Start must
 * come before Stop. Failed server calls back off from 5 seconds, doubling up to 5 minutes. A
 * rejected token parks the loop for 2 minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;

namespace TorleLix.Agent
{
    /// <summary>
    /// Owns the server client, the control server, the stop token source and the wake semaphore.
    /// Stop shuts down the loop and the control server. Dispose only releases these objects.
    /// </summary>
    internal sealed class AgentHost : IDisposable
    {
        /// <summary>
        /// After each failed server call the backoff doubles, capped at MaximumBackoff: 5, 10, 20,
        /// 40, 80, 160, then 300 seconds. A successful poll or pairing resets it to this value.
        /// </summary>
        private static readonly TimeSpan MinimumBackoff = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(5);
        /// <summary>
        /// MaintainAsync compares these intervals against stamps that start at DateTime.MinValue,
        /// so the first paired pass refreshes the profile and checks every database at once.
        /// </summary>
        private static readonly TimeSpan ProfileRefreshInterval = TimeSpan.FromMinutes(60);
        private static readonly TimeSpan ConnectionCheckInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan SelfUpdateRetryDelay = TimeSpan.FromMinutes(10);
        /// <summary>
        /// Passed to the progress reporter's flush after each command, before the result is posted.
        /// </summary>
        private static readonly TimeSpan ProgressFlushWait = TimeSpan.FromSeconds(2);

        private readonly AgentState _state;
        private readonly CommandExecutor _executor;
        private readonly LocalControlServer _controlServer;
        private readonly CancellationTokenSource _stopping = new CancellationTokenSource();
        /// <summary>
        /// Starts at zero, so a wait only ends early after a release. WakeRequested releases only
        /// when the count is zero, so wakes from that path never pile up beyond one.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        private ServerClient _client;
        private Task _loop;
        /// <summary>
        /// The "url|token" string the current client was built from. Ordinal equality with it lets
        /// RecreateClient skip rebuilding.
        /// </summary>
        private string _clientIdentity;
        /// <summary>
        /// DateTime.MinValue means "due now". RequestStatusReport sets it back to MinValue to force
        /// a report on the next maintenance pass.
        /// </summary>
        private DateTime _lastStatusReportUtc = DateTime.MinValue;
        private DateTime _lastProfileUtc = DateTime.MinValue;
        private DateTime _lastConnectionCheckUtc = DateTime.MinValue;
        private TimeSpan _backoff = MinimumBackoff;

        public AgentHost()
        {
            // The executor and the control server both receive this same state object, so
            // settings, profile and activity are shared between them.
            _state = new AgentState(AgentSettingsStore.Load());
            _executor = new CommandExecutor(_state);
            _controlServer = new LocalControlServer(_state, this);

            _state.WakeRequested += delegate { if (_wake.CurrentCount == 0) _wake.Release(); };
            // Any settings change calls RecreateClient, which returns early unless the URL or the
            // token actually differ.
            _state.SettingsChanged += delegate { RecreateClient(); };

            // Builds the first client here so _client exists before the loop or any public method
            // uses it.
            RecreateClient();
        }

        public AgentState State { get { return _state; } }

        public void Start()
        {
            TorriTecLog.Information("WELVALIX TSP Sync agent {Version} starting on {Machine} as {Account}", ServerClient.AgentVersion, Environment.MachineName, _state.ServiceAccount);
            _controlServer.Start(_stopping.Token);
            TrayLauncher.EnsureRunningInConsoleSession();
            // The loop runs on the thread pool. _loop is kept so Stop can wait for it.
            _loop = Task.Run(() => RunAsync(_stopping.Token));
        }

        public void Stop()
        {
            // Cancelling reaches the poll and any WaitAsync through the shared token. The release
            // also ends a wait on the semaphore directly.
            _stopping.Cancel();
            _wake.Release();
            // Waits at most 20 seconds and then carries on regardless. A faulted loop's
            // AggregateException is swallowed so the control server still gets stopped.
            try { _loop?.Wait(TimeSpan.FromSeconds(20)); } catch (AggregateException) { }
            _controlServer.Stop();
            TorriTecLog.Information("WELVALIX TSP Sync agent stopped");
        }

        /// <summary>
        /// Uses a short-lived client built from the current URL, not _client. When already paired,
        /// it first tries to link another business with the existing token. Only a token rejection
        /// falls through to a full pairing with the same code. Any other exception reaches the
        /// caller.
        /// </summary>
        public async Task<AgentCompanyInfo> PairAsync(string code, CancellationToken cancellationToken)
        {
            var settings = _state.Settings;
            using (var client = new ServerClient(settings.ServerBaseUrl))
            {
                if (settings.IsPaired)
                {
                    try
                    {
                        client.UseToken(settings.Token);
                        var linked = await client.LinkCompanyAsync(code, cancellationToken).ConfigureAwait(false);
                        // Linking merges into the existing company list. Other companies and their
                        // settings are kept.
                        _state.ReplaceSettings(s =>
                        {
                            var company = s.EnsureCompany(linked.companyId);
                            company.CompanyName = linked.companyName;
                            company.EconomicCode = linked.economicCode;
                            company.DisplayName = linked.displayName;
                            return s;
                        });
                        _state.MarkServerContact();
                        _state.Wake();
                        return linked;
                    }
                    catch (ServerApiException ex) when (ex.IsAgentTokenRejected)
                    {
                        TorriTecLog.Warning("Agent token rejected while linking a business; pairing anew with the same code");
                    }
                }

                var response = await client.PairAsync(new AgentPairRequest
                {
                    code = code,
                    installationId = settings.InstallationId,
                    machineName = Environment.MachineName,
                    osVersion = Environment.OSVersion.VersionString,
                    agentVersion = ServerClient.AgentVersion,
                    serviceAccount = _state.ServiceAccount,
                }, cancellationToken).ConfigureAwait(false);

                // Full pairing replaces the credentials and, through ApplyPairing, drops every
                // other company.
                _state.ReplaceSettings(s => ApplyPairing(s, response, DateTime.UtcNow));

                _state.MarkServerContact();
                // The reset makes the loop's next failure start at 5 seconds again. Wake ends the
                // 30-second unpaired wait early, so polling starts right away.
                _backoff = MinimumBackoff;
                _state.Wake();
                TorriTecLog.Information("Agent paired with company {CompanyId}", response.company.companyId);
                return response.company;
            }
        }

        /// <summary>
        /// Mutates and returns the same settings object. It stores the agent key formatted with
        /// "N", the token and the pairing time, then removes every company except the paired one.
        /// An entry already present under that id survives the RemoveAll, and its names are then
        /// overwritten.
        /// </summary>
        internal static AgentSettings ApplyPairing(
            AgentSettings settings, AgentPairResponse response, DateTime pairedAtUtc)
        {
            settings.AgentKey = response.agentKey.ToString("N");
            settings.Token = response.token;
            settings.PairedAtUtc = pairedAtUtc;
            settings.Companies.RemoveAll(x => x.CompanyId != response.company.companyId);
            var company = settings.EnsureCompany(response.company.companyId);
            company.CompanyName = response.company.companyName;
            company.EconomicCode = response.company.economicCode;
            company.DisplayName = response.company.displayName;
            return settings;
        }

        /// <summary>
        /// Returns null without a server call when unpaired. Unlike MaintainAsync, it neither
        /// applies server settings nor merges company names. It stores the profile and restarts the
        /// hourly refresh timer. freshRelease is passed through unchanged.
        /// </summary>
        public async Task<AgentProfileResponse> RefreshProfileAsync(CancellationToken cancellationToken, bool freshRelease = false)
        {
            if (!_state.Settings.IsPaired) return null;
            var profile = await _client.GetProfileAsync(cancellationToken, freshRelease).ConfigureAwait(false);
            _state.MarkServerContact();
            _state.SetProfile(profile);
            _lastProfileUtc = DateTime.UtcNow;
            return profile;
        }

        /// <summary>
        /// Clears credentials and all companies locally, with no server call. On its next iteration
        /// the loop sees IsPaired false and falls into the 30-second unpaired wait.
        /// </summary>
        public void Unpair()
        {
            _state.ReplaceSettings(s =>
            {
                s.AgentKey = null;
                s.Token = null;
                s.PairedAtUtc = null;
                s.Companies.Clear();
                return s;
            });
            _state.MarkServerFailure("برنامه از معتمد آسا جدا شد؛ برای اتصال دوباره کد اتصال جدید بگیرید.");
        }

        /// <summary>
        /// A non-null candidate holds unsaved settings: it is tested as given and its outcome is
        /// not recorded. With null, the saved database of companyId is tested and the outcome is
        /// recorded against that company. An unconfigured connection yields a failed result rather
        /// than an exception.
        /// </summary>
        public async Task<TestConnectionResult> TestConnectionAsync(int companyId, DatabaseConnectionSettings candidate)
        {
            var connection = candidate ?? _state.Settings.FindCompany(companyId)?.Database;
            if (connection == null || !connection.IsConfigured)
            {
                return new TestConnectionResult { ok = false, message = "اتصال به پایگاه داده برای این کسب‌وکار تنظیم نشده است." };
            }

            var result = await new AccountingDatabase(connection).TestConnectionAsync().ConfigureAwait(false);
            result.message = ExplainServiceAccount(connection, result);

            if (candidate == null) _state.RecordConnectionCheck(companyId, result.ok, result.message);
            return result;
        }

        // On Windows authentication the check runs as the service account, not as the admin
        // at the tray. Saying so turns "cannot connect" into an actionable error instead of a
        // mystery: the account that fails is visible where the operator can act on it.
        private string ExplainServiceAccount(DatabaseConnectionSettings connection, TestConnectionResult result)
        {
            // Only a failed Windows-authentication test gets extra text. Successful tests, SQL
            // logins and null inputs return the message unchanged.
            if (result == null || result.ok || connection == null || connection.AuthMode != AgentDatabaseAuthModes.Windows)
                return result?.message;

            // Falls back to a generic label when the service account name is blank.
            var account = string.IsNullOrWhiteSpace(_state.ServiceAccount) ? "حساب سرویس ویندوز" : _state.ServiceAccount;
            return (result.message ?? string.Empty).TrimEnd()
                + " سرویس WELVALIX TSP Sync با حساب «" + account + "» اجرا می‌شود و اتصال با همین حساب انجام شد؛ یا به این حساب روی پایگاه داده دسترسی بدهید، یا حساب SQL Server وارد کنید، یا سرویس را با حساب ویندوزی دیگری اجرا کنید.";
        }

        /// <summary>
        /// Always yields a URL: the login ticket's URL when one is issued, otherwise the plain
        /// invoices page. The filter lets the caller's own cancellation propagate, while HTTP
        /// timeouts fall back to the plain URL.
        /// </summary>
        public async Task<string> CreatePanelUrlAsync(int companyId, CancellationToken cancellationToken)
        {
            var settings = _state.Settings;
            var fallback = PlainPanelUrl(settings);
            if (!settings.IsPaired) return fallback;

            try
            {
                var ticket = await _client.CreateLoginTicketAsync(companyId, cancellationToken).ConfigureAwait(false);
                return string.IsNullOrWhiteSpace(ticket?.url) ? fallback : ticket.url;
            }
            catch (ServerApiException ex)
            {
                TorriTecLog.Warning("Login ticket not issued: {Error}", ex.Message);
                return fallback;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // A timed-out request surfaces as TaskCanceledException from the HTTP client.
                TorriTecLog.Warning("Login ticket request failed: {Error}", ex.Message);
                return fallback;
            }
        }

        internal static string PlainPanelUrl(AgentSettings settings)
        {
            // Trailing slashes are trimmed, so a base of "panel/" or "panel" both give exactly one
            // slash before the fixed path.
            return settings.PanelBaseUrl.TrimEnd('/') + "/apps/accounting-sync/invoices";
        }

        /// <summary>
        /// With the stamp at MinValue, the next MaintainAsync pass sends a report. The wake
        /// shortens an idle wait. A wake that arrives during a poll is cleared when the poll ends,
        /// and the report then goes out on the next pass.
        /// </summary>
        public void RequestStatusReport()
        {
            _lastStatusReportUtc = DateTime.MinValue;
            _state.Wake();
        }

        /// <summary>
        /// Reads settings afresh on each iteration. Only cancellation of the loop's own token
        /// exits. Every other exception is caught, logged into state and followed by a wait, so the
        /// loop keeps running after any failure.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var settings = _state.Settings;
                    if (!settings.IsPaired)
                    {
                        _state.SetActivity("در انتظار اتصال به معتمد آسا", AgentControl.Activities.Unpaired);
                        await WaitAsync(TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    await MaintainAsync(settings, cancellationToken).ConfigureAwait(false);

                    _state.SetActivity("متصل؛ در انتظار دستور", AgentControl.Activities.Idle);
                    AgentCommandBatch batch;
                    try
                    {
                        // A long poll whose server-side wait comes from settings. While paired,
                        // this call is the loop's pause between iterations.
                        batch = await _client.PollCommandsAsync(settings.PollWaitSeconds, cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // The poll is the loop's wait while paired, so a wake made during it ends with it.
                        _wake.Wait(0);
                    }
                    // Reaching this line means the poll succeeded, so the server counts as
                    // reachable and the backoff starts over.
                    _state.MarkServerContact();
                    _backoff = MinimumBackoff;

                    // A null batch or null command list is treated as empty.
                    foreach (var command in batch?.commands ?? new List<AgentCommandEnvelope>())
                    {
                        // Checked between commands, so a stop ends a batch before its next
                        // command. A running command sees cancellation only through the token
                        // passed into it.
                        cancellationToken.ThrowIfCancellationRequested();
                        await ExecuteAndReportAsync(command, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Reached only for the loop's own token. A timeout's TaskCanceledException,
                    // with the token not cancelled, goes to the server-failure branch instead.
                    break;
                }
                catch (ServerApiException ex) when (ex.IsUnauthorized)
                {
                    // A rejected token marks access as revoked and waits a fixed 2 minutes without
                    // growing the backoff. A new pairing's wake ends that wait early.
                    _state.MarkAccessRevoked("دسترسی این برنامه از پنل معتمد آسا قطع شده است؛ از پنل کد اتصال جدید بگیرید و «اتصال با کد…» را بزنید.");
                    _state.SetActivity("دسترسی باطل شده", AgentControl.Activities.Revoked);
                    TorriTecLog.Warning("Server rejected the agent token: {Message}", ex.Message);
                    await WaitAsync(TimeSpan.FromMinutes(2), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is ServerApiException || ex is TaskCanceledException || ex is IOException)
                {
                    // A timeout gets a fixed message in place of the exception's own text.
                    var message = ex is TaskCanceledException ? "پاسخی از سرور دریافت نشد (timeout)." : ex.Message;
                    _state.MarkServerFailure(message);
                    _state.SetActivity("در تلاش برای اتصال به سرور", AgentControl.Activities.Connecting);
                    TorriTecLog.Warning("Server unreachable, retrying in {Backoff}: {Message}", _backoff, message);
                    await WaitAsync(_backoff, cancellationToken).ConfigureAwait(false);
                    // The doubling happens after the wait, so the first failure waits the current
                    // backoff. Math.Min caps the ticks at 5 minutes, so the value cannot keep
                    // growing.
                    _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaximumBackoff.Ticks));
                }
                catch (Exception ex)
                {
                    // Unexpected errors wait the current backoff without doubling it.
                    TorriTecLog.Error(ex, "Agent loop failed unexpectedly");
                    _state.MarkServerFailure(ex.Message);
                    await WaitAsync(_backoff, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        // Between commands: profile (configuration lifeline), connection checks and health report.
        private async Task MaintainAsync(AgentSettings settings, CancellationToken cancellationToken)
        {
            // One timestamp is taken for the whole pass. Each task that runs sets its stamp to
            // this value.
            var now = DateTime.UtcNow;

            // Hourly, or at once after RecreateClient resets _lastProfileUtc for a new URL or
            // token.
            if (now - _lastProfileUtc >= ProfileRefreshInterval)
            {
                var profile = await _client.GetProfileAsync(cancellationToken).ConfigureAwait(false);
                _state.MarkServerContact();
                _state.SetProfile(profile);
                _lastProfileUtc = now;
                // A changed poll wait or report cadence must take effect on this connection,
                // not after a service restart.
                ApplyServerSettings(profile);

                // Null fields from the server keep the stored names. Companies the server lists
                // but settings lack are added through EnsureCompany.
                if (profile?.companies != null)
                {
                    _state.ReplaceSettings(current =>
                    {
                        foreach (var c in profile.companies)
                        {
                            var company = current.EnsureCompany(c.companyId);
                            company.CompanyName = c.companyName ?? company.CompanyName;
                            company.EconomicCode = c.economicCode ?? company.EconomicCode;
                            company.DisplayName = c.displayName ?? company.DisplayName;
                        }
                        return current;
                    });
                }
            }

            if (now - _lastConnectionCheckUtc >= ConnectionCheckInterval)
            {
                // Stamped before the checks, so each check runs at most once per interval even if
                // one of them throws.
                _lastConnectionCheckUtc = now;
                // Only configured databases are tested, one after another. Each result is recorded
                // per company.
                foreach (var company in _state.Settings.Companies.Where(x => x.Database.IsConfigured))
                {
                    var result = await new AccountingDatabase(company.Database).TestConnectionAsync().ConfigureAwait(false);
                    _state.RecordConnectionCheck(company.CompanyId, result.ok, result.message);
                }
            }

            // The report interval has a 60-second floor: a setting of 0 or 30 gives 60, while 300
            // stays 300.
            if (now - _lastStatusReportUtc >= TimeSpan.FromSeconds(Math.Max(60, settings.StatusReportSeconds)))
            {
                await _client.ReportStatusAsync(_state.BuildStatusReport(), cancellationToken).ConfigureAwait(false);
                _state.MarkServerContact();
                _lastStatusReportUtc = now;
            }

            // Uses a fresh clock rather than now, since the tasks above may have taken time.
            var pendingUpdate = _state.TakePendingUpdate(DateTime.UtcNow);
            if (pendingUpdate != null)
            {
                try
                {
                    // A failed update does not fail the pass unless the loop is stopping.
                    // RetryUpdateLater either reschedules it 10 minutes later or, when it returns
                    // false, gives up until the server offers the update again.
                    await SelfUpdater.TryUpdateAsync(pendingUpdate, _state, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    if (_state.RetryUpdateLater(pendingUpdate, DateTime.UtcNow.Add(SelfUpdateRetryDelay)))
                    {
                        TorriTecLog.Warning("Self-update to {Version} failed; trying again in {Delay}: {Error}",
                            pendingUpdate.version, SelfUpdateRetryDelay, ex.GetBaseException().Message);
                    }
                    else
                    {
                        TorriTecLog.Error(ex, "Self-update to {Version} failed {Attempts} times; waiting for the server to offer it again",
                            pendingUpdate.version, AgentState.MaxUpdateRetries + 1);
                    }
                }
            }
        }

        // Operator-facing Persian phrasing for the activity label. The typed (English) names
        // stay in logs.
        private static string Describe(string commandType)
        {
            // Unknown command types fall to the default label, which appends the raw type name.
            switch (commandType)
            {
                case "QueryInvoices": return "در حال خواندن فهرست صورتحساب‌ها";
                case "ReadInvoiceRows": return "در حال خواندن اقلام صورتحساب";
                case "WriteInvoiceLogs": return "در حال نوشتن نتیجه ارسال در نرم‌افزار حسابداری";
                case "UpdateInvoiceLogs": return "در حال به‌روزرسانی وضعیت صورتحساب‌ها";
                case "ListInvoiceLogs": return "در حال خواندن ارسال‌های قبلی";
                case "ClearFailedInvoiceLogs": return "در حال پاک کردن لاگ خطاها در نرم‌افزار حسابداری";
                case "ListDatabaseObjects": return "در حال جستجوی Viewها در پایگاه داده";
                case "TestConnection": return "در حال آزمایش اتصال پایگاه داده";
                case "GetSchemaStatus": return "در حال بررسی ساختار پایگاه داده";
                case "EnsureLogTables": return "در حال آماده‌سازی جدول‌های گزارش";
                case "ApplyScript": return "در حال اجرای اسکریپت روی پایگاه داده";
                case "RunProcedure": return "در حال اجرای رویه پایگاه داده";
                case "UpdateConnection": return "در حال به‌روزرسانی تنظیمات اتصال";
                case "SetFiscalYearDatabase": return "در حال تنظیم پایگاه داده سال مالی";
                case "SelfUpdate": return "در حال به‌روزرسانی برنامه";
                case "Ping": return "در حال پاسخ به بررسی سلامت";
                default: return "در حال اجرای " + commandType;
            }
        }

        /// <summary>
        /// Zero or negative poll and report values from the server are ignored, so local values
        /// stay in place. The auto-update flag is always compared. If nothing differs, settings are
        /// not replaced at all.
        /// </summary>
        private void ApplyServerSettings(AgentProfileResponse profile)
        {
            if (profile == null) return;

            var current = _state.Settings;
            bool pollChanged = profile.pollWaitSeconds > 0 && profile.pollWaitSeconds != current.PollWaitSeconds;
            bool statusChanged = profile.statusReportSeconds > 0 && profile.statusReportSeconds != current.StatusReportSeconds;
            bool updateChanged = profile.autoUpdateEnabled != current.AutoUpdateEnabled;

            if (!pollChanged && !statusChanged && !updateChanged) return;

            _state.ReplaceSettings(c =>
            {
                if (pollChanged) c.PollWaitSeconds = profile.pollWaitSeconds;
                if (statusChanged) c.StatusReportSeconds = profile.statusReportSeconds;
                if (updateChanged) c.AutoUpdateEnabled = profile.autoUpdateEnabled;
                return c;
            });
            TorriTecLog.Information("Settings from the panel applied: poll {Poll} s, status {Status} s, automatic updates {AutoUpdate}",
                _state.Settings.PollWaitSeconds, _state.Settings.StatusReportSeconds, _state.Settings.AutoUpdateEnabled);
        }

        /// <summary>
        /// Order of steps: set the activity, run the command inside its correlation scope, report
        /// the sent bytes, flush progress, update counters and logs, then post the result.
        /// </summary>
        private async Task ExecuteAndReportAsync(AgentCommandEnvelope command, CancellationToken cancellationToken)
        {
            _state.SetActivity(Describe(command.commandType), AgentControl.Activities.Working);

            using (CorrelationContext.Begin(command.correlationId, null, "AgentCommand"))
            {
                // Progress is sent under the command key through the current client's progress
                // endpoint.
                var progress = new CommandProgressReporter(command.commandKey, _client.ReportCommandProgressAsync);
                var outcome = await _executor.ExecuteAsync(command, cancellationToken, progress).ConfigureAwait(false);
                if (outcome.Success && outcome.ResultJson != null)
                {
                    // The byte count is the UTF-8 size of the result. For example, "{}" is 2
                    // bytes, and each Persian letter counts 2 bytes.
                    progress.Report(AgentCommandSteps.Send, bytes: Encoding.UTF8.GetByteCount(outcome.ResultJson));
                }
                // Pending progress gets a bounded wait before the result is posted.
                await progress.FlushAsync(ProgressFlushWait).ConfigureAwait(false);

                _state.MarkCommand(outcome.Success);
                // After a fiscal-year database change succeeds, the next maintenance pass sends a
                // status report early.
                if (outcome.Success && string.Equals(command.commandType, "SetFiscalYearDatabase", StringComparison.Ordinal))
                {
                    RequestStatusReport();
                }

                if (outcome.Success)
                {
                    TorriTecLog.Information("Command {CommandType} #{CommandId} completed in {Duration} ms",
                        command.commandType, command.commandId, outcome.DurationMs);
                }
                else
                {
                    TorriTecLog.Warning("Command {CommandType} #{CommandId} failed: {Code} {Message}",
                        command.commandType, command.commandId, outcome.ErrorCode, outcome.ErrorMessage);
                }

                var result = new AgentCommandResultRequest
                {
                    commandKey = command.commandKey,
                    success = outcome.Success,
                    resultJson = outcome.ResultJson,
                    errorCode = outcome.ErrorCode,
                    errorMessage = outcome.ErrorMessage,
                    durationMs = outcome.DurationMs,
                };

                // Up to 5 posts, with delays of 3, 6, 9 and 12 seconds between them. On the fifth
                // failure the filter no longer matches, so the exception reaches RunAsync and the
                // rest of the batch is skipped. A 404 drops the result without retrying.
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        await _client.CompleteCommandAsync(result, cancellationToken).ConfigureAwait(false);
                        _state.MarkServerContact();
                        return;
                    }
                    catch (ServerApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        TorriTecLog.Warning("Server no longer knows command #{CommandId}; result dropped", command.commandId);
                        return;
                    }
                    catch (Exception ex) when (attempt < 5 && (ex is HttpRequestException || ex is TaskCanceledException || ex is ServerApiException))
                    {
                        // The delay honours cancellation, and its exception ends the batch through
                        // RunAsync's cancellation branch.
                        await Task.Delay(TimeSpan.FromSeconds(3 * attempt), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        /// <summary>
        /// Returns after the delay, after a wake or on cancellation, and never throws for
        /// cancellation. Callers therefore rely on checking the token themselves, as the loop
        /// condition does.
        /// </summary>
        private async Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                // The wake semaphore cuts a wait short. WakeRequested and Stop each release it, so
                // a pairing, a status-report request or a shutdown takes effect without sitting
                // out the full delay. A wake made while nothing waits stays counted and ends
                // the next wait at once; more wakes before then add nothing, and one made during
                // a poll ends with the poll, so the backoff and the wait after a 401 run in full.
                await _wake.WaitAsync(delay, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void RecreateClient()
        {
            var settings = _state.Settings;
            // Null parts become empty, so an unpaired client still has a comparable identity.
            var identity = (settings.ServerBaseUrl ?? string.Empty) + "|" + (settings.Token ?? string.Empty);
            if (_client != null && string.Equals(identity, _clientIdentity, StringComparison.Ordinal)) return;

            var old = _client;
            _client = new ServerClient(settings.ServerBaseUrl, settings.Token);
            _clientIdentity = identity;
            // Also forces a profile read on the next pass under the new identity.
            _lastProfileUtc = DateTime.MinValue; // re-read the profile once with the new identity
            // The old client is disposed only after _client points at the new one.
            old?.Dispose();
        }

        /// <summary>
        /// Releases resources only. Cancelling the loop and stopping the control server are done by
        /// Stop.
        /// </summary>
        public void Dispose()
        {
            _stopping.Dispose();
            _wake.Dispose();
            _client?.Dispose();
            _controlServer.Dispose();
        }
    }
}
