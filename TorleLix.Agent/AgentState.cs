/*
 * Holds the agent's shared runtime state: the current settings, the latest connection-test results
 * per company and per fiscal-year database, server-contact flags, command counters and a single
 * pending self-update slot. Settings change only through ReplaceSettings, which edits a clone,
 * saves it, swaps the reference under a lock and then raises SettingsChanged. RequestUpdateCheck
 * and RetryUpdateLater fill the pending-update slot, and TakePendingUpdate hands it to one caller
 * once its not-before time has passed. Snapshot and BuildStatusReport read the settings reference
 * once and join it with the recorded checks to build status objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;

namespace TorleLix.Agent
{
    internal sealed class AgentState
    {
        /// <summary>
        /// Guards _settings, both check dictionaries and the pending-update fields; the
        /// server-contact, activity and profile properties are assigned without it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<int, ConnectionCheck> _connectionChecks = new Dictionary<int, ConnectionCheck>();
        /// <summary>
        /// Keyed by the string built in FiscalYearKey, because a fiscal year is only unique within
        /// one company.
        /// </summary>
        private readonly Dictionary<string, ConnectionCheck> _fiscalYearChecks = new Dictionary<string, ConnectionCheck>();
        private AgentSettings _settings;
        private long _commandsExecuted;
        private long _commandsFailed;
        /// <summary>
        /// DateTime.MinValue means the pending update may be taken at once.
        /// </summary>
        private DateTime _pendingUpdateNotBeforeUtc = DateTime.MinValue;
        /// <summary>
        /// Retry counting is per update version: this field and _updateRetryCount are reset
        /// together whenever a different version arrives in RetryUpdateLater.
        /// </summary>
        private string _retriedUpdateVersion;
        private int _updateRetryCount;

        /// <summary>
        /// Cap on RetryUpdateLater successes for one version.
        /// </summary>
        public const int MaxUpdateRetries = 3;

        public string CurrentActivity { get; private set; } = "در حال راه‌اندازی";
        public string ActivityState { get; private set; } = AgentControl.Activities.Starting;

        /// <summary>
        /// Kept in memory only and never saved with the settings; it is a concurrent dictionary, so
        /// its accessors do not take _sync.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, DatabaseObjectSettings> _databaseObjects =
            new System.Collections.Concurrent.ConcurrentDictionary<int, DatabaseObjectSettings>();

        public AgentState(AgentSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            StartedAtUtc = DateTime.UtcNow;
            // Can be null when the Windows identity cannot be read.
            ServiceAccount = ResolveServiceAccount();
        }

        public event EventHandler SettingsChanged;
        public event EventHandler WakeRequested;

        public DateTime StartedAtUtc { get; }
        public string ServiceAccount { get; }
        public bool ServerReachable { get; private set; }
        public bool AccessRevoked { get; private set; }
        public DateTime? LastServerContactUtc { get; private set; }
        public string LastServerError { get; private set; }
        public DateTime? LastCommandAtUtc { get; private set; }
        public string UpdateAvailableVersion { get; private set; }
        public SelfUpdatePayload PendingUpdate { get; private set; }

        public AgentProfileResponse LastProfile { get; private set; }

        public AgentSettings Settings
        {
            // Returns the live reference; because ReplaceSettings swaps in a new object instead of
            // editing this one, a caller that reads it once gets one consistent set of values.
            get { lock (_sync) return _settings; }
        }

        /// <summary>
        /// The mutator works on a clone, so if it throws or Save fails, _settings and subscribers
        /// stay untouched. A null return keeps the current settings, but they are still saved and
        /// the event still fires.
        /// </summary>
        public void ReplaceSettings(Func<AgentSettings, AgentSettings> mutate)
        {
            lock (_sync)
            {
                var next = mutate(_settings.Clone()) ?? _settings;
                // Saving before the swap means the in-memory settings never run ahead of what was
                // stored.
                AgentSettingsStore.Save(next);
                _settings = next;
            }
            // Raised after the lock is released, so handlers run without holding _sync.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateConnection(int companyId, DatabaseConnectionSettings connection)
        {
            ReplaceSettings(current =>
            {
                // Stores a clone, so later edits to the caller's object do not reach the stored
                // settings.
                current.EnsureCompany(companyId).Database = connection.Clone();
                return current;
            });
        }

        public void RecordConnectionCheck(int companyId, bool ok, string message)
        {
            lock (_sync)
            {
                // Only the latest result per company is kept; each call overwrites the previous
                // one.
                _connectionChecks[companyId] = new ConnectionCheck
                {
                    Ok = ok,
                    Message = message,
                    CheckedAtUtc = DateTime.UtcNow
                };
            }
        }

        public ConnectionCheck GetConnectionCheck(int companyId)
        {
            lock (_sync)
                return _connectionChecks.TryGetValue(companyId, out var check) ? check : null;
        }

        /// <summary>
        /// A null database removes the assignment for that fiscal year; a non-null one replaces any
        /// previous assignment for it.
        /// </summary>
        public void UpdateFiscalYearDatabase(int companyId, int fiscalYear, FiscalYearDatabaseSettings database)
        {
            ReplaceSettings(current =>
            {
                var company = current.EnsureCompany(companyId);
                // Remove any previous assignment for this fiscal year.
                company.FiscalYearDatabases = (company.FiscalYearDatabases ??
                    new List<FiscalYearDatabaseSettings>())
                    .Where(x => x != null && x.FiscalYear != fiscalYear).ToList();
                if (database != null) company.FiscalYearDatabases.Add(database);
                // Keeps the list ordered by year: existing years 3 and 1 plus a new year 2 become
                // 1, 2, 3.
                company.FiscalYearDatabases = company.FiscalYearDatabases
                    .OrderBy(x => x.FiscalYear).ToList();
                return current;
            });
            // The cached check is cleared only on removal; replacing the database keeps the old
            // check result under the same key until a new check is recorded.
            if (database == null)
                lock (_sync) _fiscalYearChecks.Remove(FiscalYearKey(companyId, fiscalYear));
        }

        public void RecordFiscalYearCheck(int companyId, int fiscalYear, bool ok, string message)
        {
            lock (_sync)
                _fiscalYearChecks[FiscalYearKey(companyId, fiscalYear)] = new ConnectionCheck
                {
                    Ok = ok,
                    Message = message,
                    CheckedAtUtc = DateTime.UtcNow
                };
        }

        public ConnectionCheck GetFiscalYearCheck(int companyId, int fiscalYear)
        {
            lock (_sync)
                return _fiscalYearChecks.TryGetValue(FiscalYearKey(companyId, fiscalYear), out var c) ? c : null;
        }

        public List<FiscalYearDatabaseInfo> DescribeFiscalYearDatabases(CompanySettings company)
        {
            // A null company yields an empty list, so the lambda below never dereferences it.
            return (company?.FiscalYearDatabases ?? new List<FiscalYearDatabaseSettings>())
                .Where(x => x != null).OrderBy(x => x.FiscalYear)
                .Select(x =>
                {
                    // Each entry takes _sync separately through GetFiscalYearCheck, so results for
                    // different years can come from different moments.
                    var check = GetFiscalYearCheck(company.CompanyId, x.FiscalYear);
                    return new FiscalYearDatabaseInfo
                    {
                        fiscalYear = x.FiscalYear,
                        databaseName = x.Database,
                        dateFrom = x.DateFrom,
                        dateToExclusive = x.DateToExclusive,
                        connectionStatus = check == null ? AgentConnectionStatuses.Unknown : (check.Ok ? AgentConnectionStatuses.Ok : AgentConnectionStatuses.Failed),
                        connectionMessage = check?.Message,
                        connectionCheckedAtUtc = check?.CheckedAtUtc
                    };
                }).ToList();
        }

        private static string FiscalYearKey(int companyId, int fiscalYear)
        {
            // Company 5, year 7 gives "5:7".
            return companyId + ":" + fiscalYear;
        }

        /// <summary>
        /// Any successful contact also clears a previous access-revoked state and the last error.
        /// </summary>
        public void MarkServerContact()
        {
            ServerReachable = true;
            AccessRevoked = false;
            LastServerContactUtc = DateTime.UtcNow;
            LastServerError = null;
        }

        /// <summary>
        /// LastServerContactUtc is left alone, so it keeps showing the last good contact.
        /// </summary>
        public void MarkServerFailure(string message)
        {
            ServerReachable = false;
            LastServerError = message;
        }

        public void MarkAccessRevoked(string message)
        {
            // AccessRevoked stays true until the next MarkServerContact.
            MarkServerFailure(message);
            AccessRevoked = true;
        }

        public void MarkCommand(bool success)
        {
            LastCommandAtUtc = DateTime.UtcNow;
            // Updated with Interlocked instead of _sync; Snapshot reads with Interlocked.Read so
            // the 64-bit values are not torn.
            System.Threading.Interlocked.Increment(ref _commandsExecuted);
            // Failures are counted in both totals, so commandsFailed never exceeds
            // commandsExecuted.
            if (!success) System.Threading.Interlocked.Increment(ref _commandsFailed);
        }

        public void RememberDatabaseObjects(int companyId, DatabaseObjectSettings objects)
        {
            // Passing null forgets the company's objects; DatabaseObjectsFor then returns null.
            if (objects == null)
            {
                _databaseObjects.TryRemove(companyId, out _);
                return;
            }
            _databaseObjects[companyId] = objects;
        }

        public DatabaseObjectSettings DatabaseObjectsFor(int companyId)
        {
            return _databaseObjects.TryGetValue(companyId, out var o) ? o : null;
        }

        public void SetActivity(string activity, string state)
        {
            CurrentActivity = activity;
            ActivityState = state;
        }

        public void SetProfile(AgentProfileResponse profile)
        {
            LastProfile = profile;
            // Set only when the server's latest version parses and is newer than the running one;
            // a null profile or an older or unparsable version clears it.
            UpdateAvailableVersion = profile != null &&
                IsNewer(profile.latestAgentVersion, ServerClient.AgentVersion)
                ? profile.latestAgentVersion
                : null;
        }

        /// <summary>
        /// Replaces any pending payload and drops its delay, so the next TakePendingUpdate returns
        /// it straight away.
        /// </summary>
        public void RequestUpdateCheck(SelfUpdatePayload payload)
        {
            lock (_sync)
            {
                PendingUpdate = payload;
                _pendingUpdateNotBeforeUtc = DateTime.MinValue;
            }
            Wake();
        }

        /// <summary>
        /// Returns true while retries remain for this version. With MaxUpdateRetries 3, calls for
        /// version "2.1" return true three times and false on the fourth; a call for "2.2" resets
        /// the count.
        /// </summary>
        public bool RetryUpdateLater(SelfUpdatePayload payload, DateTime notBeforeUtc)
        {
            if (payload == null) return false;
            lock (_sync)
            {
                if (!string.Equals(_retriedUpdateVersion, payload.version, StringComparison.Ordinal))
                {
                    _retriedUpdateVersion = payload.version;
                    _updateRetryCount = 0;
                }

                if (_updateRetryCount >= MaxUpdateRetries) return false;
                // The retry is counted even if another payload is already pending below.
                _updateRetryCount++;
                // An already pending payload, such as one set by RequestUpdateCheck, wins; this
                // payload and its delay are then ignored.
                if (PendingUpdate == null)
                {
                    PendingUpdate = payload;
                    _pendingUpdateNotBeforeUtc = notBeforeUtc;
                }
                return true;
            }
        }

        public SelfUpdatePayload TakePendingUpdate(DateTime nowUtc)
        {
            lock (_sync)
            {
                // Taking clears the slot, so one payload is handed to one caller only.
                if (PendingUpdate == null || nowUtc < _pendingUpdateNotBeforeUtc) return null;
                var update = PendingUpdate;
                PendingUpdate = null;
                return update;
            }
        }

        public void Wake()
        {
            // Handlers run synchronously on the caller's thread.
            WakeRequested?.Invoke(this, EventArgs.Empty);
        }

        public AgentStatusSnapshot Snapshot()
        {
            // Read once so every field below comes from the same settings object even if
            // ReplaceSettings runs meanwhile.
            var settings = Settings;
            var snapshot = new AgentStatusSnapshot
            {
                serviceVersion = ServerClient.AgentVersion,
                machineName = Environment.MachineName,
                serviceAccount = ServiceAccount,
                startedAtUtc = StartedAtUtc,
                installationId = settings.InstallationId,
                paired = settings.IsPaired,
                agentKey = settings.AgentKey,
                serverBaseUrl = settings.ServerBaseUrl,
                panelBaseUrl = settings.PanelBaseUrl,
                serverReachable = ServerReachable,
                lastServerContactUtc = LastServerContactUtc,
                lastServerError = LastServerError,
                lastCommandAtUtc = LastCommandAtUtc,
                commandsExecuted = System.Threading.Interlocked.Read(ref _commandsExecuted),
                commandsFailed = System.Threading.Interlocked.Read(ref _commandsFailed),
                currentActivity = CurrentActivity,
                activityState = ActivityState,
                accessRevoked = AccessRevoked,
                updateAvailableVersion = UpdateAvailableVersion
            };

            // Companies are sorted by id here, while BuildStatusReport keeps the stored order.
            foreach (var company in settings.Companies.OrderBy(x => x.CompanyId))
            {
                var check = GetConnectionCheck(company.CompanyId);
                snapshot.companies.Add(new CompanyStatusSnapshot
                {
                    companyId = company.CompanyId,
                    companyName = company.CompanyName,
                    economicCode = company.EconomicCode,
                    displayName = company.DisplayName,
                    server = company.Database.Server,
                    database = company.Database.Database,
                    authMode = company.Database.AuthMode,
                    username = company.Database.Username,
                    isConfigured = company.Database.IsConfigured,
                    connectionOk = check?.Ok,
                    connectionMessage = check?.Message,
                    connectionCheckedAtUtc = check?.CheckedAtUtc
                });
            }
            return snapshot;
        }

        public AgentStatusReport BuildStatusReport()
        {
            var settings = Settings;
            var report = new AgentStatusReport
            {
                agentVersion = ServerClient.AgentVersion,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                serviceAccount = ServiceAccount,
                startedAtUtc = StartedAtUtc
            };
            // Each company also carries its fiscal-year databases with their own check status.
            foreach (var company in settings.Companies)
            {
                var check = GetConnectionCheck(company.CompanyId);
                report.companies.Add(new AgentCompanyStatus
                {
                    companyId = company.CompanyId,
                    databaseServer = company.Database.Server,
                    databaseName = company.Database.Database,
                    databaseAuthMode = company.Database.AuthMode,
                    databaseUsername = company.Database.Username,
                    connectionStatus = check == null ? AgentConnectionStatuses.Unknown : (check.Ok ? AgentConnectionStatuses.Ok : AgentConnectionStatuses.Failed),
                    connectionMessage = check?.Message,
                    connectionCheckedAtUtc = check?.CheckedAtUtc,
                    fiscalYearDatabases = DescribeFiscalYearDatabases(company)
                });
            }
            return report;
        }

        private static string ResolveServiceAccount()
        {
            try
            {
                // Any failure reading the identity yields null instead of stopping construction.
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only the part before the first '-' or '+' is compared, numerically: "1.10.0-beta"
        /// against "1.9" gives true. A null current counts as "0.0", and an unparsable value on
        /// either side gives false.
        /// </summary>
        internal static bool IsNewer(string candidate, string current)
        {
            if (string.IsNullOrWhiteSpace(candidate)) return false;
            Version candidateVersion;
            if (Version.TryParse(candidate.Split('-', '+')[0], out candidateVersion))
            {
                Version currentVersion;
                if (Version.TryParse((current ?? "0.0").Split('-', '+')[0], out currentVersion))
                    return candidateVersion > currentVersion;
            }
            return false;
        }
    }

    /// <summary>
    /// Latest result of one connection test, as recorded by AgentState.
    /// </summary>
    internal sealed class ConnectionCheck
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public DateTime CheckedAtUtc { get; set; }
    }

    /// <summary>
    /// Carries a command's result: success flag, JSON result or error code and message, and elapsed
    /// milliseconds.
    /// </summary>
    internal sealed class CommandOutcome
    {
        public bool Success { get; set; }
        public string ResultJson { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public long DurationMs { get; set; }
    }
}
