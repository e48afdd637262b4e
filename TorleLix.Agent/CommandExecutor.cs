/*
 * Turns a command envelope from the server into a CommandOutcome. ExecuteAsync times the run and
 * calls DispatchAsync, which switches on commandType and routes to AccountingDatabase operations,
 * FiscalYearRouter, AgentState changes or RemoteOperations. The returned object is serialized to
 * JSON. Failures become error codes chosen by exception type. Company-scoped commands go through
 * RequireCompany and then CompanyDatabases, which picks the main or a fiscal-year database. For
 * companies with fiscal-year databases, the invoice commands are split by FiscalYearRouter, which
 * calls a per-target callback. The shared AgentState supplies company settings and receives
 * connection checks, saved connections and remembered object settings.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;
using Newtonsoft.Json;

namespace TorleLix.Agent
{
    /// <summary>
    /// اجراءکنندهٔ دستوری که مرکز فرمان تحویل می‌دهد.
    /// </summary>
    internal sealed class CommandExecutor
    {
        /// <summary>
        /// Shared agent state: RequireCompany reads company settings from it, and connection tests,
        /// connection updates and Objects write results back to it.
        /// </summary>
        private readonly AgentState _state;

        public CommandExecutor(AgentState state)
        {
            // Every command path that touches settings goes through _state, so a null here would
            // only fail later inside dispatch.
            _state = state ?? throw new ArgumentNullException(nameof(state));
        }

        /// <summary>
        /// Any exception from dispatch or serialization ends as a failed outcome rather than
        /// escaping. Progress may be null, and dispatch only uses it with null checks.
        /// </summary>
        public async Task<CommandOutcome> ExecuteAsync(AgentCommandEnvelope command, CancellationToken cancellationToken, CommandProgressReporter progress = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // DurationMs includes the time spent serializing the result, since the stopwatch
                // is read after SerializeObject runs.
                var value = await DispatchAsync(command, cancellationToken, progress).ConfigureAwait(false);
                // A null result from dispatch gives a null ResultJson. Otherwise the shared Json
                // settings drop null properties from the output.
                return new CommandOutcome
                {
                    Success = true,
                    ResultJson = value == null ? null : JsonConvert.SerializeObject(value, Json),
                    DurationMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (CommandException rejected)
            {
                // This catch comes first, so codes chosen inside dispatch (ScriptRejected,
                // DatabaseObjectMissing, InvalidPayload and others) reach the server unchanged
                // instead of falling to Unexpected.
                return new CommandOutcome { Success = false, ErrorCode = rejected.Code, ErrorMessage = rejected.Message, DurationMs = stopwatch.ElapsedMilliseconds };
            }
            catch (SqlException sql)
            {
                // Any SqlException, whether from opening a connection or from a query, is reported
                // as DatabaseUnavailable with text from AccountingDatabase.DescribeSqlError.
                return new CommandOutcome { Success = false, ErrorCode = AgentErrorCodes.DatabaseUnavailable, ErrorMessage = AccountingDatabase.DescribeSqlError(sql), DurationMs = stopwatch.ElapsedMilliseconds };
            }
            catch (OperationCanceledException)
            {
                // TaskCanceledException derives from OperationCanceledException, so timeouts that
                // surface as task cancellation also land here as Cancelled.
                return new CommandOutcome { Success = false, ErrorCode = AgentErrorCodes.Cancelled, ErrorMessage = "اجرای دستور لغو شد.", DurationMs = stopwatch.ElapsedMilliseconds };
            }
            catch (Exception exception)
            {
                // Anything else is reported as Unexpected, with the whole inner-exception chain
                // flattened by Describe.
                return new CommandOutcome { Success = false, ErrorCode = AgentErrorCodes.Unexpected, ErrorMessage = Describe(exception), DurationMs = stopwatch.ElapsedMilliseconds };
            }
        }

        /// <summary>
        /// The string switch is ordinal and case-sensitive, so "ping" falls to the default branch.
        /// The returned object is only serialized by ExecuteAsync.
        /// </summary>
        private async Task<object> DispatchAsync(AgentCommandEnvelope command, CancellationToken cancellationToken, CommandProgressReporter progress)
        {
            switch (command.commandType)
            {
                case "Ping":
                    // Needs no company or payload, so it works even before any database is
                    // configured.
                    return new PingResult { agentVersion = ServerClient.AgentVersion, machineName = Environment.MachineName, agentTimeUtc = DateTime.UtcNow };

                case "TestConnection":
                    var testCompany = RequireCompany(command);
                    // A missing fiscalYear in the payload is passed as null to Resolve, which
                    // chooses the database the test runs against.
                    var testTarget = CompanyDatabases.For(testCompany).Resolve(Payload<DatabaseTargetPayload>(command).fiscalYear);
                    var test = await new AccountingDatabase(testTarget.Connection).TestConnectionAsync().ConfigureAwait(false);
                    // The result is stored under the company when Resolve picked the main
                    // database, and under that fiscal year otherwise.
                    if (testTarget.IsMain)
                    {
                        _state.RecordConnectionCheck(testCompany.CompanyId, test.ok, test.message);
                    }
                    else
                    {
                        _state.RecordFiscalYearCheck(testCompany.CompanyId, testTarget.FiscalYear.Value, test.ok, test.message);
                    }
                    // A failed test still completes the command successfully; the failure is
                    // carried in the result's ok and message fields.
                    return test;

                case "GetSchemaStatus":
                    var status = Payload<GetSchemaStatusPayload>(command);
                    // The same payload supplies both the fiscal year for routing and the options
                    // for the schema check.
                    return await Database(command, status.fiscalYear).GetSchemaStatusAsync(status).ConfigureAwait(false);

                case "EnsureLogTables":
                    return await Database(command, Payload<DatabaseTargetPayload>(command).fiscalYear).EnsureLogTablesAsync().ConfigureAwait(false);

                case "ApplyScript":
                {
                    var payload = Payload<ApplyScriptPayload>(command);
                    // An InvalidOperationException from ApplyScriptAsync is reported as
                    // ScriptRejected with its message. Other exceptions fall through to
                    // ExecuteAsync.
                    try { return await Database(command, payload.fiscalYear).ApplyScriptAsync(payload).ConfigureAwait(false); }
                    catch (InvalidOperationException unsafeScript) { throw new CommandException(AgentErrorCodes.ScriptRejected, unsafeScript.Message); }
                }

                case "RunProcedure":
                {
                    var payload = Payload<RunProcedurePayload>(command);
                    // Here an InvalidOperationException becomes DatabaseObjectMissing instead.
                    try { return await Database(command, payload.fiscalYear).RunProcedureAsync(payload).ConfigureAwait(false); }
                    catch (InvalidOperationException sourceMissing) { throw new CommandException(AgentErrorCodes.DatabaseObjectMissing, sourceMissing.Message); }
                }

                case "ReadInvoiceRows":
                case "QueryInvoices":
                {
                    // ReadInvoiceRows is converted by ToQuery, so both commands share one query
                    // path.
                    var payload = command.commandType == "QueryInvoices" ? Payload<QueryInvoicesPayload>(command) : ToQuery(Payload<ReadInvoiceRowsPayload>(command));
                    // Reporting stays off unless the payload asks for it. Even then, Enable can
                    // leave it off while an endpoint pause is active.
                    if (payload.reportProgress)
                    {
                        progress?.Enable();
                    }
                    // Falls back to the no-op reporter, so QueryInvoicesAsync always receives a
                    // usable ICommandProgress.
                    var steps = (ICommandProgress)progress ?? CommandProgress.None;
                    var company = CompanyDatabases.For(RequireCompany(command));
                    // With fiscal-year databases, FiscalYearRouter calls the lambda once for each
                    // target and payload part. Each call builds its own AccountingDatabase and
                    // calls Objects again.
                    return company.HasYears
                        ? await FiscalYearRouter.QueryAsync(
                            company, payload,
                            (target, part) => new AccountingDatabase(target.Connection, Objects(command)).QueryInvoicesAsync(part, steps)).ConfigureAwait(false)
                        : await new AccountingDatabase(company.Main.Connection, Objects(command)).QueryInvoicesAsync(payload, steps).ConfigureAwait(false);
                }

                case "WriteInvoiceLogs":
                    // The try covers both routing and the database call. An
                    // InvalidOperationException from either becomes DatabaseObjectMissing.
                    try
                    {
                        var payload = Payload<WriteInvoiceLogsPayload>(command);
                        var company = CompanyDatabases.For(RequireCompany(command));
                        return company.HasYears
                            ? await FiscalYearRouter.WriteLogsAsync(company, payload, (target, part) => new AccountingDatabase(target.Connection, Objects(command)).WriteInvoiceLogsAsync(part)).ConfigureAwait(false)
                            : await new AccountingDatabase(company.Main.Connection, Objects(command)).WriteInvoiceLogsAsync(payload).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException missing) { throw new CommandException(AgentErrorCodes.DatabaseObjectMissing, missing.Message); }

                case "UpdateInvoiceLogs":
                    // Same routing and error mapping as WriteInvoiceLogs, for updates.
                    try
                    {
                        var payload = Payload<UpdateInvoiceLogsPayload>(command);
                        var company = CompanyDatabases.For(RequireCompany(command));
                        return company.HasYears
                            ? await FiscalYearRouter.UpdateLogsAsync(company, payload, (target, part) => new AccountingDatabase(target.Connection, Objects(command)).UpdateInvoiceLogsAsync(part)).ConfigureAwait(false)
                            : await new AccountingDatabase(company.Main.Connection, Objects(command)).UpdateInvoiceLogsAsync(payload).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException missing) { throw new CommandException(AgentErrorCodes.DatabaseObjectMissing, missing.Message); }

                case "ListInvoiceLogs":
                {
                    var payload = Payload<ListInvoiceLogsPayload>(command);
                    var company = CompanyDatabases.For(RequireCompany(command));
                    // Same routing as the other log commands. An InvalidOperationException here
                    // has no mapping and is reported as Unexpected.
                    return company.HasYears
                        ? await FiscalYearRouter.ListLogsAsync(company, payload, (target, part) => new AccountingDatabase(target.Connection, Objects(command)).ListInvoiceLogsAsync(part)).ConfigureAwait(false)
                        : await new AccountingDatabase(company.Main.Connection, Objects(command)).ListInvoiceLogsAsync(payload).ConfigureAwait(false);
                }

                case "UpdateConnection":
                    return await UpdateConnectionAsync(command).ConfigureAwait(false);

                case "SetFiscalYearDatabase":
                    return await SetFiscalYearDatabaseAsync(command).ConfigureAwait(false);

                case "ListDatabaseObjects":
                    return await Database(command, Payload<DatabaseTargetPayload>(command).fiscalYear).ListDatabaseObjectsAsync().ConfigureAwait(false);

                case "SelfUpdate":
                    // The update is only queued on the state. The reply confirms the request was
                    // recorded, not that an update ran.
                    _state.RequestUpdateCheck(Payload<SelfUpdatePayload>(command));
                    return new { queued = true };

                case "CheckViews":
                {
                    var payload = Payload<CheckViewsPayload>(command);
                    return await Database(command, payload.fiscalYear).CheckViewsAsync(payload).ConfigureAwait(false);
                }

                case "ClearFailedInvoiceLogs":
                {
                    var payload = Payload<ClearFailedInvoiceLogsPayload>(command);
                    var company = CompanyDatabases.For(RequireCompany(command));
                    // Same fiscal-year routing as ListInvoiceLogs.
                    return company.HasYears
                        ? await FiscalYearRouter.ClearFailedLogsAsync(company, payload, (target, part) => new AccountingDatabase(target.Connection, Objects(command)).ClearFailedInvoiceLogsAsync(part)).ConfigureAwait(false)
                        : await new AccountingDatabase(company.Main.Connection, Objects(command)).ClearFailedInvoiceLogsAsync(payload).ConfigureAwait(false);
                }

                case "ReadLog":
                    // The RemoteOperations commands below do not call RequireCompany, so they run
                    // without a configured company.
                    return RemoteOperations.ReadLog(Payload<ReadLogPayload>(command));

                case "UpdateSettings":
                    // Unlike the other two remote operations, applying settings needs the shared
                    // state.
                    return RemoteOperations.ApplySettings(_state, Payload<AgentSettingsPayload>(command));

                case "RestartService":
                    return RemoteOperations.RestartService(Payload<RestartServicePayload>(command));

                default:
                    // An unknown command type becomes UnsupportedCommand, with a message telling
                    // the user to update the program.
                    throw new CommandException(AgentErrorCodes.UnsupportedCommand, "این نسخه از برنامه اتصال دستور «" + command.commandType + "» را نمی‌شناسد؛ برنامه را به‌روزرسانی کنید.");
            }
        }

        /// <summary>
        /// Checks companyId directly instead of calling RequireCompany. RequireCompany rejects
        /// companies whose database is not configured yet, which is the case this command exists to
        /// set up.
        /// </summary>
        private async Task<UpdateConnectionResult> UpdateConnectionAsync(AgentCommandEnvelope command)
        {
            if (!command.companyId.HasValue)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "شناسه کسب‌وکار در دستور وجود ندارد.");
            }

            var payload = Payload<UpdateConnectionPayload>(command);
            var company = _state.Settings.EnsureCompany(command.companyId.Value);
            var candidate = new DatabaseConnectionSettings
            {
                Server = payload.databaseServer,
                Database = payload.databaseName,
                AuthMode = payload.databaseAuthMode == AgentDatabaseAuthModes.Windows ? AgentDatabaseAuthModes.Windows : AgentDatabaseAuthModes.SqlServer,
                Username = payload.databaseUsername,
                Password = payload.keepPassword ? company.Database.Password : payload.databasePassword
            };
            // Incomplete settings are rejected before any connection attempt is made.
            if (!candidate.IsConfigured)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "نام سرور، پایگاه داده و حساب اتصال کامل نیست.");
            }

            // The candidate is tested before anything is saved. testOnly returns the test result
            // without saving, even when the test passes.
            var test = await new AccountingDatabase(candidate).TestConnectionAsync().ConfigureAwait(false);
            if (payload.testOnly)
            {
                return new UpdateConnectionResult { ok = test.ok, saved = false, message = test.message, test = test };
            }
            // A failed test never overwrites the saved connection. The command still succeeds and
            // reports ok = false.
            if (!test.ok)
            {
                return new UpdateConnectionResult
                {
                    ok = false,
                    saved = false,
                    message = "تنظیمات ذخیره نشد؛ اتصال آزمایشی ناموفق بود: " + test.message,
                    test = test
                };
            }

            // Saved first, then the successful check is recorded, so the recorded check refers to
            // the new settings.
            _state.UpdateConnection(company.CompanyId, candidate);
            _state.RecordConnectionCheck(company.CompanyId, true, test.message);
            return new UpdateConnectionResult { ok = true, saved = true, message = "تنظیمات اتصال ذخیره شد.", test = test };
        }

        /// <summary>
        /// Validates the year, then either removes the year's database or validates name, dates and
        /// uniqueness. It then tests the connection and saves only when the test passes and
        /// testOnly is false.
        /// </summary>
        private async Task<FiscalYearDatabaseResult> SetFiscalYearDatabaseAsync(AgentCommandEnvelope command)
        {
            var company = RequireCompany(command);
            var payload = Payload<FiscalYearDatabasePayload>(command);
            if (!AccountingSourceIds.IsValidFiscalYear(payload.fiscalYear))
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "سال مالی " + payload.fiscalYear + " معتبر نیست.");
            }

            if (payload.remove)
            {
                // Computed before the update so the message can tell whether anything was removed.
                // A null list and null entries are tolerated.
                var wasDefined = (company.FiscalYearDatabases ?? new List<FiscalYearDatabaseSettings>()).Any(x => x != null && x.FiscalYear == payload.fiscalYear);
                // Passing null settings removes the year. Removing a year that was never defined
                // still returns ok = true, with removed = false.
                _state.UpdateFiscalYearDatabase(company.CompanyId, payload.fiscalYear, null);
                return new FiscalYearDatabaseResult
                {
                    ok = true,
                    removed = wasDefined,
                    message = wasDefined
                        ? "پایگاه داده سال " + FiscalYearRouter.PersianDigits(payload.fiscalYear) + " حذف شد؛ صورتحساب‌های این سال دوباره از پایگاه داده اصلی خوانده می‌شوند."
                        : "پایگاه داده‌ای برای سال " + FiscalYearRouter.PersianDigits(payload.fiscalYear) + " تعریف نشده بود.",
                    databases = _state.DescribeFiscalYearDatabases(_state.Settings.FindCompany(company.CompanyId))
                };
            }

            // Trimming happens before validation. A null name stays null and is rejected by the
            // IsNullOrWhiteSpace check.
            var database = payload.databaseName?.Trim();
            if (string.IsNullOrWhiteSpace(database) || database.Length > DatabaseObjectNaming.MaxIdentifierLength)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "نام پایگاه داده سال مالی را وارد کنید (حداکثر ۱۲۸ نویسه).");
            }
            // The end date is exclusive, so it must be strictly after the start. Equal dates would
            // give an empty range and are rejected.
            if (payload.dateToExclusive <= payload.dateFrom)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "بازه تاریخ سال مالی معتبر نیست.");
            }
            // The main database cannot also be registered as a year database.
            if (CompanyDatabases.SameDatabase(database, company.Database.Database))
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "«" + database + "» پایگاه داده اصلی همین اتصال است؛ سال‌هایی که در پایگاه داده اصلی هستند نیازی به تعریف جداگانه ندارند.");
            }
            // Looks for another year already using this database name. The same year is excluded,
            // so re-saving a year with its current database passes.
            var holder = (company.FiscalYearDatabases ?? new List<FiscalYearDatabaseSettings>())
                .FirstOrDefault(x => x != null && x.FiscalYear != payload.fiscalYear && CompanyDatabases.SameDatabase(x.Database, database));
            if (holder != null)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "«" + database + "» پیش از این برای سال " + FiscalYearRouter.PersianDigits(holder.FiscalYear) + " تعریف شده است؛ هر پایگاه داده فقط برای یک سال مالی تعریف می‌شود.");
            }

            // The year connection is derived from the company's main connection via ForDatabase,
            // with only the database name changed.
            var candidate = company.Database.ForDatabase(database);
            var test = await new AccountingDatabase(candidate).TestConnectionAsync().ConfigureAwait(false);
            if (payload.testOnly)
            {
                // testOnly returns the current list without saving anything.
                return new FiscalYearDatabaseResult { ok = test.ok, message = test.message, test = test, databases = _state.DescribeFiscalYearDatabases(company) };
            }
            if (!test.ok)
            {
                return new FiscalYearDatabaseResult
                {
                    ok = false,
                    message = "پایگاه داده سال " + FiscalYearRouter.PersianDigits(payload.fiscalYear) + " ذخیره نشد؛ اتصال آزمایشی ناموفق بود: " + test.message,
                    test = test,
                    databases = _state.DescribeFiscalYearDatabases(company)
                };
            }

            // Only reached after a passing test; the date range is stored with the year.
            _state.UpdateFiscalYearDatabase(
                company.CompanyId,
                payload.fiscalYear,
                new FiscalYearDatabaseSettings
                {
                    FiscalYear = payload.fiscalYear,
                    Database = database,
                    DateFrom = payload.dateFrom,
                    DateToExclusive = payload.dateToExclusive
                });
            // The successful test is recorded under the fiscal year just saved.
            _state.RecordFiscalYearCheck(company.CompanyId, payload.fiscalYear, true, test.message);
            return new FiscalYearDatabaseResult
            {
                ok = true,
                saved = true,
                message = "پایگاه داده سال " + FiscalYearRouter.PersianDigits(payload.fiscalYear) + " ذخیره شد؛ صورتحساب‌های این سال از «" + database + "» خوانده می‌شوند.",
                test = test,
                databases = _state.DescribeFiscalYearDatabases(_state.Settings.FindCompany(company.CompanyId))
            };
        }

        /// <summary>
        /// Each call stores the command's object settings for its company as a side effect. Every
        /// database path that goes through here therefore records them, once per fiscal-year
        /// target.
        /// </summary>
        private DatabaseObjectSettings Objects(AgentCommandEnvelope command)
        {
            if (command.companyId.HasValue)
            {
                _state.RememberDatabaseObjects(command.companyId.Value, command.databaseObjects);
            }

            return command.databaseObjects;
        }

        private AccountingDatabase Database(AgentCommandEnvelope command, int? fiscalYear)
        {
            // Resolves the main or fiscal-year connection for fiscalYear and pairs it with the
            // command's object settings.
            return new AccountingDatabase(CompanyDatabases.For(RequireCompany(command)).Resolve(fiscalYear).Connection, Objects(command));
        }

        /// <summary>
        /// A missing id gives InvalidPayload. An unknown company or one without a configured
        /// database gives CompanyNotConfigured.
        /// </summary>
        private CompanySettings RequireCompany(AgentCommandEnvelope command)
        {
            if (!command.companyId.HasValue)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "شناسه کسب‌وکار در دستور وجود ندارد.");
            }

            var company = _state.Settings.FindCompany(command.companyId.Value);
            if (company == null || !company.Database.IsConfigured)
            {
                throw new CommandException(AgentErrorCodes.CompanyNotConfigured, "اتصال به پایگاه داده حسابداری این کسب‌وکار روی سرور تنظیم نشده است. از برنامه ASA TSP Sync کنار ساعت یا از تنظیمات پنل، اتصال را وارد کنید.");
            }

            return company;
        }

        /// <summary>
        /// An empty or whitespace payload yields a default T. JSON "null" deserializes to null and
        /// also yields a default T. Only JsonException is turned into InvalidPayload.
        /// </summary>
        private static T Payload<T>(AgentCommandEnvelope command) where T : class, new()
        {
            if (string.IsNullOrWhiteSpace(command.payloadJson))
            {
                return new T();
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(command.payloadJson, Json) ?? new T();
            }
            catch (JsonException malformed)
            {
                throw new CommandException(AgentErrorCodes.InvalidPayload, "محتوای دستور قابل خواندن نیست: " + malformed.Message);
            }
        }

        /// <summary>
        /// Example: a kind of 2 with three invoice ids gives kinds [2] and recordLimit 3. With a
        /// null or empty id list, recordLimit is 1.
        /// </summary>
        private static QueryInvoicesPayload ToQuery(ReadInvoiceRowsPayload payload)
        {
            return new QueryInvoicesPayload
            {
                kinds = new List<byte> { payload.kind },
                invoiceIds = payload.invoiceIds,
                recordLimit = Math.Max(1, payload.invoiceIds?.Count ?? 1),
                newestFirst = false
            };
        }

        /// <summary>
        /// Used both for reading payloads and for writing results. RoundtripKind keeps each
        /// DateTime's kind, so UTC values such as agentTimeUtc are written with their UTC marker.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
        };

        /// <summary>
        /// Walks the inner-exception chain and keeps each trimmed, non-blank message once. Example:
        /// "A" wrapping "A " wrapping "B" gives "A | B". With no usable message, a fixed
        /// unspecified-error text is returned.
        /// </summary>
        private static string Describe(Exception exception)
        {
            var lines = new List<string>();
            for (Exception current = exception; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message) && !lines.Contains(current.Message.Trim()))
                {
                    lines.Add(current.Message.Trim());
                }
            }

            return lines.Count == 0 ? "خطای نامشخص" : string.Join(" | ", lines);
        }
    }

    /// <summary>
    /// Carries an error code chosen by the thrower, which ExecuteAsync reports together with the
    /// message unchanged.
    /// </summary>
    internal sealed class CommandException : Exception
    {
        public CommandException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
