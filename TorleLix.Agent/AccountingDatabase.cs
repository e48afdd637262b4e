/*
 * Gives an invoice-sync agent its access to an accounting SQL Server database. It can test the
 * connection, report and apply view and procedure scripts, create the three fixed log tables, read
 * invoice rows and their log rows from views chosen by invoice kind, and write, update or clear
 * log entries. Each public method opens its own SqlConnection and first resolves object names
 * through ContractObjects.ReadAsync. It then builds commands against the quoted names it gets
 * back, passing values as parameters. The kind byte picks the view and log table, and ReadDeadline
 * spreads one time budget across the statements of a query call. MapAsync fills row objects by
 * matching column names to properties, and LogTableColumns lets log writes adapt to whichever
 * optional columns an older table has.
 */
using System.Data.SqlClient;
using TorriTec.AccountingSync.Contracts;
using TorleLix.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorleLix.Agent;

/// <summary>
/// Holds only the connection string, the trimmed database name and the object settings. No
/// connection survives between calls, so every public method opens, uses and disposes its own
/// connection.
/// </summary>
internal sealed class AccountingDatabase
{
    /// <summary>
    /// Default per-statement timeout for DDL, log commands and cleanup, and the per-statement cap
    /// that ReadDeadline never exceeds.
    /// </summary>
    private const int CommandTimeoutSeconds = 120;
    /// <summary>
    /// Caps how many ids go into one IN list. Each id becomes its own parameter, and SQL Server
    /// accepts at most 2100 parameters per request, so 500 stays well under that. QueryKindAsync
    /// also uses it to cap an explicit id list.
    /// </summary>
    private const int MaxIdsPerQuery = 500;

    /// <summary>
    /// Columns a log table must have before LogTableIsReadyAsync reports it ready. The identity
    /// column is not listed, and InvoiceSourceId is checked separately, only for the return log.
    /// </summary>
    private static readonly string[] LogColumns =
    {
        "LogDateTime",
        "UUID",
        "isSuccess",
        "TorriTecId",
        "Message",
        "InternalInvoiceId",
        "TaxId",
        "StatusInquiry",
        "Article6Status"
    };

    private readonly string _connectionString;
    private readonly string _databaseName;
    /// <summary>
    /// May be null. It is passed unchanged to ContractObjects.ReadAsync and ViewStructureCheck,
    /// which decide how names resolve.
    /// </summary>
    private readonly DatabaseObjectSettings _objects;

    /// <summary>
    /// Three batches separated by GO, one per log table. GO is a client batch separator, not T-SQL,
    /// so EnsureLogTablesAsync splits the text before running it. Each batch raises an error if the
    /// name belongs to a non-table object, creates the table if it is missing, adds any optional
    /// column an older table lacks, and creates the (InternalInvoiceId, LogDateTime DESC) index if
    /// absent. Running it again after everything exists changes nothing. Only the return table
    /// carries InvoiceSourceId. The names are written under dbo and are passed through
    /// objects.Rewrite before use.
    /// </summary>
    internal const string FixedLogTablesSql =
        "\r\n" +
        "IF OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]') IS NOT NULL\r\n" +
        "   AND OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]', N'U') IS NULL\r\n" +
        "BEGIN\r\n" +
        "    RAISERROR(N'شیء dbo.TorriTecInvoiceLog وجود دارد، اما جدول نیست.', 16, 1);\r\n" +
        "    RETURN;\r\n" +
        "END;\r\n" +
        "\r\n" +
        "IF OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]', N'U') IS NULL\r\n" +
        "BEGIN\r\n" +
        "    CREATE TABLE [dbo].[TorriTecInvoiceLog]\r\n" +
        "    (\r\n" +
        "        [TorriTecInvoiceLogId] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,\r\n" +
        "        [LogDateTime] DATETIME2(7) NOT NULL,\r\n" +
        "        [UUID] NVARCHAR(1024) NOT NULL,\r\n" +
        "        [isSuccess] BIT NOT NULL,\r\n" +
        "        [TorriTecId] BIGINT NOT NULL,\r\n" +
        "        [Message] NVARCHAR(4000) NULL,\r\n" +
        "        [InternalInvoiceId] BIGINT NOT NULL,\r\n" +
        "        [TaxId] NVARCHAR(50) NULL,\r\n" +
        "        [StatusInquiry] NVARCHAR(50) NULL,\r\n" +
        "        [Article6Status] NVARCHAR(50) NULL\r\n" +
        "    );\r\n" +
        "END;\r\n" +
        "\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'Message') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [Message] NVARCHAR(4000) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'TaxId') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [TaxId] NVARCHAR(50) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'StatusInquiry') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [StatusInquiry] NVARCHAR(50) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceLog]', N'Article6Status') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceLog] ADD [Article6Status] NVARCHAR(50) NULL;\r\n" +
        "\r\n" +
        "IF NOT EXISTS\r\n" +
        "(\r\n" +
        "    SELECT 1 FROM sys.indexes\r\n" +
        "    WHERE object_id = OBJECT_ID(N'[dbo].[TorriTecInvoiceLog]')\r\n" +
        "      AND name = N'IX_TorriTecInvoiceLog_InternalInvoiceId'\r\n" +
        ")\r\n" +
        "    CREATE INDEX [IX_TorriTecInvoiceLog_InternalInvoiceId]\r\n" +
        "        ON [dbo].[TorriTecInvoiceLog] ([InternalInvoiceId], [LogDateTime] DESC);\r\n" +
        "GO\r\n" +
        "IF OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]') IS NOT NULL\r\n" +
        "   AND OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]', N'U') IS NULL\r\n" +
        "BEGIN\r\n" +
        "    RAISERROR(N'شیء dbo.TorriTecInvoiceReturnLog وجود دارد، اما جدول نیست.', 16, 1);\r\n" +
        "    RETURN;\r\n" +
        "END;\r\n" +
        "\r\n" +
        "IF OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]', N'U') IS NULL\r\n" +
        "BEGIN\r\n" +
        "    CREATE TABLE [dbo].[TorriTecInvoiceReturnLog]\r\n" +
        "    (\r\n" +
        "        [TorriTecInvoiceReturnLogId] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,\r\n" +
        "        [LogDateTime] DATETIME2(7) NOT NULL,\r\n" +
        "        [UUID] NVARCHAR(1024) NOT NULL,\r\n" +
        "        [isSuccess] BIT NOT NULL,\r\n" +
        "        [TorriTecId] BIGINT NOT NULL,\r\n" +
        "        [Message] NVARCHAR(4000) NULL,\r\n" +
        "        [TaxId] NVARCHAR(50) NULL,\r\n" +
        "        [InternalInvoiceId] BIGINT NOT NULL,\r\n" +
        "        [InvoiceSourceId] BIGINT NULL,\r\n" +
        "        [StatusInquiry] NVARCHAR(50) NULL,\r\n" +
        "        [Article6Status] NVARCHAR(50) NULL\r\n" +
        "    );\r\n" +
        "END;\r\n" +
        "\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'Message') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [Message] NVARCHAR(4000) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'TaxId') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [TaxId] NVARCHAR(50) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'InvoiceSourceId') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [InvoiceSourceId] BIGINT NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'StatusInquiry') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [StatusInquiry] NVARCHAR(50) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceReturnLog]', N'Article6Status') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceReturnLog] ADD [Article6Status] NVARCHAR(50) NULL;\r\n" +
        "\r\n" +
        "IF NOT EXISTS\r\n" +
        "(\r\n" +
        "    SELECT 1 FROM sys.indexes\r\n" +
        "    WHERE object_id = OBJECT_ID(N'[dbo].[TorriTecInvoiceReturnLog]')\r\n" +
        "      AND name = N'IX_TorriTecInvoiceReturnLog_InternalInvoiceId'\r\n" +
        ")\r\n" +
        "    CREATE INDEX [IX_TorriTecInvoiceReturnLog_InternalInvoiceId]\r\n" +
        "        ON [dbo].[TorriTecInvoiceReturnLog] ([InternalInvoiceId], [LogDateTime] DESC);\r\n" +
        "GO\r\n" +
        "IF OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]') IS NOT NULL\r\n" +
        "   AND OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]', N'U') IS NULL\r\n" +
        "BEGIN\r\n" +
        "    RAISERROR(N'شیء dbo.TorriTecInvoiceExportLog وجود دارد، اما جدول نیست.', 16, 1);\r\n" +
        "    RETURN;\r\n" +
        "END;\r\n" +
        "\r\n" +
        "IF OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]', N'U') IS NULL\r\n" +
        "BEGIN\r\n" +
        "    CREATE TABLE [dbo].[TorriTecInvoiceExportLog]\r\n" +
        "    (\r\n" +
        "        [TorriTecInvoiceExportLogId] BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,\r\n" +
        "        [LogDateTime] DATETIME2(7) NOT NULL,\r\n" +
        "        [UUID] NVARCHAR(1024) NOT NULL,\r\n" +
        "        [isSuccess] BIT NOT NULL,\r\n" +
        "        [TorriTecId] BIGINT NOT NULL,\r\n" +
        "        [Message] NVARCHAR(4000) NULL,\r\n" +
        "        [TaxId] NVARCHAR(50) NULL,\r\n" +
        "        [InternalInvoiceId] BIGINT NOT NULL,\r\n" +
        "        [StatusInquiry] NVARCHAR(50) NULL,\r\n" +
        "        [Article6Status] NVARCHAR(50) NULL\r\n" +
        "    );\r\n" +
        "END;\r\n" +
        "\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'Message') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [Message] NVARCHAR(4000) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'TaxId') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [TaxId] NVARCHAR(50) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'StatusInquiry') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [StatusInquiry] NVARCHAR(50) NULL;\r\n" +
        "IF COL_LENGTH(N'[dbo].[TorriTecInvoiceExportLog]', N'Article6Status') IS NULL\r\n" +
        "    ALTER TABLE [dbo].[TorriTecInvoiceExportLog] ADD [Article6Status] NVARCHAR(50) NULL;\r\n" +
        "\r\n" +
        "IF NOT EXISTS\r\n" +
        "(\r\n" +
        "    SELECT 1 FROM sys.indexes\r\n" +
        "    WHERE object_id = OBJECT_ID(N'[dbo].[TorriTecInvoiceExportLog]')\r\n" +
        "      AND name = N'IX_TorriTecInvoiceExportLog_InternalInvoiceId'\r\n" +
        ")\r\n" +
        "    CREATE INDEX [IX_TorriTecInvoiceExportLog_InternalInvoiceId]\r\n" +
        "        ON [dbo].[TorriTecInvoiceExportLog] ([InternalInvoiceId], [LogDateTime] DESC);";

    /// <summary>
    /// A null settings object throws at once. A null Database leaves _databaseName null, and that
    /// value is used only to prefix backup file names.
    /// </summary>
    public AccountingDatabase(DatabaseConnectionSettings settings, DatabaseObjectSettings objects = null)
    {
        if (settings == null) throw new ArgumentNullException(nameof(settings));
        _connectionString = settings.BuildConnectionString();
        _databaseName = settings.Database?.Trim();
        _objects = objects;
    }

    /// <summary>
    /// Returns the unresolved key for a kind, not the actual object name; callers pass it to
    /// objects.Name to get the schema-qualified, quoted name. Sale, and any byte other than Return
    /// or Export, maps to the sale log.
    /// </summary>
    public static string LogTableName(byte kind)
    {
        switch (kind)
        {
            case AccountingInvoiceKinds.Return:
                return "TorriTecInvoiceReturnLog";
            case AccountingInvoiceKinds.Export:
                return "TorriTecInvoiceExportLog";
            default:
                return "TorriTecInvoiceLog";
        }
    }

    /// <summary>
    /// Same mapping as LogTableName, but for the source views. Any unrecognised kind falls back to
    /// the sale view.
    /// </summary>
    public static string ViewName(byte kind)
    {
        switch (kind)
        {
            case AccountingInvoiceKinds.Return:
                return "TorriTecInvoiceViewReturn";
            case AccountingInvoiceKinds.Export:
                return "TorriTecInvoiceViewExport";
            default:
                return "TorriTecInvoiceView";
        }
    }

    /// <summary>
    /// The identity column name follows the table name: "TorriTecInvoiceLog" gives
    /// "TorriTecInvoiceLogId", as in FixedLogTablesSql. Every query that names this column depends
    /// on that pattern.
    /// </summary>
    private static string LogIdColumn(string table)
    {
        return table + "Id";
    }

    /// <summary>
    /// Only SqlException, InvalidOperationException and TimeoutException become an ok=false result
    /// carrying DescribeSqlError's text; any other exception propagates. durationMs covers opening
    /// the connection as well as the query.
    /// </summary>
    public async Task<TestConnectionResult> TestConnectionAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Reads server name, product version, current database and login in one round
                // trip. CONVERT turns the sql_variant from SERVERPROPERTY into NVARCHAR so that
                // reader.GetString can read column 1.
                using (var command = new SqlCommand(
                    "SELECT CONVERT(NVARCHAR(256), @@SERVERNAME), CONVERT(NVARCHAR(128), SERVERPROPERTY('ProductVersion')), DB_NAME(), SUSER_SNAME()",
                    connection))
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    var result = new TestConnectionResult { ok = true, message = "اتصال به پایگاه داده برقرار است." };
                    // If no row comes back, the result still reports ok=true, and the four detail
                    // fields stay null.
                    if (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        result.serverName = reader.IsDBNull(0) ? null : reader.GetString(0);
                        result.serverVersion = reader.IsDBNull(1) ? null : reader.GetString(1);
                        result.databaseName = reader.IsDBNull(2) ? null : reader.GetString(2);
                        result.loginName = reader.IsDBNull(3) ? null : reader.GetString(3);
                    }
                    result.durationMs = stopwatch.ElapsedMilliseconds;
                    return result;
                }
            }
        }
        catch (Exception exception) when (exception is SqlException || exception is InvalidOperationException || exception is TimeoutException)
        {
            return new TestConnectionResult
            {
                ok = false,
                message = DescribeSqlError(exception),
                durationMs = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Fills one status item per expected script. A null payload or null script list yields no
    /// items, but logTablesReady is still computed. The export log table is not part of the
    /// logTablesReady check.
    /// </summary>
    public async Task<GetSchemaStatusResult> GetSchemaStatusAsync(GetSchemaStatusPayload payload)
    {
        var result = new GetSchemaStatusResult();
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            // The && short-circuits, so the return log is checked only when the sale log is ready.
            result.logTablesReady =
                await LogTableIsReadyAsync(connection, objects.Name("TorriTecInvoiceLog")).ConfigureAwait(false) &&
                await LogTableIsReadyAsync(connection, objects.Name("TorriTecInvoiceReturnLog")).ConfigureAwait(false);
            foreach (var expected in payload?.scripts ?? new List<ExpectedScript>())
            {
                // The item is added before validation, so every expected script appears in the
                // result, including one whose name is rejected.
                var scriptType = AccountingScriptTools.NormalizeScriptType(expected.scriptType);
                var item = new SchemaStatusItem { scriptType = scriptType, viewName = expected.viewName };
                result.items.Add(item);
                if (!AccountingScriptTools.IsAllowedObjectName(expected.viewName, scriptType))
                {
                    item.message = "نام شیء مجاز نیست.";
                    continue;
                }
                var target = objects.Name(expected.viewName);
                var definition = target.Exists ? await GetDefinitionAsync(connection, target, scriptType).ConfigureAwait(false) : null;
                if (string.IsNullOrWhiteSpace(definition))
                {
                    item.exists = false;
                    // An ambiguous view gets the kind-specific message from ViewMessage. Any other
                    // absence gets the generic not-found text with the display name.
                    item.message = scriptType == AccountingScriptTypes.View && target.Ambiguous != null
                        ? objects.ViewMessage(ViewKind(target.Key))
                        : "شیء موردنیاز (" + target.Display + ") در پایگاه داده وجود ندارد.";
                    continue;
                }
                item.exists = true;
                // The hash is taken over objects.Canonical of the server definition, and the same
                // form is used in ApplyScriptAsync, so the localSha256 values from the two methods
                // can be compared. A blank expected sha256 never counts as a match.
                item.localSha256 = AccountingScriptTools.ComputeCanonicalHash(objects.Canonical(definition), scriptType);
                item.scriptMatches = !string.IsNullOrWhiteSpace(expected.sha256) &&
                    string.Equals(item.localSha256, expected.sha256, StringComparison.OrdinalIgnoreCase);
                // Columns are compared only for views whose payload lists expected columns, using
                // the case-insensitive set from GetColumnsAsync.
                if (scriptType == AccountingScriptTypes.View && expected.expectedColumns != null && expected.expectedColumns.Count > 0)
                {
                    var actualColumns = await GetColumnsAsync(connection, target.Quoted).ConfigureAwait(false);
                    item.missingColumns = expected.expectedColumns.Where(x => !actualColumns.Contains(x)).ToList();
                }
                // Message priority: missing columns first, then a hash match, then the
                // valid-but-different text.
                item.message = item.missingColumns.Count > 0
                    ? "ستون\u200Cهای " + string.Join("، ", item.missingColumns) + " در View وجود ندارد."
                    : item.scriptMatches
                        ? "شیء پایگاه داده معتبر و هم\u200Cنسخه است."
                        : "ساختار معتبر است، اما تعریف محلی با نسخه سرور تفاوت دارد.";
            }
        }
        return result;
    }

    /// <summary>
    /// ViewStructureCheck receives the connection string, not an open connection, so it runs
    /// separately from any connection this class holds.
    /// </summary>
    public Task<CheckViewsResult> CheckViewsAsync(CheckViewsPayload payload)
    {
        return new ViewStructureCheck(_connectionString, _objects).RunAsync(payload);
    }

    public async Task<ListDatabaseObjectsResult> ListDatabaseObjectsAsync()
    {
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            return (await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false)).Describe();
        }
    }

    /// <summary>
    /// Maps a resolved object key back to an invoice kind so that ViewMessage can describe the
    /// right view. Keys naming neither the return nor the export view count as Sale.
    /// </summary>
    private static byte ViewKind(string key)
    {
        if (AccountingObjectNames.AreSameObject(key, "TorriTecInvoiceViewReturn"))
        {
            return AccountingInvoiceKinds.Return;
        }
        if (AccountingObjectNames.AreSameObject(key, "TorriTecInvoiceViewExport"))
        {
            return AccountingInvoiceKinds.Export;
        }
        return AccountingInvoiceKinds.Sale;
    }

    /// <summary>
    /// Throws DatabaseObjectMissing when the configured program schema is absent from
    /// objects.Schemas, compared without regard to case. Callers use it before anything would be
    /// created in that schema.
    /// </summary>
    private static void RequireProgramSchema(ContractObjects objects)
    {
        if (!objects.Schemas.Contains(objects.ProgramSchema, StringComparer.OrdinalIgnoreCase))
        {
            throw new CommandException(
                AgentErrorCodes.DatabaseObjectMissing,
                "Schema «" + objects.ProgramSchema + "» در پایگاه داده حسابداری نیست یا این کاربر به آن دسترسی ندارد؛ آن را بسازید یا در «تنظیمات اتصال» Schema برنامه را تغییر دهید.");
        }
    }

    /// <summary>
    /// Order: resolve names, require the program schema, run each rewritten batch with the
    /// 120-second timeout, then check all three tables. A RAISERROR at severity 16 reaches the
    /// client as a SqlException, so it propagates and the remaining batches do not run. A table
    /// that exists but lacks required columns does not throw; it is listed in the message with
    /// ready=false.
    /// </summary>
    public async Task<EnsureLogTablesResult> EnsureLogTablesAsync()
    {
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            RequireProgramSchema(objects);
            // Rewrite runs on the whole text before splitting, so every batch uses the resolved
            // names.
            foreach (var batch in AccountingScriptTools.SplitBatches(objects.Rewrite(FixedLogTablesSql)))
            {
                using (var command = new SqlCommand(batch, connection))
                {
                    command.CommandTimeout = CommandTimeoutSeconds;
                    await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
            var problems = new List<string>();
            foreach (var logName in new[]
            {
                "TorriTecInvoiceLog",
                "TorriTecInvoiceReturnLog",
                "TorriTecInvoiceExportLog"
            })
            {
                var table = objects.Name(logName);
                if (!await LogTableIsReadyAsync(connection, table).ConfigureAwait(false))
                {
                    problems.Add(table.Display);
                }
            }
            return new EnsureLogTablesResult
            {
                ready = problems.Count == 0,
                message = problems.Count == 0
                    ? "جدول\u200Cهای لاگ آماده\u200Cاند."
                    : "ساختار جدول\u200Cهای " + string.Join("، ", problems) + " با قرارداد سازگار نیست."
            };
        }
    }

    /// <summary>
    /// Steps, in order: validate the script, refuse log-table scripts, resolve the target, refuse
    /// an ambiguous view, make sure a schema exists for a new object, back up the old definition,
    /// and build CREATE or ALTER against the resolved name. It then runs each batch, reads the
    /// result back to hash it, and checks the view's columns. A column failure is thrown after the
    /// object has already been changed.
    /// </summary>
    public async Task<ApplyScriptResult> ApplyScriptAsync(ApplyScriptPayload payload)
    {
        if (payload == null)
        {
            throw new InvalidOperationException("اسکریپت پایگاه داده ارسال نشده است.");
        }
        var scriptType = AccountingScriptTools.NormalizeScriptType(payload.scriptType);
        AccountingScriptTools.ValidateScript(scriptType, payload.viewName, payload.sqlScript);
        if (scriptType == AccountingScriptTypes.LogTable)
        {
            throw new InvalidOperationException("جدول\u200Cهای لاگ فقط با ساختار ثابت برنامه ایجاد می\u200Cشوند.");
        }

        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            var target = objects.Name(payload.viewName);

            // An ambiguous view name would leave it unclear which object to alter, so the method
            // stops before touching anything.
            if (scriptType == AccountingScriptTypes.View && target.Ambiguous != null)
            {
                throw new CommandException(AgentErrorCodes.DatabaseObjectMissing, objects.ViewMessage(ViewKind(target.Key)));
            }

            // The program-schema check runs only when creating an object whose schema is not
            // listed. Altering an existing object, or creating one in another listed schema, skips
            // it.
            if (!target.Exists && !objects.Schemas.Contains(target.Schema, StringComparer.OrdinalIgnoreCase))
            {
                RequireProgramSchema(objects);
            }

            // The pre-change text is read only for an existing target. BackupDefinition ignores a
            // null or blank definition, so new objects get no backup file.
            var definitionBeforeAlter = target.Exists
                ? await GetDefinitionAsync(connection, target, scriptType).ConfigureAwait(false)
                : null;
            BackupDefinition(target.Display, _databaseName, definitionBeforeAlter);

            // Whether ALTER or CREATE is used depends on the definition text actually read, not on
            // target.Exists. A target whose definition reads back blank is therefore created, not
            // altered.
            var existedBefore = !string.IsNullOrWhiteSpace(definitionBeforeAlter);
            var body = scriptType == AccountingScriptTypes.View
                ? AccountingScriptTools.ExtractViewBody(payload.sqlScript, payload.viewName)
                : AccountingScriptTools.ExtractProcedureBody(payload.sqlScript, payload.viewName);
            // The script's own header is dropped and rebuilt with the resolved name. Example: an
            // existing view resolving to [dbo].[TorriTecInvoiceView] gives "ALTER VIEW
            // [dbo].[TorriTecInvoiceView] " followed by the rewritten body.
            var rewritten = (existedBefore ? "ALTER " : "CREATE ") +
                (scriptType == AccountingScriptTypes.View ? "VIEW " : "PROCEDURE ") +
                target.Quoted + " " + objects.Rewrite(body);
            // The batch number is 1-based and is reported in the error, so a failure can be traced
            // to its part of the script.
            var batchNumber = 0;
            foreach (var batch in AccountingScriptTools.SplitBatches(rewritten))
            {
                batchNumber++;
                try
                {
                    using (var command = new SqlCommand(batch, connection))
                    {
                        command.CommandTimeout = CommandTimeoutSeconds;
                        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
                catch (SqlException exception)
                {
                    // SqlError line numbers count within the batch, so the failing batch text is
                    // passed along to quote the line.
                    throw CreateScriptExecutionException(payload, batch, batchNumber, exception);
                }
            }

            // The definition is read back on the same connection and hashed exactly as
            // GetSchemaStatusAsync does, so a later status check should report a match against
            // this hash.
            var definitionAfterApply = await GetDefinitionAsync(connection, target, scriptType).ConfigureAwait(false);
            var localHash = AccountingScriptTools.ComputeCanonicalHash(objects.Canonical(definitionAfterApply), scriptType);

            var missingColumns = new List<string>();
            if (scriptType == AccountingScriptTypes.View)
            {
                var actualColumns = await GetColumnsAsync(connection, target.Quoted).ConfigureAwait(false);
                // The expected columns come from AccountingScriptTools for the resolved key, not
                // from the payload, so a caller cannot relax the column contract.
                missingColumns = AccountingScriptTools.ExpectedColumns(scriptType, target.Key)
                    .Where(x => !actualColumns.Contains(x)).ToList();
            }
            if (missingColumns.Count > 0)
            {
                throw new InvalidOperationException(
                    "اسکریپت اعمال شد، اما ستون\u200Cهای " + string.Join("، ", missingColumns) + " در View وجود ندارد.");
            }

            return new ApplyScriptResult
            {
                applied = true,
                existedBefore = existedBefore,
                localSha256 = localHash,
                message = "اسکریپت پایگاه داده با موفقیت اعمال و بررسی شد."
            };
        }
    }

    /// <summary>
    /// A name passes two gates, a general safety check and then the allow-list in
    /// IsAllowedUpdateProcedure, before any connection is opened.
    /// </summary>
    public async Task<RunProcedureResult> RunProcedureAsync(RunProcedurePayload payload)
    {
        var procedureName = payload?.procedureName?.Trim();
        if (!AccountingScriptTools.IsSafeProcedureName(procedureName))
        {
            throw new InvalidOperationException("نام Procedure به\u200Cروزرسانی معتبر نیست.");
        }
        if (!IsAllowedUpdateProcedure(procedureName))
        {
            throw new CommandException(
                AgentErrorCodes.ScriptRejected,
                "این برنامه فقط Procedure به\u200Cروزرسانی معتمد نمونه (MELVIRIAUpdateData، یا نام قدیمی آن TorriTecUpdateData) را اجرا می\u200Cکند.");
        }

        var stopwatch = Stopwatch.StartNew();
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            // The payload name only gates the call. The procedure that runs is always the one
            // resolved for the TorriTecUpdateData key.
            var procedure = (await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false))
                .Name("TorriTecUpdateData");
            if (!procedure.Exists)
            {
                throw new InvalidOperationException(
                    "Procedure «" + procedure.Display + "» در پایگاه داده حسابداری وجود ندارد.");
            }
            using (var command = new SqlCommand(procedure.Quoted, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                // The timeout has a floor of 30 seconds. Example: timeoutSeconds 10, 0 or negative
                // gives 30, and 600 stays 600.
                command.CommandTimeout = Math.Max(30, payload.timeoutSeconds);
                var affected = await command.ExecuteNonQueryAsync().ConfigureAwait(false);
                // ExecuteNonQuery returns -1 when no row count is reported, for instance under SET
                // NOCOUNT ON, and that is reported as 0.
                return new RunProcedureResult { durationMs = stopwatch.ElapsedMilliseconds, rowsAffected = affected < 0 ? 0 : affected };
            }
        }
    }

    // نام جدید و نام قدیمی هر دو می\u200Cگذرند تا بانکه\u200Cهای قدیمی نیز هم\u200Cسازگار بمانند
    internal static bool IsAllowedUpdateProcedure(string procedureName)
    {
        // Brackets are stripped and the name is split on dots. Example:
        // "[dbo].[TorriTecUpdateData]" gives "dbo" and "TorriTecUpdateData". A schema other than
        // dbo, or more than two parts, is refused. Comparison ignores case.
        var parts = (procedureName ?? string.Empty)
            .Replace("[", string.Empty)
            .Replace("]", string.Empty)
            .Split('.');
        // A name with more than two parts is refused. Examples: "a.b.c" gives three parts, and
        // ".x" gives an empty first part, which is not dbo.
        if (parts.Length > 2 || (parts.Length == 2 && !string.Equals(parts[0], "dbo", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        // A null name becomes one empty part, so it passes only if an empty string were in
        // AllowedProcedureNames.
        var objectName = parts[parts.Length - 1];
        return AccountingScriptTools.AllowedProcedureNames.Any(x =>
            string.Equals(x, objectName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null payload throws. If no kinds are given, Sale and Return are queried but Export is not.
    /// Duplicate kinds are removed, and bytes matching no case are skipped silently. All kinds
    /// share one connection and one ReadDeadline, so payload.timeoutSeconds bounds the whole call,
    /// not each kind.
    /// </summary>
    public async Task<QueryInvoicesResult> QueryInvoicesAsync(QueryInvoicesPayload payload, ICommandProgress progress = null)
    {
        if (payload == null)
        {
            throw new InvalidOperationException("درخواست فهرست صورتحساب ارسال نشده است.");
        }
        progress = progress ?? CommandProgress.None;
        var stopwatch = Stopwatch.StartNew();
        // The deadline starts from the stopwatch already running, so the time spent opening the
        // connection and resolving names counts against the budget.
        var deadline = new ReadDeadline(payload.timeoutSeconds, CommandTimeoutSeconds, stopwatch);
        var result = new QueryInvoicesResult { queriedAtUtc = DateTime.UtcNow };
        var kinds = payload.kinds != null && payload.kinds.Count > 0
            ? payload.kinds
            : new List<byte> { AccountingInvoiceKinds.Sale, AccountingInvoiceKinds.Return };
        progress.Report(AgentCommandSteps.Connect);
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            foreach (var kind in kinds.Distinct())
            {
                switch (kind)
                {
                    case AccountingInvoiceKinds.Sale:
                        result.sale = await QueryKindAsync<SaleInvoiceViewRow>(connection, objects, kind, payload, deadline, progress).ConfigureAwait(false);
                        break;
                    case AccountingInvoiceKinds.Return:
                        result.returns = await QueryKindAsync<ReturnInvoiceViewRow>(connection, objects, kind, payload, deadline, progress).ConfigureAwait(false);
                        break;
                    case AccountingInvoiceKinds.Export:
                        result.exports = await QueryKindAsync<ExportInvoiceViewRow>(connection, objects, kind, payload, deadline, progress).ConfigureAwait(false);
                        break;
                }
            }
        }
        result.durationMs = stopwatch.ElapsedMilliseconds;
        return result;
    }

    /// <summary>
    /// Returns an empty page, with viewExists false, when the view is missing, and throws when the
    /// view name is ambiguous. A missing log table only means no log rows are read. The ids come
    /// either from the payload or from SelectInvoiceIdsAsync, and rows and logs are then read in
    /// chunks.
    /// </summary>
    private async Task<InvoiceRowsPage<TRow>> QueryKindAsync<TRow>(SqlConnection connection, ContractObjects objects, byte kind, QueryInvoicesPayload payload, ReadDeadline deadline, ICommandProgress progress)
        where TRow : new()
    {
        var page = new InvoiceRowsPage<TRow>();
        var view = objects.View(kind);
        var log = objects.Name(LogTableName(kind));
        if (view.Ambiguous != null)
        {
            throw new CommandException(AgentErrorCodes.DatabaseObjectMissing, objects.ViewMessage(kind));
        }
        page.viewExists = view.Exists;
        page.logTableExists = log.Exists;
        if (!page.viewExists)
        {
            return page;
        }

        List<long> ids;
        if (payload.invoiceIds != null && payload.invoiceIds.Count > 0)
        {
            // An explicit id list is de-duplicated in its given order and cut to the first 500.
            // truncated stays false even when the list was cut.
            ids = payload.invoiceIds.Distinct().Take(MaxIdsPerQuery).ToList();
            page.invoiceCount = ids.Count;
        }
        else
        {
            // Asks for one id more than the limit to tell whether more exist. Example: recordLimit
            // 0 gives a limit of 200 and a take of 201; if 201 come back, truncated is true and
            // 200 are kept. A recordLimit of 9000 is capped at 5000.
            var limit = payload.recordLimit <= 0 ? 200 : Math.Min(payload.recordLimit, 5000);
            ids = await SelectInvoiceIdsAsync(connection, view, log, page.logTableExists, kind, payload, limit + 1, deadline, progress).ConfigureAwait(false);
            page.truncated = ids.Count > limit;
            if (page.truncated)
            {
                ids = ids.Take(limit).ToList();
            }
            page.invoiceCount = ids.Count;
        }
        if (ids.Count == 0)
        {
            return page;
        }

        var reading = "خواندن اقلام " + KindTitle(kind);
        var read = 0;
        // Progress is reported before each chunk and once more at the end. Each read goes through
        // deadline.RunAsync, so every statement's timeout shrinks to the time left. Rows match on
        // the view's InvoiceId and logs on InternalInvoiceId, for the same chunk of ids.
        foreach (var chunk in Chunk(ids, MaxIdsPerQuery))
        {
            progress.Report(AgentCommandSteps.Rows, kind, read, ids.Count);
            // Within a chunk, rows are ordered by InvoiceId, so the overall order follows chunk
            // order; for explicit ids that is the caller's order, not ascending.
            page.rows.AddRange(await deadline.RunAsync(reading, timeout => ReadRowsAsync<TRow>(connection, view.Quoted, "InvoiceId", chunk, timeout)).ConfigureAwait(false));
            if (page.logTableExists)
            {
                page.logs.AddRange(await deadline.RunAsync(reading, timeout => ReadLogsAsync(connection, log, "InternalInvoiceId", chunk, timeout)).ConfigureAwait(false));
            }
            read += chunk.Count;
        }
        progress.Report(AgentCommandSteps.Rows, kind, read, ids.Count);
        return page;
    }

    /// <summary>
    /// Returns at most take ids from the view, optionally leaving out invoices already registered
    /// successfully in the log. The exclusion path keeps its intermediate sets in session temp
    /// tables, which exist only on this connection, so every statement must use the same open
    /// connection. Each of the statements is charged to the deadline except the final drop.
    /// </summary>
    private static async Task<List<long>> SelectInvoiceIdsAsync(SqlConnection connection, ContractObject view, ContractObject log, bool logTableExists, byte kind, QueryInvoicesPayload payload, int take, ReadDeadline deadline, ICommandProgress progress)
    {
        // The filter text is built once and appears only in the statements that read the view.
        // AddRangeParameters must then be given the same payload for exactly those statements.
        var range = RangeFilter(payload);
        var order = payload.newestFirst ? "DESC" : "ASC";
        var searching = "جستجو در " + KindTitle(kind);
        progress.Report(AgentCommandSteps.Select, kind);
        // When exclusion is off, or there is no log table to exclude against, ids come straight
        // from the view. Rows with a NULL InvoiceId are left out, as in the other branch.
        if (!payload.excludeRegistered || !logTableExists)
        {
            var sql = "SELECT TOP (@take) v.InvoiceId FROM " + view.Quoted + " v WHERE v.InvoiceId IS NOT NULL" + range +
                      " GROUP BY v.InvoiceId ORDER BY v.InvoiceId " + order;
            return await deadline.RunAsync(searching, timeout => ReadIdsAsync(connection, sql, payload, take, timeout)).ConfigureAwait(false);
        }

        var columns = await LogTableColumns.ReadAsync(connection, log).ConfigureAwait(false);
        // Log rows whose Message starts with a particular bracketed marker are ignored when
        // deciding an invoice's latest status. In LIKE, [[] matches a literal "[", so the pattern
        // matches text that opens with that bracketed marker. The filter is skipped when the table
        // has no Message column.
        var resetFilter = columns.Message
            ? " AND (l.Message IS NULL OR l.Message NOT LIKE N'[[]بازخوانی مگاپی]%')"
            : string.Empty;
        // Per-source matching applies only to returns, and only when the return log has
        // InvoiceSourceId. Otherwise the return log is matched by invoice id alone, like the other
        // kinds.
        var perSale = kind == AccountingInvoiceKinds.Return && columns.InvoiceSourceId;
        // Temp tables left on the connection by an earlier call are dropped first, so re-creating
        // them cannot fail. #melviria_registered has a primary key, so an invoice can be inserted
        // into it at most once.
        await deadline.RunAsync(
            searching,
            timeout => ExecuteRangeAsync(
                connection,
                "IF OBJECT_ID('tempdb..#melviria_ids') IS NOT NULL DROP TABLE #melviria_ids; " +
                "IF OBJECT_ID('tempdb..#melviria_pairs') IS NOT NULL DROP TABLE #melviria_pairs; " +
                "IF OBJECT_ID('tempdb..#melviria_registered') IS NOT NULL DROP TABLE #melviria_registered; " +
                "CREATE TABLE #melviria_ids (InvoiceId BIGINT NOT NULL PRIMARY KEY); " +
                "CREATE TABLE #melviria_pairs (InvoiceId BIGINT NOT NULL, InvoiceSourceId BIGINT NULL); " +
                "CREATE TABLE #melviria_registered (InternalInvoiceId BIGINT NOT NULL PRIMARY KEY);",
                null,
                timeout)).ConfigureAwait(false);

        // The view may hold several rows per invoice, so GROUP BY reduces them to one id, or one
        // id and source pair. Rows with a NULL InvoiceId are left out because #melviria_ids has a
        // NOT NULL primary key.
        var collect = perSale
            ? "INSERT INTO #melviria_pairs (InvoiceId, InvoiceSourceId) SELECT v.InvoiceId, v.InvoiceSourceId FROM " + view.Quoted + " v WHERE v.InvoiceId IS NOT NULL" + range + " GROUP BY v.InvoiceId, v.InvoiceSourceId; " +
              "INSERT INTO #melviria_ids (InvoiceId) SELECT DISTINCT p.InvoiceId FROM #melviria_pairs p;"
            : "INSERT INTO #melviria_ids (InvoiceId) SELECT v.InvoiceId FROM " + view.Quoted + " v WHERE v.InvoiceId IS NOT NULL" + range + " GROUP BY v.InvoiceId;";
        // This statement and the view-only query above are the only ones that carry range
        // placeholders, so they are the only ones given the payload.
        await deadline.RunAsync(searching, timeout => ExecuteRangeAsync(connection, collect, payload, timeout)).ConfigureAwait(false);

        progress.Report(AgentCommandSteps.Registered, kind);
        // آخرین وضعیت هر صورتحساب از خود جدول لاگ
        var logId = "l.[" + LogIdColumn(log.Name) + "]";
        // Per-source rule: the latest log row is found for each (invoice, source) pair, and a log
        // row with a NULL InvoiceSourceId matches every source of its invoice. The LEFT JOIN keeps
        // pairs with no log; they score 0, so an invoice is registered only when every pair's
        // latest row is a success. Example: invoice 7 with sources 1 and 2, source 1's latest row
        // a success and source 2 with no log, gives MIN 0, so 7 stays selectable. "WHERE 1 = 1"
        // lets resetFilter append its AND whether or not it is empty.
        var registered = perSale
            ? "WITH latest AS (SELECT p.InvoiceId, p.InvoiceSourceId, " +
              "CAST(l.isSuccess AS INT) AS isSuccess, " +
              "ROW_NUMBER() OVER (PARTITION BY p.InvoiceId, p.InvoiceSourceId ORDER BY l.LogDateTime DESC, " + logId + " DESC) AS rowNumber " +
              "FROM #melviria_pairs p JOIN " + log.Quoted + " l ON l.InternalInvoiceId = p.InvoiceId AND (l.InvoiceSourceId IS NULL OR l.InvoiceSourceId = p.InvoiceSourceId) WHERE 1 = 1" + resetFilter + ") " +
              "INSERT INTO #melviria_registered (InternalInvoiceId) SELECT p.InvoiceId FROM #melviria_pairs p LEFT JOIN latest r ON r.rowNumber = 1 AND r.InvoiceId = p.InvoiceId AND (r.InvoiceSourceId = p.InvoiceSourceId OR (r.InvoiceSourceId IS NULL AND p.InvoiceSourceId IS NULL)) GROUP BY p.InvoiceId HAVING MIN(CASE WHEN r.isSuccess = 1 THEN 1 ELSE 0 END) = 1;"
            : "INSERT INTO #melviria_registered (InternalInvoiceId) " +
              "SELECT r.InternalInvoiceId FROM (" +
              "SELECT l.InternalInvoiceId, CAST(l.isSuccess AS INT) AS isSuccess, " +
              "ROW_NUMBER() OVER (PARTITION BY l.InternalInvoiceId ORDER BY l.LogDateTime DESC, " + logId + " DESC) AS rowNumber " +
              "FROM " + log.Quoted + " l JOIN #melviria_ids i ON i.InvoiceId = l.InternalInvoiceId WHERE 1 = 1" + resetFilter + ") r WHERE r.rowNumber = 1 AND r.isSuccess = 1;";
        // The null range is deliberate. This statement and the pick below have no range
        // placeholders, because the range was already applied when #melviria_ids was filled.
        await deadline.RunAsync("خواندن صورتحساب\u200Cهای ثبت\u200Cشده از جدول لاگ", timeout => ExecuteRangeAsync(connection, registered, null, timeout)).ConfigureAwait(false);

        // Uses the same take and direction as the view-only path, so both paths return comparable
        // pages.
        var pick = "SELECT TOP (@take) i.InvoiceId FROM #melviria_ids i WHERE NOT EXISTS " +
                   "(SELECT 1 FROM #melviria_registered g WHERE g.InternalInvoiceId = i.InvoiceId) ORDER BY i.InvoiceId " + order;
        var ids = await deadline.RunAsync(searching, timeout => ReadIdsAsync(connection, pick, null, take, timeout)).ConfigureAwait(false);
        // Cleanup bypasses the deadline and uses the fixed timeout, so it is not refused as
        // expired once the ids are already in hand.
        await ExecuteRangeAsync(connection, "DROP TABLE #melviria_registered; DROP TABLE #melviria_pairs; DROP TABLE #melviria_ids;", null, CommandTimeoutSeconds).ConfigureAwait(false);
        return ids;
    }

    /// <summary>
    /// Every fragment refers to the view alias v and has a matching parameter in
    /// AddRangeParameters, added under the same condition; the two must stay in step. The date
    /// bounds keep rows with a NULL date, while the minimum-age bound drops them. A
    /// minimumAgeMinutes of 0 or less adds nothing.
    /// </summary>
    private static string RangeFilter(QueryInvoicesPayload payload)
    {
        var filter = new StringBuilder();
        if (payload.dateFrom.HasValue) filter.Append(" AND (v.InvoiceDateGregorian IS NULL OR v.InvoiceDateGregorian >= @dateFrom)");
        if (payload.dateToExclusive.HasValue) filter.Append(" AND (v.InvoiceDateGregorian IS NULL OR v.InvoiceDateGregorian < @dateTo)");
        if (payload.beforeInvoiceId.HasValue) filter.Append(" AND v.InvoiceId < @before");
        if (payload.afterInvoiceId.HasValue) filter.Append(" AND v.InvoiceId > @after");
        if (payload.minimumAgeMinutes.HasValue && payload.minimumAgeMinutes.Value > 0) filter.Append(" AND v.InvoiceDateGregorian IS NOT NULL AND v.InvoiceDateGregorian <= @maxDate");
        return filter.ToString();
    }

    /// <summary>
    /// A null payload adds no parameters, which is how the statements without placeholders are run.
    /// A placeholder without its parameter fails on the server because the variable is undeclared.
    /// </summary>
    private static void AddRangeParameters(SqlCommand command, QueryInvoicesPayload payload)
    {
        if (payload == null)
        {
            return;
        }
        if (payload.dateFrom.HasValue)
        {
            command.Parameters.Add("@dateFrom", SqlDbType.DateTime2).Value = payload.dateFrom.Value;
        }
        if (payload.dateToExclusive.HasValue)
        {
            command.Parameters.Add("@dateTo", SqlDbType.DateTime2).Value = payload.dateToExclusive.Value;
        }
        if (payload.beforeInvoiceId.HasValue)
        {
            command.Parameters.Add("@before", SqlDbType.BigInt).Value = payload.beforeInvoiceId.Value;
        }
        if (payload.afterInvoiceId.HasValue)
        {
            command.Parameters.Add("@after", SqlDbType.BigInt).Value = payload.afterInvoiceId.Value;
        }
        if (payload.minimumAgeMinutes.HasValue && payload.minimumAgeMinutes.Value > 0)
        {
            // The cut-off comes from the agent machine's local clock at the moment the command is
            // built. Example: 30 keeps only rows dated at or before local now minus 30 minutes.
            command.Parameters.Add("@maxDate", SqlDbType.DateTime2).Value = DateTime.Now.AddMinutes(-payload.minimumAgeMinutes.Value);
        }
    }

    private static async Task<List<long>> ReadIdsAsync(SqlConnection connection, string sql, QueryInvoicesPayload range, int take, int timeoutSeconds)
    {
        using (var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds })
        {
            command.Parameters.Add("@take", SqlDbType.Int).Value = take;
            AddRangeParameters(command, range);
            var ids = new List<long>();
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    ids.Add(Convert.ToInt64(reader.GetValue(0), CultureInfo.InvariantCulture));
                }
            }
            return ids;
        }
    }

    /// <summary>
    /// Runs a statement that returns no rows; callers ignore the affected-row count.
    /// </summary>
    private static async Task<int> ExecuteRangeAsync(SqlConnection connection, string sql, QueryInvoicesPayload range, int timeoutSeconds)
    {
        using (var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds })
        {
            AddRangeParameters(command, range);
            return await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Kind names that go into the progress and timeout messages built by QueryKindAsync and
    /// SelectInvoiceIdsAsync.
    /// </summary>
    private static string KindTitle(byte kind)
    {
        switch (kind)
        {
            case AccountingInvoiceKinds.Return:
                return "نمای برگشت از فروش";
            case AccountingInvoiceKinds.Export:
                return "نمای صادرات";
            default:
                return "نمای فروش";
        }
    }

    /// <summary>
    /// ids must be non-empty, because "IN ()" is invalid SQL. QueryKindAsync returns early on zero
    /// ids, and Chunk never yields an empty list. idColumn is placed in brackets unparameterised,
    /// so callers pass only fixed column names.
    /// </summary>
    private static async Task<List<TRow>> ReadRowsAsync<TRow>(SqlConnection connection, string quotedObject, string idColumn, List<long> ids, int timeoutSeconds = CommandTimeoutSeconds)
        where TRow : new()
    {
        var sql = "SELECT * FROM " + quotedObject + " WHERE [" + idColumn + "] IN (" + ParameterList(ids.Count) + ") ORDER BY [" + idColumn + "]";
        using (var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds })
        {
            AddIdParameters(command, ids);
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                return await MapAsync<TRow>(reader).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The identity column is selected first under the alias LogId and again through *. Example:
    /// "SELECT [TorriTecInvoiceLogId] AS LogId, * FROM ...". No order is applied, so log rows come
    /// back in server order.
    /// </summary>
    private static async Task<List<InvoiceLogRow>> ReadLogsAsync(SqlConnection connection, ContractObject table, string idColumn, List<long> ids, int timeoutSeconds = CommandTimeoutSeconds)
    {
        var sql = "SELECT [" + LogIdColumn(table.Name) + "] AS LogId, * FROM " + table.Quoted + " WHERE [" + idColumn + "] IN (" + ParameterList(ids.Count) + ")";
        using (var command = new SqlCommand(sql, connection) { CommandTimeout = timeoutSeconds })
        {
            AddIdParameters(command, ids);
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                return await MapAsync<InvoiceLogRow>(reader).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The kind is read before a null payload is replaced, so a null payload reads the sale log.
    /// With explicit ids, all ids are read in chunks of 500 with no overall cap and no take limit.
    /// Otherwise take is clamped to 1..5000, so a take of 0 returns one row.
    /// </summary>
    public async Task<ListInvoiceLogsResult> ListInvoiceLogsAsync(ListInvoiceLogsPayload payload)
    {
        var result = new ListInvoiceLogsResult();
        var kind = payload?.kind ?? AccountingInvoiceKinds.Sale;
        payload = payload ?? new ListInvoiceLogsPayload();
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            var table = objects.Name(LogTableName(kind));
            result.logTableExists = table.Exists;
            if (!table.Exists)
            {
                return result;
            }
            if (payload.invoiceIds != null && payload.invoiceIds.Count > 0)
            {
                var ids = payload.invoiceIds.Distinct().ToList();
                foreach (var chunk in Chunk(ids, MaxIdsPerQuery))
                {
                    result.logs.AddRange(await ReadLogsAsync(connection, table, "InternalInvoiceId", chunk).ConfigureAwait(false));
                }
                return result;
            }
            var sql = "SELECT TOP (@take) [" + LogIdColumn(table.Name) + "] AS LogId, * FROM " + table.Quoted + (payload.fromUtc.HasValue ? " WHERE LogDateTime >= @from" : string.Empty) + " ORDER BY LogDateTime DESC, [" + LogIdColumn(table.Name) + "] DESC";
            using (var command = new SqlCommand(sql, connection) { CommandTimeout = CommandTimeoutSeconds })
            {
                command.Parameters.Add("@take", SqlDbType.Int).Value = Math.Max(1, Math.Min(payload.take, 5000));
                if (payload.fromUtc.HasValue)
                {
                    // ToLocalTime treats a UTC or unspecified value as UTC, so the filter is
                    // compared in local time, the same clock WriteInvoiceLogsAsync uses for its
                    // default LogDateTime.
                    command.Parameters.Add("@from", SqlDbType.DateTime2).Value = payload.fromUtc.Value.ToLocalTime();
                }
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    result.logs = await MapAsync<InvoiceLogRow>(reader).ConfigureAwait(false);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Handles each entry on its own with no transaction, so an error on one entry leaves the
    /// earlier entries written. An entry is skipped, and not counted, when a row with the same
    /// invoice, message and (for returns with sources) source already exists. isSuccess and
    /// TorriTecId are ignored in that comparison. Null or empty input returns a zero result without
    /// connecting.
    /// </summary>
    public async Task<WriteInvoiceLogsResult> WriteInvoiceLogsAsync(WriteInvoiceLogsPayload payload)
    {
        var result = new WriteInvoiceLogsResult();
        if (payload?.entries == null || payload.entries.Count == 0)
        {
            return result;
        }
        var kind = payload.kind;
        var isReturn = kind == AccountingInvoiceKinds.Return;
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            var table = objects.Name(LogTableName(kind));
            if (!table.Exists)
            {
                throw new InvalidOperationException("جدول لاگ " + table.Display + " در پایگاه داده حسابداری وجود ندارد. ابتدا آماده\u200Cسازی پایگاه داده را از پنل اجرا کنید.");
            }
            var available = await LogTableColumns.ReadAsync(connection, table).ConfigureAwait(false);
            // در بانکه\u200Cهای قدیمی بدون ستون منبع مانند پیش
            var withSource = isReturn && available.InvoiceSourceId;
            foreach (var entry in payload.entries)
            {
                // LimitMessage turns null into an empty string, so an entry without a message is
                // stored and compared as an empty Message.
                var message = LimitMessage(entry.message);
                // "=" never matches NULL, so the extra branch lets a NULL source match rows whose
                // InvoiceSourceId is NULL.
                var sourceFilter = withSource ? " AND ((@source IS NULL AND InvoiceSourceId IS NULL) OR InvoiceSourceId = @source)" : string.Empty;
                // For this one message text, earlier rows with the same invoice, message and
                // source are deleted first. The duplicate check below then finds none, so a new
                // row always replaces the old ones.
                if (available.Message && message == "تکراری")
                {
                    using (var delete = new SqlCommand("DELETE FROM " + table.Quoted + " WHERE InternalInvoiceId = @invoiceId AND Message = @message" + sourceFilter, connection))
                    {
                        delete.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                        delete.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = message;
                        if (withSource)
                        {
                            delete.Parameters.Add("@source", SqlDbType.BigInt).Value = (object)entry.invoiceSourceId ?? DBNull.Value;
                        }
                        await delete.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }
                }
                if (available.Message)
                {
                    using (var duplicate = new SqlCommand(
                        "SELECT TOP (1) 1 FROM " + table.Quoted + " WHERE InternalInvoiceId = @invoiceId AND Message = @message" + sourceFilter,
                        connection))
                    {
                        duplicate.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                        duplicate.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = (object)message ?? DBNull.Value;
                        if (withSource)
                        {
                            duplicate.Parameters.Add("@source", SqlDbType.BigInt).Value = (object)entry.invoiceSourceId ?? DBNull.Value;
                        }
                        if (await duplicate.ExecuteScalarAsync().ConfigureAwait(false) != null)
                        {
                            continue;
                        }
                    }
                }
                // The five required columns are always written. Optional columns are added only if
                // the table has them, so older tables still accept the insert.
                var columns = new List<string> { "LogDateTime", "UUID", "isSuccess", "TorriTecId", "InternalInvoiceId" };
                var values = new List<string> { "@logDate", "@uuid", "@isSuccess", "@torriTecId", "@invoiceId" };
                if (available.Message)
                {
                    columns.Add("Message");
                    values.Add("@message");
                }
                if (available.TaxId)
                {
                    columns.Add("TaxId");
                    values.Add("@taxId");
                }
                if (available.StatusInquiry)
                {
                    columns.Add("StatusInquiry");
                    values.Add("@statusInquiry");
                }
                if (available.Article6Status)
                {
                    columns.Add("Article6Status");
                    values.Add("@article6");
                }
                if (withSource)
                {
                    columns.Add("InvoiceSourceId");
                    values.Add("@source");
                }
                // OUTPUT INSERTED returns the new identity. Example: "OUTPUT
                // INSERTED.[TorriTecInvoiceLogId]" for the sale log.
                using (var insert = new SqlCommand(
                    "INSERT INTO " + table.Quoted + " (" + string.Join(", ", columns) + ") OUTPUT INSERTED.[" + LogIdColumn(table.Name) + "] VALUES (" + string.Join(", ", values) + ")",
                    connection))
                {
                    // Every parameter is added whether or not its column is in the statement; the
                    // server ignores the ones the SQL does not use. A missing date becomes local
                    // now, and a missing uuid becomes a new GUID string.
                    insert.Parameters.Add("@logDate", SqlDbType.DateTime2).Value = entry.logDateTime ?? DateTime.Now;
                    insert.Parameters.Add("@uuid", SqlDbType.NVarChar, 1024).Value = entry.uuid ?? Guid.NewGuid().ToString();
                    insert.Parameters.Add("@isSuccess", SqlDbType.Bit).Value = entry.isSuccess;
                    insert.Parameters.Add("@torriTecId", SqlDbType.BigInt).Value = entry.torriTecId;
                    insert.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = (object)message ?? DBNull.Value;
                    insert.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                    // Cut to 50 characters to fit the NVARCHAR(50) columns. A null value stays
                    // null and is sent as DBNull.
                    insert.Parameters.Add("@taxId", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.taxId, 50) ?? DBNull.Value;
                    insert.Parameters.Add("@statusInquiry", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.statusInquiry, 50) ?? DBNull.Value;
                    insert.Parameters.Add("@article6", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.article6Status, 50) ?? DBNull.Value;
                    if (withSource)
                    {
                        insert.Parameters.Add("@source", SqlDbType.BigInt).Value = (object)entry.invoiceSourceId ?? DBNull.Value;
                    }
                    var generatedId = await insert.ExecuteScalarAsync().ConfigureAwait(false);
                    // written counts each insert, even if no id came back.
                    result.written++;
                    if (generatedId != null && generatedId != DBNull.Value)
                    {
                        result.logIds.Add(Convert.ToInt64(generatedId, CultureInfo.InvariantCulture));
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The existing comment explains how the target row is found. Assignments depend on the input
    /// and the columns present: isSuccess changes only when it is provided, and TaxId keeps its old
    /// value when the new one is null. Message, StatusInquiry and Article6Status are always
    /// overwritten when the column exists, so a null Message becomes empty and a null status
    /// becomes NULL.
    /// </summary>
    public async Task<UpdateInvoiceLogsResult> UpdateInvoiceLogsAsync(UpdateInvoiceLogsPayload payload)
    {
        var result = new UpdateInvoiceLogsResult();
        if (payload?.entries == null || payload.entries.Count == 0)
        {
            return result;
        }
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            var table = objects.Name(LogTableName(payload.kind));
            var idColumn = LogIdColumn(table.Name);
            if (!table.Exists)
            {
                throw new InvalidOperationException("جدول لاگ " + table.Display + " در پایگاه داده حسابداری وجود ندارد.");
            }
            var available = await LogTableColumns.ReadAsync(connection, table).ConfigureAwait(false);
            foreach (var entry in payload.entries)
            {
                // Without a logId, the latest row for the invoice and TorriTec id is updated:
                // newest LogDateTime first, then the higher id on ties. When no row matches, the
                // subquery is NULL and nothing is updated.
                var filter = entry.logId.HasValue
                    ? "[" + idColumn + "] = @logId"
                    : "[" + idColumn + "] = (SELECT TOP (1) [" + idColumn + "] FROM " + table.Quoted + " WHERE InternalInvoiceId = @invoiceId AND TorriTecId = @torriTecId ORDER BY LogDateTime DESC, [" + idColumn + "] DESC)";
                var assignments = new List<string>();
                if (entry.isSuccess.HasValue)
                {
                    assignments.Add("isSuccess = @isSuccess");
                }
                if (available.TaxId)
                {
                    assignments.Add("TaxId = COALESCE(@taxId, TaxId)");
                }
                if (available.Message)
                {
                    assignments.Add("Message = @message");
                }
                if (available.StatusInquiry)
                {
                    assignments.Add("StatusInquiry = @statusInquiry");
                }
                if (available.Article6Status)
                {
                    assignments.Add("Article6Status = @article6");
                }
                // Reached only when isSuccess is null and the table has none of the optional
                // columns; the entry is skipped without a command.
                if (assignments.Count == 0)
                {
                    continue;
                }
                using (var update = new SqlCommand(
                    "UPDATE " + table.Quoted + " SET " + string.Join(", ", assignments) + " WHERE " + filter,
                    connection))
                {
                    if (entry.logId.HasValue)
                    {
                        update.Parameters.Add("@logId", SqlDbType.BigInt).Value = entry.logId.Value;
                    }
                    // Both parameters are always added, because the fallback subquery needs them;
                    // the logId filter ignores them.
                    update.Parameters.Add("@invoiceId", SqlDbType.BigInt).Value = entry.internalInvoiceId;
                    update.Parameters.Add("@torriTecId", SqlDbType.BigInt).Value = entry.torriTecId;
                    if (entry.isSuccess.HasValue)
                    {
                        update.Parameters.Add("@isSuccess", SqlDbType.Bit).Value = entry.isSuccess.Value;
                    }
                    update.Parameters.Add("@taxId", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.taxId, 50) ?? DBNull.Value;
                    update.Parameters.Add("@message", SqlDbType.NVarChar, 4000).Value = (object)LimitMessage(entry.message) ?? DBNull.Value;
                    update.Parameters.Add("@statusInquiry", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.statusInquiry, 50) ?? DBNull.Value;
                    update.Parameters.Add("@article6", SqlDbType.NVarChar, 50).Value = (object)Truncate(entry.article6Status, 50) ?? DBNull.Value;
                    // Adds the server's affected-row count, which is 0 when no row matched.
                    result.updated += await update.ExecuteNonQueryAsync().ConfigureAwait(false);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Deletes failed log rows from all three tables, apart from rows carrying the bracketed marker
    /// message. A null payload means a dry run, which only counts. A real run uses one transaction
    /// across all tables and commits only after the last one. An exception disposes the transaction
    /// uncommitted, so SqlClient rolls it back.
    /// </summary>
    public async Task<ClearFailedInvoiceLogsResult> ClearFailedInvoiceLogsAsync(ClearFailedInvoiceLogsPayload payload)
    {
        var dryRun = payload?.dryRun ?? true;
        var result = new ClearFailedInvoiceLogsResult { dryRun = dryRun };
        using (var connection = new SqlConnection(_connectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            var objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
            using (var transaction = dryRun ? null : connection.BeginTransaction())
            {
                foreach (var kind in new[] { AccountingInvoiceKinds.Sale, AccountingInvoiceKinds.Return, AccountingInvoiceKinds.Export })
                {
                    var table = objects.Name(LogTableName(kind));
                    var cleared = new ClearedInvoiceLogTable { kind = kind, table = table.Display, exists = table.Exists };
                    result.tables.Add(cleared);
                    if (!cleared.exists)
                    {
                        continue;
                    }
                    // The transaction is passed to every command here, because SqlClient refuses
                    // commands without it while the connection has a pending local transaction.
                    var columns = await LogTableColumns.ReadAsync(connection, table, transaction).ConfigureAwait(false);
                    var failedFilter = " WHERE isSuccess = 0" + (columns.Message ? " AND (Message IS NULL OR Message NOT LIKE N'[[]بازخوانی مگاپی]%')" : string.Empty);
                    using (var count = new SqlCommand("SELECT COUNT(*) FROM " + table.Quoted + failedFilter, connection, transaction) { CommandTimeout = CommandTimeoutSeconds })
                    {
                        cleared.failedRows = Convert.ToInt32(await count.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture);
                    }
                    // The delete runs only when rows were counted; otherwise deletedRows keeps its
                    // initial value.
                    if (!dryRun && cleared.failedRows > 0)
                    {
                        using (var delete = new SqlCommand("DELETE FROM " + table.Quoted + failedFilter, connection, transaction) { CommandTimeout = CommandTimeoutSeconds })
                        {
                            cleared.deletedRows = await delete.ExecuteNonQueryAsync().ConfigureAwait(false);
                        }
                    }
                }
                transaction?.Commit();
            }
        }
        return result;
    }

    /// <summary>
    /// OBJECT_ID with a type code returns NULL for a missing object or a different object type, so
    /// "U" checks for a user table specifically.
    /// </summary>
    private static async Task<bool> ObjectExistsAsync(SqlConnection connection, string quotedName, string kind)
    {
        const string sql = "SELECT CASE WHEN OBJECT_ID(@name, @kind) IS NULL THEN 0 ELSE 1 END";
        using (var command = new SqlCommand(sql, connection))
        {
            command.Parameters.Add("@name", SqlDbType.NVarChar, 260).Value = quotedName;
            command.Parameters.Add("@kind", SqlDbType.NVarChar, 2).Value = kind;
            return Convert.ToInt32(await command.ExecuteScalarAsync().ConfigureAwait(false), CultureInfo.InvariantCulture) == 1;
        }
    }

    /// <summary>
    /// The key is checked against the script type before any query. "V", "U" and "P" are OBJECT_ID
    /// type codes for view, user table and procedure. For log tables the quoted name itself stands
    /// for the definition, so existence alone drives the callers. OBJECT_DEFINITION of a missing
    /// object is NULL, which is returned as null.
    /// </summary>
    private static async Task<string> GetDefinitionAsync(SqlConnection connection, ContractObject target, byte scriptType)
    {
        AccountingScriptTools.EnsureExpectedObjectName(target.Key, scriptType);
        var objectKind = scriptType == AccountingScriptTypes.View
            ? "V"
            : scriptType == AccountingScriptTypes.LogTable
                ? "U"
                : "P";
        var sql = scriptType == AccountingScriptTypes.LogTable
            ? "SELECT CASE WHEN OBJECT_ID(@objectName, N'U') IS NULL THEN NULL ELSE @objectName END"
            : "SELECT OBJECT_DEFINITION(OBJECT_ID(@objectName, @objectKind))";
        using (var command = new SqlCommand(sql, connection))
        {
            command.Parameters.Add("@objectName", SqlDbType.NVarChar, 260).Value = target.Quoted;
            command.Parameters.Add("@objectKind", SqlDbType.NVarChar, 2).Value = objectKind;
            var value = await command.ExecuteScalarAsync().ConfigureAwait(false);
            return value == null || value == DBNull.Value ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A name that does not resolve gives OBJECT_ID NULL, which matches no rows, so the set comes
    /// back empty. Comparison ignores case.
    /// </summary>
    private static async Task<HashSet<string>> GetColumnsAsync(SqlConnection connection, string quotedName)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        const string sql = "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@name)";
        using (var command = new SqlCommand(sql, connection))
        {
            command.Parameters.Add("@name", SqlDbType.NVarChar, 260).Value = quotedName;
            using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
            {
                while (await reader.ReadAsync().ConfigureAwait(false))
                {
                    columns.Add(reader.GetString(0));
                }
            }
        }
        return columns;
    }

    /// <summary>
    /// The object must be a user table, have every column in LogColumns and, for the return log
    /// key, also have InvoiceSourceId.
    /// </summary>
    private static async Task<bool> LogTableIsReadyAsync(SqlConnection connection, ContractObject table)
    {
        if (!await ObjectExistsAsync(connection, table.Quoted, "U").ConfigureAwait(false))
        {
            return false;
        }
        var columns = await GetColumnsAsync(connection, table.Quoted).ConfigureAwait(false);
        return LogColumns.All(columns.Contains) &&
            (!AccountingObjectNames.AreSameObject(table.Key, "TorriTecInvoiceReturnLog") || columns.Contains("InvoiceSourceId"));
    }

    /// <summary>
    /// Bindings are worked out once from the result's column names and then applied to every row.
    /// Property names match without regard to case, and columns with no writable property are
    /// ignored. A NULL leaves the property at its default. Values are used directly when the type
    /// already fits, otherwise converted with Convert.ChangeType; an int column can fill a long
    /// property, for example. A failed conversion is rethrown with the column name and the value.
    /// </summary>
    private static async Task<List<T>> MapAsync<T>(SqlDataReader reader)
        where T : new()
    {
        var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .ToDictionary(x => x.Name, x => x, StringComparer.OrdinalIgnoreCase);
        var bindings = new List<KeyValuePair<int, PropertyInfo>>();
        for (var i = 0; i < reader.FieldCount; i++)
        {
            PropertyInfo property;
            // Only the first column bound to a property is kept. In ReadLogsAsync the LogId alias
            // therefore binds before any later column of the same name.
            if (properties.TryGetValue(reader.GetName(i), out property) && property.CanWrite && bindings.All(x => x.Value != property))
            {
                bindings.Add(new KeyValuePair<int, PropertyInfo>(i, property));
            }
        }
        var rows = new List<T>();
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            var row = new T();
            foreach (var binding in bindings)
            {
                if (reader.IsDBNull(binding.Key)) continue;
                var value = reader.GetValue(binding.Key);
                var type = Nullable.GetUnderlyingType(binding.Value.PropertyType) ?? binding.Value.PropertyType;
                try
                {
                    var converted = type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
                    binding.Value.SetValue(row, converted);
                }
                catch (Exception exception) when (exception is InvalidCastException || exception is FormatException || exception is OverflowException)
                {
                    throw new InvalidOperationException("مقدار ستون " + reader.GetName(binding.Key) + " با نوع " + type.Name + " سازگار نیست (" + value + ").", exception);
                }
            }
            rows.Add(row);
        }
        return rows;
    }

    private static string ParameterList(int count)
    {
        return string.Join(",", Enumerable.Range(0, count).Select(i => "@id" + i));
    }

    private static void AddIdParameters(SqlCommand command, List<long> ids)
    {
        for (var i = 0; i < ids.Count; i++)
        {
            command.Parameters.Add("@id" + i, SqlDbType.BigInt).Value = ids[i];
        }
    }

    /// <summary>
    /// Example: 1200 ids with size 500 yields 500, 500 and 200. An empty list yields nothing, and
    /// each chunk is a new list from GetRange.
    /// </summary>
    private static IEnumerable<List<long>> Chunk(List<long> ids, int size)
    {
        for (var i = 0; i < ids.Count; i += size)
        {
            yield return ids.GetRange(i, Math.Min(size, ids.Count - i));
        }
    }

    /// <summary>
    /// Writes the old definition as UTF-8 text named database_object_timestamp.sql. Characters
    /// invalid in file names are replaced by "_" in the database part only. The timestamp has
    /// one-second resolution.
    /// </summary>
    private static void BackupDefinition(string viewName, string databaseName, string definition)
    {
        if (string.IsNullOrWhiteSpace(definition))
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(AgentSettingsStore.BackupDirectory);
            var safeDatabase = new string((databaseName ?? string.Empty).Select(x => Path.GetInvalidFileNameChars().Contains(x) ? '_' : x).ToArray());
            var fileName = (string.IsNullOrWhiteSpace(safeDatabase) ? string.Empty : safeDatabase + "_") +
                viewName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".sql";
            File.WriteAllText(Path.Combine(AgentSettingsStore.BackupDirectory, fileName), definition, Encoding.UTF8);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            // Backup failure must not alter or reject the operator's explicit request.
        }
    }

    /// <summary>
    /// Builds one detail per SqlError: batch-relative line number, error number, server message,
    /// and the trimmed text of that line when it can be found. Identical details are merged by
    /// Distinct. The title falls back from scriptTitle to viewName to a generic text.
    /// </summary>
    private static InvalidOperationException CreateScriptExecutionException(
        ApplyScriptPayload script,
        string batch,
        int batchNumber,
        SqlException exception)
    {
        var details = exception.Errors.Cast<SqlError>()
            .Select(error =>
            {
                var sqlLine = GetSqlLine(batch, error.LineNumber);
                return "خط " + error.LineNumber + "، خطای " + error.Number + ": " + error.Message +
                    (string.IsNullOrWhiteSpace(sqlLine) ? string.Empty : " | متن خط: " + sqlLine);
            })
            .Distinct()
            .ToList();
        var title = script.scriptTitle ?? script.viewName ?? "اسکریپت پایگاه داده";
        return new InvalidOperationException(
            "اجرای «" + title + "» در بخش " + batchNumber + " ناموفق بود. جزئیات SQL Server: " + string.Join(" | ", details),
            exception);
    }

    /// <summary>
    /// lineNumber is 1-based; 0, negative or past the end gives empty text. Lines longer than 180
    /// characters are cut to 177 plus "...", which is 180 in all.
    /// </summary>
    private static string GetSqlLine(string sql, int lineNumber)
    {
        if (string.IsNullOrWhiteSpace(sql) || lineNumber <= 0)
        {
            return string.Empty;
        }
        var lines = Regex.Split(sql, @"\r?\n");
        if (lineNumber > lines.Length)
        {
            return string.Empty;
        }
        var text = lines[lineNumber - 1].Trim();
        return text.Length <= 180 ? text : text.Substring(0, 177) + "...";
    }

    /// <summary>
    /// Looks at the exception itself and then one level of InnerException for a SqlException. -2 is
    /// SqlClient's timeout number; -1, 2 and 53 are connection-level failures; 4060 is the
    /// cannot-open-database error; 18456 is login failed. Other numbers pass the server message
    /// through, and a null exception gives a generic text.
    /// </summary>
    public static string DescribeSqlError(Exception exception)
    {
        var sql = exception as SqlException ?? exception?.InnerException as SqlException;
        if (sql != null)
        {
            switch (sql.Number)
            {
                case -2:
                    return "اتصال به SQL Server در مهلت تعیین\u200Cشده برقرار نشد.";
                case -1:
                case 2:
                case 53:
                    return "سرور SQL در دسترس نیست؛ نام سرور، شبکه و سرویس SQL Server را بررسی کنید.";
                case 4060:
                    return "پایگاه داده پیدا نشد یا کاربر به آن دسترسی ندارد.";
                case 18456:
                    return "ورود به SQL Server رد شد؛ نام کاربری یا رمز عبور درست نیست.";
                default:
                    return "SQL Server: " + sql.Message;
            }
        }
        return exception?.Message ?? "خطای نامشخص";
    }

    /// <summary>
    /// Caps at 2000 characters, below the 4000 the column allows, and turns null into an empty
    /// string, so callers never get null back.
    /// </summary>
    private static string LimitMessage(string message)
    {
        message = message ?? string.Empty;
        return message.Length <= 2000
            ? message
            : message.Substring(0, 2000);
    }

    /// <summary>
    /// Null and empty are returned unchanged, so callers can map null to DBNull.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        return value.Length <= maxLength ? value : value.Substring(0, maxLength);
    }

    /// <summary>
    /// A time budget shared by several statements. A null or non-positive limit means no budget:
    /// each statement gets the full per-statement timeout, and server timeouts surface as the raw
    /// SqlException.
    /// </summary>
    internal sealed class ReadDeadline
    {
        private readonly int? _limitSeconds;
        private readonly int _statementSeconds;
        private readonly Stopwatch _clock;

        public ReadDeadline(int? limitSeconds, int statementSeconds, Stopwatch clock)
        {
            _limitSeconds = limitSeconds.HasValue && limitSeconds.Value > 0 ? limitSeconds : (int?)null;
            _statementSeconds = statementSeconds;
            _clock = clock ?? Stopwatch.StartNew();
        }

        /// <summary>
        /// Example: limit 60, statement cap 120, 45.3 seconds elapsed leaves 14.7, rounded up to
        /// 15, capped at 120 and floored at 1, giving 15. At 60.2 seconds elapsed it throws the
        /// expired error before running anything.
        /// </summary>
        public int NextTimeout(string what)
        {
            if (!_limitSeconds.HasValue)
            {
                return _statementSeconds;
            }
            var remaining = _limitSeconds.Value - _clock.Elapsed.TotalSeconds;
            if (remaining <= 0)
            {
                throw Expired(what);
            }
            return (int)Math.Max(1, Math.Min(_statementSeconds, Math.Ceiling(remaining)));
        }

        /// <summary>
        /// Only timeout number -2 is translated, and only when a budget exists, into a QueryTimeout
        /// CommandException naming the step. Every other exception passes through unchanged.
        /// </summary>
        public async Task<T> RunAsync<T>(string what, Func<int, Task<T>> statement)
        {
            var timeout = NextTimeout(what);
            try
            {
                return await statement(timeout).ConfigureAwait(false);
            }
            catch (SqlException exception) when (exception.Number == -2 && _limitSeconds.HasValue)
            {
                throw Expired(what);
            }
        }

        /// <summary>
        /// Called only when _limitSeconds has a value: NextTimeout checks it first, and RunAsync's
        /// filter requires it.
        /// </summary>
        private CommandException Expired(string what)
        {
            return new CommandException(
                AgentErrorCodes.QueryTimeout,
                what + " در پایگاه داده حسابداری بیش از " + PersianDigits(_limitSeconds.Value) +
                " ثانیه طول کشید و متوقف شد. بازه زمانی را کوچک\u200Cتر کنید؛ اگر باز هم کند بود، با پشتیبانی تماس بگیرید.");
        }

        /// <summary>
        /// Maps each ASCII digit to the matching character from U+06F0, so 60 becomes "۶۰". Only
        /// positive limits reach it, so no minus sign is ever converted.
        /// </summary>
        private static string PersianDigits(int value)
        {
            var digits = value.ToString(CultureInfo.InvariantCulture).ToCharArray();
            for (var i = 0; i < digits.Length; i++)
            {
                digits[i] = (char)('\u06f0' + (digits[i] - '0'));
            }
            return new string(digits);
        }
    }

    /// <summary>
    /// Presence flags for the optional log columns, read on each call. They let queries, inserts
    /// and updates work against older tables. A table that does not resolve gives all flags false.
    /// </summary>
    private sealed class LogTableColumns
    {
        public bool Message { get; private set; }
        public bool TaxId { get; private set; }
        public bool StatusInquiry { get; private set; }
        public bool Article6Status { get; private set; }
        public bool InvoiceSourceId { get; private set; }

        /// <summary>
        /// The optional transaction must be supplied when the connection has a local transaction
        /// open, as in ClearFailedInvoiceLogsAsync.
        /// </summary>
        public static async Task<LogTableColumns> ReadAsync(SqlConnection connection, ContractObject table, SqlTransaction transaction = null)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            const string sql = "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@name)";
            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.Parameters.Add("@name", SqlDbType.NVarChar, 260).Value = table.Quoted;
                using (var reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        columns.Add(reader.GetString(0));
                    }
                }
            }
            return new LogTableColumns
            {
                Message = columns.Contains("Message"),
                TaxId = columns.Contains("TaxId"),
                StatusInquiry = columns.Contains("StatusInquiry"),
                Article6Status = columns.Contains("Article6Status"),
                InvoiceSourceId = columns.Contains("InvoiceSourceId")
            };
        }
    }
}
