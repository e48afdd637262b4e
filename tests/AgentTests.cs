/*
 * Exercises the agent's command executor, its update retry bookkeeping and its progress reporting,
 * and the routing of invoice queries and log writes across fiscal-year databases. Commands run
 * through CommandExecutor with a fresh AgentState and a JSON payload, and their results are parsed
 * back from ResultJson. The router tests pass a recording runner that echoes the ids it is given,
 * so each test can check which database got which part and how ids are encoded on the way back.
 * Parallel runs are disabled for the assembly, which keeps the tests that write the shared log
 * directory and saved settings from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using TorriTec.Observability;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorleLix.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Wraps the command in an envelope with a new command key. A null payload becomes a null
        /// payloadJson rather than the JSON text null.
        /// </summary>
        private static Task<CommandOutcome> Execute(AgentState state, string type, object payload = null)
        {
            return new CommandExecutor(state).ExecuteAsync(new AgentCommandEnvelope
            {
                commandKey = Guid.NewGuid(),
                commandType = type,
                payloadJson = payload == null ? null : JsonConvert.SerializeObject(payload)
            }, CancellationToken.None);
        }

        [Fact]
        public async Task PingAnswersWithTheAgentVersionAndUnknownCommandsAreRefused()
        {
            var state = new AgentState(new AgentSettings());
            var ping = await Execute(state, "Ping");
            Assert.True(ping.Success);
            Assert.Equal(ServerClient.AgentVersion, JObject.Parse(ping.ResultJson)["agentVersion"].ToString());

            var unknown = await Execute(state, "FormatDisk");
            Assert.False(unknown.Success);
            Assert.Equal(AgentErrorCodes.UnsupportedCommand, unknown.ErrorCode);
        }

        [Fact]
        public async Task ReadLogReturnsTheNewestLogFilteredToWarningsWithTheirExceptions()
        {
            // Writes one information entry and one error entry, both tagged with a fresh marker,
            // then closes the log before the command reads it. The contains filter on the marker
            // keeps entries from earlier runs out of the checks.
            TorriTecLog.Configure(AgentSettingsStore.LogDirectory);
            var marker = Guid.NewGuid().ToString("N");
            TorriTecLog.Information("info {Marker}", marker);
            TorriTecLog.Error(new InvalidOperationException("inner failure"), "error {Marker}", marker);
            TorriTecLog.Close();

            var outcome = await Execute(new AgentState(new AgentSettings()), "ReadLog", new ReadLogPayload { warningsAndErrorsOnly = true, contains = marker });
            var result = JsonConvert.DeserializeObject<ReadLogResult>(outcome.ResultJson);
            Assert.Contains("[ERR] ", result.text);
            Assert.Contains("inner failure", result.text);
            Assert.DoesNotContain("info " + marker, result.text);
            Assert.Equal(AgentSettingsStore.LogDirectory, result.logDirectory);
        }

        [Fact]
        public async Task UpdateSettingsKeepsUnsentValuesAndSavesTheRest()
        {
            // Values absent from the payload must survive: statusReportSeconds stays 120. Sent
            // values (pollWaitSeconds 99, autoUpdateEnabled false) must reach the live state and
            // the saved settings, which Load reading 99 back confirms.
            var state = new AgentState(new AgentSettings { StatusReportSeconds = 120, AutoUpdateEnabled = true });
            var outcome = await Execute(state, "UpdateSettings", new AgentSettingsPayload { pollWaitSeconds = 99, autoUpdateEnabled = false });
            var result = JsonConvert.DeserializeObject<AgentSettingsResult>(outcome.ResultJson);
            Assert.Equal(99, result.pollWaitSeconds);
            Assert.Equal(120, result.statusReportSeconds);
            Assert.False(state.Settings.AutoUpdateEnabled);
            Assert.Equal(99, AgentSettingsStore.Load().PollWaitSeconds);
        }

        [Fact]
        public async Task RestartServiceSaysWhyItCannotWithoutTheWindowsServiceController()
        {
            // The result's message is passed as the assertion message, so a failure shows the
            // reason the executor gave.
            var result = JsonConvert.DeserializeObject<RestartServiceResult>((await Execute(new AgentState(new AgentSettings()), "RestartService")).ResultJson);
            Assert.False(result.scheduled, result.message);
        }

        [Fact]
        public void UpdateRetriesAreCountedPerVersionAndVersionsCompareWithoutSuffixes()
        {
            var state = new AgentState(new AgentSettings());
            var update = new SelfUpdatePayload { version = "9.0.0" };
            // Each of the MaxUpdateRetries rounds schedules the same update ten minutes ahead.
            // Taking it now gives null, and taking it eleven minutes ahead returns the same
            // instance. After that many rounds, 9.0.0 is refused, while 9.0.1 starts a count of
            // its own.
            for (var i = 0; i < AgentState.MaxUpdateRetries; i++)
            {
                Assert.True(state.RetryUpdateLater(update, DateTime.UtcNow.AddMinutes(10)));
                Assert.Null(state.TakePendingUpdate(DateTime.UtcNow));
                Assert.Same(update, state.TakePendingUpdate(DateTime.UtcNow.AddMinutes(11)));
            }
            Assert.False(state.RetryUpdateLater(update, DateTime.UtcNow));
            Assert.True(state.RetryUpdateLater(new SelfUpdatePayload { version = "9.0.1" }, DateTime.UtcNow));

            // Versions compare by their numbers with any suffix after - or + ignored. So
            // 2.1.0-beta is newer than 2.0, and 2.0.0 is not newer than 2.0.0+build5. The
            // unparsable next is not newer than 1.0, and 0.1 is newer than a null version.
            Assert.True(AgentState.IsNewer("2.1.0-beta", "2.0"));
            Assert.False(AgentState.IsNewer("2.0.0", "2.0.0+build5"));
            Assert.False(AgentState.IsNewer("next", "1.0"));
            Assert.True(AgentState.IsNewer("0.1", null));
        }

        [Fact]
        public async Task ProgressMergesRepeatedStepsAndPausesAfterA404()
        {
            var sent = new List<AgentCommandProgressRequest>();
            var gate = new TaskCompletionSource<bool>();
            var reporter = new CommandProgressReporter(Guid.NewGuid(), async (request, token) => { sent.Add(request); await gate.Task; });
            // Connect is reported before Enable and must never be sent. While the gate holds the
            // select send open, the rows reports queue up. The test expects rows(1,1,3) and
            // rows(1,2,3) to merge into one send with done 2, and rows(2,3,3) to go alone with
            // done 3.
            reporter.Report("connect");
            reporter.Enable();
            reporter.Report("select", 1);
            reporter.Report("rows", 1, 1, 3);
            reporter.Report("rows", 1, 2, 3);
            reporter.Report("rows", 2, 3, 3);
            gate.SetResult(true);
            await reporter.FlushAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(new[] { "select", "rows", "rows" }, sent.Select(x => x.step));
            Assert.Equal(new int?[] { null, 2, 3 }, sent.Select(x => x.done));

            var missing = new CommandProgressReporter(Guid.NewGuid(), (request, token) => throw new ServerApiException(HttpStatusCode.NotFound, "no such path"));
            missing.Enable();
            missing.Report("connect");
            await missing.FlushAsync(TimeSpan.FromSeconds(5));
            // After the 404 from the first reporter, a new reporter built right afterwards must
            // send nothing. So the pause outlasts its reporter, and sent stays at the three
            // entries from the first part.
            var later = new CommandProgressReporter(Guid.NewGuid(), (request, token) => { sent.Add(request); return Task.CompletedTask; });
            later.Enable();
            later.Report("connect");
            await later.FlushAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(3, sent.Count);
        }
    }

    public class FiscalYearRouterTests
    {
        /// <summary>
        /// The bounds of the 1402 year database: dates from YearStart up to, but not including,
        /// YearEnd.
        /// </summary>
        private static readonly DateTime YearStart = new DateTime(2023, 3, 21), YearEnd = new DateTime(2024, 3, 20);

        private static CompanyDatabases Databases()
        {
            return CompanyDatabases.For(new CompanySettings
            {
                CompanyId = 7,
                Database = new DatabaseConnectionSettings { Server = "sql", Database = "Acc", Username = "sa" },
                FiscalYearDatabases = { new FiscalYearDatabaseSettings { FiscalYear = 1402, Database = "Acc1402", DateFrom = YearStart, DateToExclusive = YearEnd } }
            });
        }

        /// <summary>
        /// Records each call and answers with one sale row and one log per requested id. When the
        /// part carries no ids, as in a date-range query, it answers with ids 5 and 6, so the tests
        /// can see how the router rewrites ids in the merged result.
        /// </summary>
        private static Func<DatabaseTarget, QueryInvoicesPayload, Task<QueryInvoicesResult>> Runner(List<(DatabaseTarget target, QueryInvoicesPayload part)> calls)
        {
            return (target, part) =>
            {
                calls.Add((target, part));
                var ids = part.invoiceIds ?? new List<long> { 5, 6 };
                return Task.FromResult(new QueryInvoicesResult
                {
                    sale = new InvoiceRowsPage<SaleInvoiceViewRow>
                    {
                        rows = ids.Select(x => new SaleInvoiceViewRow { InvoiceId = x }).ToList(),
                        logs = ids.Select(x => new InvoiceLogRow { LogId = x, InternalInvoiceId = x }).ToList()
                    }
                });
            };
        }

        [Fact]
        public async Task IdsGoToTheDatabaseOfTheirYearAndComeBackEncoded()
        {
            var calls = new List<(DatabaseTarget target, QueryInvoicesPayload part)>();
            // 1402000000000057 is 1402 × 10^12 + 57, so it names invoice 57 in Acc1402, while 12
            // has no year prefix and goes to Acc. Acc is called first, Acc1402 receives the raw
            // 57, and both the row id and the log's LogId come back re-encoded.
            var result = await FiscalYearRouter.QueryAsync(Databases(), new QueryInvoicesPayload { kinds = { 1 }, invoiceIds = new List<long> { 1402000000000057, 12 } }, Runner(calls));
            Assert.Equal(new[] { "Acc", "Acc1402" }, calls.Select(x => x.target.DatabaseName));
            Assert.Equal(new long[] { 12 }, calls[0].part.invoiceIds);
            Assert.Equal(new long[] { 57 }, calls[1].part.invoiceIds);
            Assert.Equal(new[] { 12L, 1402000000000057 }, result.sale.rows.Select(x => x.InvoiceId));
            Assert.Equal(1402000000000057, result.sale.logs[1].LogId);

            // 1401000000000003 names a year with no configured database. The whole write must fail
            // with InvalidPayload without the runner being called for either entry, since a runner
            // call would surface as InvalidOperationException and fail the exact-type check.
            var write = FiscalYearRouter.WriteLogsAsync(Databases(), new WriteInvoiceLogsPayload { entries = { new InvoiceLogWrite { internalInvoiceId = 12 }, new InvoiceLogWrite { internalInvoiceId = 1401000000000003 } } },
                (target, part) => throw new InvalidOperationException("nothing may be written"));
            Assert.Equal(AgentErrorCodes.InvalidPayload, (await Assert.ThrowsAsync<CommandException>(() => write)).Code);
        }

        [Fact]
        public async Task ADateRangeIsSplitAtTheYearBounds()
        {
            var calls = new List<(DatabaseTarget target, QueryInvoicesPayload part)>();
            // The range from 2023-01-01 to 2023-06-01 crosses YearStart, 2023-03-21. The part from
            // YearStart on goes to Acc1402 first, and the part before it goes to Acc. The year
            // database's rows come back encoded (5 → 1402000000000005) ahead of the main rows.
            var result = await FiscalYearRouter.QueryAsync(Databases(), new QueryInvoicesPayload { kinds = { 1 }, dateFrom = new DateTime(2023, 1, 1), dateToExclusive = new DateTime(2023, 6, 1) }, Runner(calls));
            Assert.Equal(new[] { "Acc1402", "Acc" }, calls.Select(x => x.target.DatabaseName));
            Assert.Equal((YearStart, new DateTime(2023, 6, 1)), (calls[0].part.dateFrom.Value, calls[0].part.dateToExclusive.Value));
            Assert.Equal((new DateTime(2023, 1, 1), YearStart), (calls[1].part.dateFrom.Value, calls[1].part.dateToExclusive.Value));
            Assert.Equal(new[] { 1402000000000005, 1402000000000006, 5, 6 }, result.sale.rows.Select(x => x.InvoiceId));
        }

        [Fact]
        public void CursorsKeepTheDatabasesOnTheirSideAndBoundOnlyTheOneTheyName()
        {
            var databases = Databases();
            // A before cursor encoded for 1402 still queries Main but with no bound (true, null),
            // and it bounds Acc1402 at the raw 57. An after cursor skips Main altogether (false)
            // and bounds Acc1402 from 57 through the second out value.
            var before = new QueryInvoicesPayload { beforeInvoiceId = 1402000000000057 };
            Assert.True(FiscalYearRouter.CursorFor(databases.Main, before, out var bound, out _));
            Assert.Null(bound);
            Assert.True(FiscalYearRouter.CursorFor(databases.Years[0], before, out bound, out _));
            Assert.Equal(57, bound);

            var after = new QueryInvoicesPayload { afterInvoiceId = 1402000000000057 };
            Assert.False(FiscalYearRouter.CursorFor(databases.Main, after, out _, out _));
            Assert.True(FiscalYearRouter.CursorFor(databases.Years[0], after, out _, out bound));
            Assert.Equal(57, bound);
        }
    }
}
