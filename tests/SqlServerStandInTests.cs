using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorleLix.Agent;
using TorleLix.Core;
using TorriTec.AccountingSync.Contracts;
using Xunit;

namespace TorleLix.Tests
{
    /// <summary>Starts the SQL Server stand-in (stubs/SqlServerStandIn) with databases Acc and Acc1402 and keeps what it prints.</summary>
    public sealed class SqlServerStandIn : IDisposable
    {
        public const string Server = "localhost,14331";
        private readonly Process _process;

        public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();

        public SqlServerStandIn()
        {
            var dll = Path.Combine(PanelStandIn.StubFolder("SqlServerStandIn"), "bin", "Debug", "net10.0", "SqlServerStandIn.dll");
            var started = new ManualResetEventSlim();
            _process = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + dll + "\" --port 14331 --login sa:Secret123 --databases Acc,Acc1402") { UseShellExecute = false, RedirectStandardOutput = true } };
            _process.OutputDataReceived += (sender, line) =>
            {
                if (line.Data == null) return;
                Output.Enqueue(line.Data);
                if (line.Data.StartsWith("SQL Server stand-in on")) started.Set();
            };
            _process.Start();
            _process.BeginOutputReadLine();
            Assert.True(started.Wait(TimeSpan.FromSeconds(30)), "the SQL Server stand-in did not start");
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
            company.FiscalYearDatabases.Add(new FiscalYearDatabaseSettings { FiscalYear = 1402, Database = "Acc1402", DateFrom = new DateTime(2023, 3, 21), DateToExclusive = new DateTime(2024, 3, 20) });
            _state = new AgentState(settings);
        }

        private async Task<T> Execute<T>(string type, object payload = null)
        {
            var outcome = await new CommandExecutor(_state).ExecuteAsync(new AgentCommandEnvelope
            {
                commandKey = Guid.NewGuid(),
                companyId = 7,
                commandType = type,
                payloadJson = payload == null ? null : JsonConvert.SerializeObject(payload)
            }, CancellationToken.None);
            Assert.True(outcome.Success, outcome.ErrorCode + " " + outcome.ErrorMessage);
            return JsonConvert.DeserializeObject<T>(outcome.ResultJson);
        }

        [Fact]
        public async Task TestConnectionReportsTheServerAndARefusedLoginInPlainWords()
        {
            var test = await Execute<TestConnectionResult>("TestConnection", new DatabaseTargetPayload { fiscalYear = 1402 });
            Assert.True(test.ok);
            Assert.Equal(("Acc1402", "sa"), (test.databaseName, test.loginName));

            var refused = await new AccountingDatabase(new DatabaseConnectionSettings { Server = SqlServerStandIn.Server, Database = "Acc", Username = "sa", Password = "wrong" }).TestConnectionAsync();
            Assert.False(refused.ok);
            Assert.Contains("نام کاربری یا رمز عبور", refused.message);
        }

        [Fact]
        public async Task UpdateConnectionSavesOnlyAConnectionThatTestedOk()
        {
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
            Assert.Equal(new[] { "ASA_TorriTecInvoiceView", "ASA_TorriTecInvoiceViewReturn", "ASA_TorriTecInvoiceViewExport" }, objects.views.Select(x => x.inUse?.name));
            Assert.All(objects.programObjects, x => Assert.True(x.exists, x.key));

            var status = await Execute<GetSchemaStatusResult>("GetSchemaStatus", new GetSchemaStatusPayload
            {
                scripts = { new ExpectedScript { scriptType = 1, viewName = "TorriTecInvoiceViewReturn", expectedColumns = { "InvoiceSourceId", "NotThere" } } }
            });
            Assert.True(status.logTablesReady);
            Assert.True(status.items[0].exists);
            Assert.Equal(new[] { "NotThere" }, status.items[0].missingColumns);

            var ensured = await Execute<EnsureLogTablesResult>("EnsureLogTables");
            Assert.True(ensured.ready);
            Assert.Contains(_sql.Output, x => x.Contains("CREATE TABLE [dbo].[ASA_TorriTecInvoiceLog]"));
            Assert.Contains(_sql.Output, x => x.Contains("[ASA_TorriTecInvoiceLogId] BIGINT IDENTITY"));
        }

        [Fact]
        public async Task QueryInvoicesSendsEachDatabaseItsOwnDateBounds()
        {
            while (_sql.Output.TryDequeue(out _)) { }
            await Execute<QueryInvoicesResult>("QueryInvoices", new QueryInvoicesPayload { kinds = { 1 }, dateFrom = new DateTime(2023, 1, 1), dateToExclusive = new DateTime(2023, 6, 1) });
            List<(string line, string next)> queries = null;
            for (var attempt = 0; attempt < 50 && (queries == null || queries.Count < 2); attempt++, await Task.Delay(100))
            {
                var lines = _sql.Output.ToList();
                queries = lines.Select((line, i) => (line, next: i + 1 < lines.Count ? lines[i + 1] : "")).Where(x => x.line.Contains("SELECT TOP (@take) v.InvoiceId")).ToList();
            }
            Assert.Equal(2, queries.Count);
            Assert.Contains(queries, x => x.line.StartsWith("[Acc1402]") && x.next.Contains("@dateFrom=2023-03-21 00:00:00.0000000, @dateTo=2023-06-01"));
            Assert.Contains(queries, x => x.line.StartsWith("[Acc]") && x.next.Contains("@dateFrom=2023-01-01 00:00:00.0000000, @dateTo=2023-03-21"));
        }
    }
}
