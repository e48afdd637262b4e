/*
 * Runs the agent's CommandExecutor and AccountingDatabase against a SQL Server process that prints
 * each statement it receives. The tests check both the command results and the printed SQL.
 * SqlServerStandIn starts that process with two databases and collects its output in a queue. Its
 * Statements method joins each statement with its parameter line and waits for enough matches.
 * Each test saves settings for business 7, with a main database and a fiscal-year database, and
 * empties the queue first. Run wraps a payload in a command envelope, and Execute also demands
 * success and deserializes the result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServerStandIn) with databases Acc and Acc1402 and keeps what it prints.</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        /// <summary>
        /// This value must match the --port argument below and the connection settings the tests
        /// build.
        /// </summary>
        public const string Server = "localhost,14331";
        private readonly Process _process;

        /// <summary>
        /// The output handler fills this queue from another thread, which is why it is a concurrent
        /// queue.
        /// </summary>
        public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();

        public SqlServerStandIn()
        {
            var dll = Path.Combine(PanelStandIn.StubFolder("SqlServerStandIn"), "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
            var started = new ManualResetEventSlim();
            // The login and database names given here are the ones the tests connect with. Output
            // is redirected so the statements can be collected.
            _process = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 14331 --login sa:Secret123 --databases Acc,Acc1402") { UseShellExecute = false, RedirectStandardOutput = true } };
            _process.OutputDataReceived += (sender, line) =>
            {
                // A null Data marks the end of the output stream.
                if (line.Data == null) return;
                Output.Enqueue(line.Data);
                // The startup line signals readiness, and the constructor waits up to 30 s for it.
                if (line.Data.StartsWith("SQL Server stand-in on")) started.Set();
            };
            _process.Start();
            _process.BeginOutputReadLine();
            Assert.True(started.Wait(TimeSpan.FromSeconds(30)), "the SQL Server stand-in did not start");
        }

        /// <summary>The statements printed that hold the text, each with its parameter line; waits up to 5 s for as many as asked.</summary>
        public async Task<List<string>> Statements(string text, int count = 1)
        {
            for (var attempt = 0; ; attempt++)
            {
                var lines = Output.ToList();
                // A line followed by one starting with four spaces is joined to it, so a statement
                // is matched together with its parameters. Only lines starting with "[" count; in
                // the tests this holds the database name.
                var found = lines.Select((line, i) => i + 1 < lines.Count && lines[i + 1].StartsWith("    ") ? line + "\n" + lines[i + 1] : line)
                    .Where(x => x.StartsWith("[") && x.Contains(text)).ToList();
                // Returns once enough matches are found, or after 50 tries 100 ms apart with what
                // was found. With a count of 0 it returns at once, so the Empty checks see only
                // current output.
                if (found.Count >= count || attempt == 50) return found;
                await Task.Delay(100);
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit(10000);
        }
    }

    public class SqlServerStandInTests : IClassFixture<SqlServerStandIn>
    {
        private readonly SqlServerStandIn _sql;
        private readonly AgentState _state;

        public SqlServerStandInTests(SqlServerStandIn sql)
        {
            _sql = sql;
            var settings = new AgentSettings();
            var company = settings.EnsureCompany(7);
            company.Database = new DatabaseConnectionSettings { Server = SqlServerStandIn.Server, Database = "Acc", Username = "sa", Password = "Secret123" };
            // Commands that name fiscal year 1402, or whose dates fall inside this range, are
            // expected to go to Acc1402, and others to Acc.
            company.FiscalYearDatabases.Add(new FiscalYearDatabaseSettings { FiscalYear = 1402, Database = "Acc1402", DateFrom = new DateTime(2023, 3, 21), DateToExclusive = new DateTime(2024, 3, 20) });
            _state = new AgentState(settings);
            // The control-pipe tests start an AgentHost, which loads these settings from the machine's store.
            AgentSettingsStore.Save(settings);
            // Draining earlier output leaves Statements with only this test's statements.
            while (_sql.Output.TryDequeue(out _)) { }
        }

        private Task<CommandOutcome> Run(string type, object payload, DatabaseObjectSettings objects = null, AgentState state = null)
        {
            // Each call builds a new executor over the shared state or the given one. A null
            // payload sends no payloadJson at all.
            return new CommandExecutor(state ?? _state).ExecuteAsync(new AgentCommandEnvelope
            {
                commandKey = Guid.NewGuid(),
                companyId = 7,
                commandType = type,
                payloadJson = payload == null ? null : JsonConvert.SerializeObject(payload),
                databaseObjects = objects
            }, CancellationToken.None);
        }

        private async Task<T> Execute<T>(string type, object payload = null, DatabaseObjectSettings objects = null)
        {
            var outcome = await Run(type, payload, objects);
            // On failure, the assertion message carries the error code and message.
            Assert.True(outcome.Success, outcome.ErrorCode + " " + outcome.ErrorMessage);
            return JsonConvert.DeserializeObject<T>(outcome.ResultJson);
        }

        [Fact]
        public async Task TestConnectionReportsTheServerAndARefusedLoginInPlainWords()
        {
            // Fiscal year 1402 routes the test to the year database, which is reported with its
            // login.
            var test = await Execute<TestConnectionResult>("TestConnection", new DatabaseTargetPayload { fiscalYear = 1402 });
            Assert.True(test.ok);
            Assert.Equal(("Acc1402", "sa"), (test.databaseName, test.loginName));

            // A wrong password gives ok false and a message containing the expected login-failure
            // wording rather than a raw error.
            var refused = await new AccountingDatabase(new DatabaseConnectionSettings { Server = SqlServerStandIn.Server, Database = "Acc", Username = "sa", Password = "wrong" }).TestConnectionAsync();
            Assert.False(refused.ok);
            Assert.Contains("نام کاربری یا رمز عبور", refused.message);
        }

        [Fact]
        public async Task UpdateConnectionSavesOnlyAConnectionThatTestedOk()
        {
            // keepPassword reuses the stored password. A database that does not exist is not
            // saved, and the stored database stays Acc.
            var failed = await Execute<UpdateConnectionResult>("UpdateConnection", new UpdateConnectionPayload { databaseServer = SqlServerStandIn.Server, databaseName = "Missing", databaseAuthMode = 1, databaseUsername = "sa", keepPassword = true });
            Assert.False(failed.saved);
            Assert.Equal("Acc", _state.Settings.FindCompany(7).Database.Database);

            var saved = await Execute<UpdateConnectionResult>("UpdateConnection", new UpdateConnectionPayload { databaseServer = SqlServerStandIn.Server, databaseName = "Acc1402", databaseAuthMode = 1, databaseUsername = "sa", keepPassword = true });
            Assert.True(saved.saved);
            Assert.Equal("Acc1402", _state.Settings.FindCompany(7).Database.Database);
        }

        [Fact]
        public async Task TheCatalogsObjectsAreFoundAndTheLogTablesReady()
        {
            var objects = await Execute<ListDatabaseObjectsResult>("ListDatabaseObjects");
            // Each of the three views is found in use under its prefixed name, and every program
            // object exists.
            Assert.Equal(new[] { "ASA_TorriTecInvoiceView", "ASA_TorriTecInvoiceViewReturn", "ASA_TorriTecInvoiceViewExport" }, objects.views.Select(x => x.inUse?.name));
            Assert.All(objects.programObjects, x => Assert.True(x.exists, x.key));

            // The legacy view name resolves to the existing view, and of the two expected columns
            // only the absent one is reported.
            var status = await Execute<GetSchemaStatusResult>("GetSchemaStatus", new GetSchemaStatusPayload
            {
                scripts = { new ExpectedScript { scriptType = 1, viewName = "TorriTecInvoiceViewReturn", expectedColumns = { "InvoiceSourceId", "NotThere" } } }
            });
            Assert.True(status.logTablesReady);
            Assert.True(status.items[0].exists);
            Assert.Equal(new[] { "NotThere" }, status.items[0].missingColumns);

            // The log table is created with the prefixed name, which also applies inside the
            // identity column's name.
            var ensured = await Execute<EnsureLogTablesResult>("EnsureLogTables");
            Assert.True(ensured.ready);
            Assert.Contains(_sql.Output, x => x.Contains("CREATE TABLE [dbo].[ASA_TorriTecInvoiceLog]"));
            Assert.Contains(_sql.Output, x => x.Contains("[ASA_TorriTecInvoiceLogId] BIGINT IDENTITY"));
        }

        [Fact]
        public async Task QueryInvoicesSendsEachDatabaseItsOwnDateBounds()
        {
            // The asked range crosses the start of the year database, so two queries are expected.
            // The year database runs from its own start to the asked end, and the main database
            // runs from the asked start to that same boundary.
            await Execute<QueryInvoicesResult>("QueryInvoices", new QueryInvoicesPayload { kinds = { 1 }, dateFrom = new DateTime(2023, 1, 1), dateToExclusive = new DateTime(2023, 6, 1) });
            var queries = await _sql.Statements("SELECT TOP (@take) v.InvoiceId", 2);
            Assert.Equal(2, queries.Count);
            Assert.Contains(queries, x => x.StartsWith("[Acc1402]") && x.Contains("@dateFrom=2023-03-21 00:00:00.0000000, @dateTo=2023-06-01"));
            Assert.Contains(queries, x => x.StartsWith("[Acc]") && x.Contains("@dateFrom=2023-01-01 00:00:00.0000000, @dateTo=2023-03-21"));
        }

        [Fact]
        public async Task ReadInvoiceRowsReadsAnIdOfAYearFromThatYearsDatabase()
        {
            // The id encoded from year 1402 and local 55 is read from Acc1402, with the decoded
            // local 55 as @id0.
            await Execute<QueryInvoicesResult>("ReadInvoiceRows", new ReadInvoiceRowsPayload { kind = 1, invoiceIds = { AccountingSourceIds.Encode(1402, 55) } });
            var read = Assert.Single(await _sql.Statements("FROM [dbo].[ASA_TorriTecInvoiceView] WHERE [InvoiceId] IN"));
            Assert.StartsWith("[Acc1402]", read);
            Assert.EndsWith("@id0=55", read);
        }

        [Fact]
        public async Task LogEntriesAreWrittenUpdatedAndListedWithTheirValuesAsParameters()
        {
            // Two entries give two inserts, with every value sent as a parameter and strings sent
            // as N'' literals.
            var written = await Execute<WriteInvoiceLogsResult>("WriteInvoiceLogs", new WriteInvoiceLogsPayload
            {
                kind = 1,
                entries = { new InvoiceLogWrite { internalInvoiceId = 101, torriTecId = 5001, isSuccess = true, taxId = "A1" }, new InvoiceLogWrite { internalInvoiceId = 102, torriTecId = 5002, message = "rejected" } }
            });
            Assert.Equal(2, written.written);
            var inserts = await _sql.Statements("[Acc] INSERT INTO [dbo].[ASA_TorriTecInvoiceLog] (", 2);
            Assert.Equal(2, inserts.Count);
            Assert.Contains("@torriTecId=5001", inserts[0]);
            Assert.Contains("@invoiceId=101", inserts[0]);
            Assert.Contains("@taxId=N'A1'", inserts[0]);
            Assert.Contains("@message=N'rejected'", inserts[1]);

            // The update is keyed by its logId and also carries its values as parameters.
            await Execute<UpdateInvoiceLogsResult>("UpdateInvoiceLogs", new UpdateInvoiceLogsPayload { kind = 1, entries = { new InvoiceLogUpdate { logId = 9, internalInvoiceId = 101, torriTecId = 5001, statusInquiry = "SUCCESS" } } });
            var update = Assert.Single(await _sql.Statements("[Acc] UPDATE [dbo].[ASA_TorriTecInvoiceLog] SET"));
            Assert.Contains("@logId=9", update);
            Assert.Contains("@statusInquiry=N'SUCCESS'", update);

            var listed = await Execute<ListInvoiceLogsResult>("ListInvoiceLogs", new ListInvoiceLogsPayload { kind = 1, invoiceIds = new List<long> { 101, 102 } });
            Assert.True(listed.logTableExists);
            // The listing filters by the given internal ids, each one sent as a parameter.
            var select = Assert.Single(await _sql.Statements("AS LogId, * FROM [dbo].[ASA_TorriTecInvoiceLog] WHERE [InternalInvoiceId] IN"));
            Assert.Contains("=101", select);
            Assert.Contains("=102", select);

            // With no payload at all, the newest logs of the sale table are listed.
            Assert.True((await new AccountingDatabase(_state.Settings.FindCompany(7).Database).ListInvoiceLogsAsync(null)).logTableExists);
            // With no payload, the newest rows are read, limited to 500.
            Assert.EndsWith("@take=500", Assert.Single(await _sql.Statements("FROM [dbo].[ASA_TorriTecInvoiceLog] ORDER BY LogDateTime DESC")));
        }

        [Fact]
        public async Task ClearingFailedLogsCountsEveryTableAndDeletesOnlyInsideATransaction()
        {
            // The default payload is a dry run, which gives one count per log table: three in each
            // database and six in all. No transaction is opened.
            var dry = await Execute<ClearFailedInvoiceLogsResult>("ClearFailedInvoiceLogs");
            Assert.True(dry.dryRun);
            Assert.Equal(new[] { "Acc", "Acc", "Acc", "Acc1402", "Acc1402", "Acc1402" }, dry.tables.Select(x => x.databaseName));
            Assert.Equal(6, (await _sql.Statements("SELECT COUNT(*) FROM", 6)).Count);
            Assert.Empty(await _sql.Statements("transaction", 0));

            await Execute<ClearFailedInvoiceLogsResult>("ClearFailedInvoiceLogs", new ClearFailedInvoiceLogsPayload { dryRun = false });
            // The real run shows one begin and commit pair per database, in the order Acc then
            // Acc1402, and no DELETE line is printed.
            Assert.Equal(new[] { "[Acc] transaction begin", "[Acc] transaction commit", "[Acc1402] transaction begin", "[Acc1402] transaction commit" }, await _sql.Statements("transaction", 4));
            Assert.Empty(await _sql.Statements("DELETE", 0));
        }

        [Fact]
        public async Task ApplyScriptAltersTheExistingViewAfterABackupAndRejectsAnyOtherObject()
        {
            // A script naming any other view is refused with SCRIPT_REJECTED, and nothing
            // mentioning it reaches the server.
            var rejected = await Run("ApplyScript", new ApplyScriptPayload { scriptType = 1, viewName = "TorriTecInvoiceView", sqlScript = "CREATE VIEW [dbo].[Other] AS SELECT 1 AS InvoiceId" });
            Assert.Equal("SCRIPT_REJECTED", rejected.ErrorCode);

            // Backup files written before this moment are ignored when the backup is picked out
            // below.
            var started = DateTime.Now.AddSeconds(-1);
            // The legacy-named CREATE is sent as ALTER of the existing prefixed view. The backup
            // file is named after the database and the view.
            var applied = await Execute<ApplyScriptResult>("ApplyScript", new ApplyScriptPayload { scriptType = 1, viewName = "TorriTecInvoiceView", sqlScript = "CREATE VIEW dbo.TorriTecInvoiceView AS SELECT l.* FROM dbo.SaleInvoiceLines AS l" });
            Assert.True(applied.existedBefore);
            Assert.Single(await _sql.Statements("[Acc] ALTER VIEW [dbo].[ASA_TorriTecInvoiceView] AS SELECT l.*"));
            Assert.Empty(await _sql.Statements("Other", 0));
            var backup = new DirectoryInfo(AgentSettingsStore.BackupDirectory).GetFiles("Acc_*ASA_TorriTecInvoiceView_*.sql").Single(x => x.LastWriteTime >= started);
            Assert.Equal("CREATE VIEW [dbo].[ASA_TorriTecInvoiceView] AS SELECT l.* FROM dbo.SaleInvoiceLines AS l", File.ReadAllText(backup.FullName));
        }

        [Fact]
        public async Task RunProcedureExecutesOnlyTheUpdateProcedure()
        {
            // The legacy procedure name runs the prefixed procedure, and any other name is
            // refused.
            await Execute<RunProcedureResult>("RunProcedure", new RunProcedurePayload { procedureName = "TorriTecUpdateData" });
            Assert.Single(await _sql.Statements("[Acc] EXEC [dbo].[ASA_TorriTecUpdateData]"));
            Assert.Equal("SCRIPT_REJECTED", (await Run("RunProcedure", new RunProcedurePayload { procedureName = "dbo.DropEverything" })).ErrorCode);
        }

        [Fact]
        public async Task CheckViewsReportsEachAskedKindThroughTheSentMapping()
        {
            // The mapping sent points the return view at a name that does not exist, so kind 2 is
            // reported missing while kind 1 is found.
            var objects = new DatabaseObjectSettings { returnView = new DatabaseObjectRef { schema = "dbo", name = "NoSuchReturnView" } };
            var result = await Execute<CheckViewsResult>("CheckViews", new CheckViewsPayload { kinds = { 1, 2 } }, objects);
            Assert.Equal(new byte[] { 1, 2 }, result.views.Select(x => x.kind));
            Assert.True(result.views[0].exists);
            var catalog = JObject.Parse(File.ReadAllText(Path.Combine(PanelStandIn.StubFolder("SqlServerStandIn"), "catalog.json")));
            // The column count equals the number of semicolon-separated names in the first catalog
            // object.
            Assert.Equal(((string)catalog["objects"][0]["columns"]).Split(';').Length, result.views[0].columnCount);
            Assert.False(result.views[1].exists);

            // The return view is empty and declares its required InvoiceSourceId NULL-able: that is still reported, and the date format still checked.
            var returns = (await Execute<CheckViewsResult>("CheckViews", new CheckViewsPayload { kinds = { 2 } })).views.Single();
            Assert.Equal(0, returns.sampledRows);
            Assert.Contains(returns.findings, x => x.column == "InvoiceSourceId" && x.severity == 1);
            Assert.Single(await _sql.Statements("CONVERT(nvarchar(50), [InvoiceDate]) FROM [dbo].[ASA_TorriTecInvoiceViewReturn] WHERE"));
        }

        [Fact]
        public async Task AFiscalYearDatabaseIsSavedAndRoutedOnlyWhenItTestsOk()
        {
            // Removing the year first means the save starts with no entry for 1402. Resolve then
            // routes year 1402 to the saved database.
            await Execute<FiscalYearDatabaseResult>("SetFiscalYearDatabase", new FiscalYearDatabasePayload { fiscalYear = 1402, remove = true });
            var saved = await Execute<FiscalYearDatabaseResult>("SetFiscalYearDatabase", new FiscalYearDatabasePayload { fiscalYear = 1402, databaseName = "Acc1402", dateFrom = new DateTime(2023, 3, 21), dateToExclusive = new DateTime(2024, 3, 20) });
            Assert.True(saved.saved);
            Assert.Equal("Acc1402", CompanyDatabases.For(_state.Settings.FindCompany(7)).Resolve(1402).Connection.Database);

            // A database that does not exist fails the test and is not added, so only 1402 stays.
            var refused = await Execute<FiscalYearDatabaseResult>("SetFiscalYearDatabase", new FiscalYearDatabasePayload { fiscalYear = 1403, databaseName = "Missing", dateFrom = new DateTime(2024, 3, 20), dateToExclusive = new DateTime(2025, 3, 21) });
            Assert.False(refused.ok);
            Assert.Equal(new[] { 1402 }, _state.Settings.FindCompany(7).FiscalYearDatabases.Select(x => x.FiscalYear));
        }

        [Fact]
        public async Task ThePipeSavesOnlyAConnectionThatTestsOkAndCanKeepTheStoredPassword()
        {
            using (var host = new AgentHost())
            {
                host.Start();
                try
                {
                    // The helper sends SetConnection for business 7 with the given password and
                    // the keepPassword and testOnly flags.
                    Func<string, bool, bool, Task<UpdateConnectionResult>> set = async (password, keepPassword, testOnly) =>
                        (await AgentControlClient.SendAsync(AgentControl.Actions.SetConnection, new SetConnectionPayload
                        {
                            companyId = 7, server = SqlServerStandIn.Server, database = "Acc1402", username = "sa",
                            password = password, keepPassword = keepPassword, testOnly = testOnly
                        })).Result<UpdateConnectionResult>();
                    // A wrong password is not saved. The right password with testOnly tests ok but
                    // saves nothing, so the store still holds Acc.
                    Assert.False((await set("wrong", false, false)).saved);
                    var tested = await set("Secret123", false, true);
                    Assert.True(tested.ok && !tested.saved);
                    Assert.Equal("Acc", AgentSettingsStore.Load().FindCompany(7).Database.Database);

                    // A null password with keepPassword reuses the stored one, and both the
                    // database and the password are saved.
                    Assert.True((await set(null, true, false)).saved);
                    var stored = AgentSettingsStore.Load().FindCompany(7).Database;
                    Assert.Equal(("Acc1402", "Secret123"), (stored.Database, stored.Password));
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        [Fact]
        public async Task ThePipeTestsAndChecksTheViewsOfAConfiguredBusinessWithTheLastSentMapping()
        {
            using (var host = new AgentHost())
            {
                host.Start();
                try
                {
                    Assert.True((await AgentControlClient.SendAsync(AgentControl.Actions.TestConnection, new CompanyPayload { companyId = 7 })).Result<TestConnectionResult>().ok);

                    var objects = new DatabaseObjectSettings { saleView = new DatabaseObjectRef { schema = "dbo", name = "NoSuchSaleView" } };
                    // ListDatabaseObjects runs on the host's own state with a mapping whose sale
                    // view does not exist. The pipe's CheckViews then uses this last mapping, so
                    // the sale view shows missing and the return view found.
                    Assert.True((await Run("ListDatabaseObjects", null, objects, host.State)).Success);
                    var checkedViews = await AgentControlClient.SendAsync(AgentControl.Actions.CheckViews, new { companyId = 7, kinds = new[] { 1, 2 } });
                    Assert.Equal(new[] { false, true }, checkedViews.Result<CheckViewsResult>().views.Select(x => x.exists));

                    // A business that is not configured gives a failed answer.
                    Assert.False((await AgentControlClient.SendAsync(AgentControl.Actions.CheckViews, new CompanyPayload { companyId = 99 })).success);
                }
                finally
                {
                    host.Stop();
                }
            }
        }
    }
}
