/*
 * Defines the data shapes that carry commands, payloads, progress reports and results between the
 * agent, its server and the accounting databases, along with constant tables for invoice kinds,
 * script types, statuses, severities, protocol settings and error codes. Almost every class is a
 * plain property bag whose only behaviour is its initial values, such as empty lists or defaults
 * like 200 records or a dry run. Three parts hold real logic. DatabaseObjectSettings and
 * DatabaseObjectNaming choose, validate and normalize the schema and view used for each invoice
 * kind, falling back to "dbo" and to no override. AccountingSourceIds packs a fiscal year and a
 * local id into one long and unpacks it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorriTec.AccountingSync.Contracts
{
    public sealed class PingResult
    {
        public string agentVersion { get; set; }

        public string machineName { get; set; }

        public DateTime agentTimeUtc { get; set; }
    }

    public sealed class TestConnectionResult
    {
        public bool ok { get; set; }

        public string message { get; set; }

        public string serverName { get; set; }

        public string serverVersion { get; set; }

        public string databaseName { get; set; }

        public string loginName { get; set; }

        public long durationMs { get; set; }
    }

    public sealed class ExpectedScript
    {
        public byte scriptType { get; set; }

        public string viewName { get; set; }

        public string sha256 { get; set; }

        public int contractVersion { get; set; }

        /// <summary>
        /// Starts as an empty list, so a script with no listed columns can be enumerated without a
        /// null check.
        /// </summary>
        public List<string> expectedColumns { get; set; } = new List<string>();
    }

    public sealed class GetSchemaStatusPayload
    {
        public int? fiscalYear { get; set; }

        public List<ExpectedScript> scripts { get; set; } = new List<ExpectedScript>();
    }

    public sealed class SchemaStatusItem
    {
        public byte scriptType { get; set; }

        public string viewName { get; set; }

        public bool exists { get; set; }

        public string localSha256 { get; set; }

        public bool scriptMatches { get; set; }

        public List<string> missingColumns { get; set; } = new List<string>();

        public string message { get; set; }
    }

    public sealed class GetSchemaStatusResult
    {
        public bool logTablesReady { get; set; }

        public List<SchemaStatusItem> items { get; set; } = new List<SchemaStatusItem>();
    }

    public sealed class EnsureLogTablesResult
    {
        public bool ready { get; set; }

        public string message { get; set; }
    }

    public sealed class ApplyScriptPayload
    {
        public byte scriptType { get; set; }

        public string viewName { get; set; }

        public string scriptTitle { get; set; }

        public string sqlScript { get; set; }

        public string sha256 { get; set; }

        public int? fiscalYear { get; set; }
    }

    public sealed class ApplyScriptResult
    {
        public bool applied { get; set; }

        public bool existedBefore { get; set; }

        public string localSha256 { get; set; }

        public string message { get; set; }
    }

    public sealed class RunProcedurePayload
    {
        public string procedureName { get; set; }

        public int? fiscalYear { get; set; }

        /// <summary>
        /// An instance that never sets the timeout gets 120 seconds.
        /// </summary>
        public int timeoutSeconds { get; set; } = 120;
    }

    public sealed class RunProcedureResult
    {
        public long durationMs { get; set; }

        public int rowsAffected { get; set; }
    }

    public sealed class QueryInvoicesPayload
    {
        /// <summary>
        /// Starts empty, while invoiceIds below has no initializer and stays null unless assigned,
        /// so a missing id filter and an empty one can be told apart.
        /// </summary>
        public List<byte> kinds { get; set; } = new List<byte>();

        public DateTime? dateFrom { get; set; }

        public DateTime? dateToExclusive { get; set; }

        public List<long> invoiceIds { get; set; }

        public long? beforeInvoiceId { get; set; }

        public long? afterInvoiceId { get; set; }

        /// <summary>
        /// Each instance starts at 200 records, ordered newest first (newestFirst is true).
        /// </summary>
        public int recordLimit { get; set; } = 200;

        public bool newestFirst { get; set; } = true;

        public bool excludeRegistered { get; set; }

        public int? minimumAgeMinutes { get; set; }

        public bool reportProgress { get; set; }

        /// <summary>
        /// Nullable with no default, unlike RunProcedurePayload.timeoutSeconds, which starts at
        /// 120.
        /// </summary>
        public int? timeoutSeconds { get; set; }
    }

    public sealed class ReadInvoiceRowsPayload
    {
        public byte kind { get; set; }

        public List<long> invoiceIds { get; set; } = new List<long>();
    }

    /// <summary>
    /// One generic page shape serves every invoice kind; QueryInvoicesResult closes it over the
    /// sale, return and export row types.
    /// </summary>
    public sealed class InvoiceRowsPage<TRow>
    {
        public int invoiceCount { get; set; }

        public bool truncated { get; set; }

        /// <summary>
        /// Both existence flags start true, so a page built without setting them reports the view
        /// and the log table as present.
        /// </summary>
        public bool viewExists { get; set; } = true;

        public bool logTableExists { get; set; } = true;

        public List<TRow> rows { get; set; } = new List<TRow>();

        public List<InvoiceLogRow> logs { get; set; } = new List<InvoiceLogRow>();
    }

    public sealed class QueryInvoicesResult
    {
        /// <summary>
        /// None of the three pages has an initializer, so a kind that was not filled in stays null
        /// rather than becoming an empty page.
        /// </summary>
        public InvoiceRowsPage<SaleInvoiceViewRow> sale { get; set; }

        public InvoiceRowsPage<ReturnInvoiceViewRow> returns { get; set; }

        public InvoiceRowsPage<ExportInvoiceViewRow> exports { get; set; }

        public DateTime queriedAtUtc { get; set; }

        public long durationMs { get; set; }
    }

    public sealed class InvoiceLogWrite
    {
        public long internalInvoiceId { get; set; }

        public long? invoiceSourceId { get; set; }

        public string uuid { get; set; }

        public bool isSuccess { get; set; }

        public long torriTecId { get; set; }

        public string message { get; set; }

        public string taxId { get; set; }

        public string statusInquiry { get; set; }

        public string article6Status { get; set; }

        public DateTime? logDateTime { get; set; }
    }

    public sealed class WriteInvoiceLogsPayload
    {
        public byte kind { get; set; }

        public List<InvoiceLogWrite> entries { get; set; } = new List<InvoiceLogWrite>();
    }

    public sealed class WriteInvoiceLogsResult
    {
        public int written { get; set; }

        /// <summary>
        /// Starts empty, so a result that wrote nothing still carries a list.
        /// </summary>
        public List<long> logIds { get; set; } = new List<long>();
    }

    /// <summary>
    /// logId is nullable. Every field besides logId, internalInvoiceId and torriTecId is nullable,
    /// isSuccess included.
    /// </summary>
    public sealed class InvoiceLogUpdate
    {
        /// <summary>
        /// Nullable with no initializer, so an entry built without setting it carries null.
        /// </summary>
        public long? logId { get; set; }

        public long internalInvoiceId { get; set; }

        public long torriTecId { get; set; }

        public string statusInquiry { get; set; }

        public string article6Status { get; set; }

        public string message { get; set; }

        public string taxId { get; set; }

        public bool? isSuccess { get; set; }
    }

    public sealed class UpdateInvoiceLogsPayload
    {
        public byte kind { get; set; }

        public List<InvoiceLogUpdate> entries { get; set; } = new List<InvoiceLogUpdate>();
    }

    public sealed class UpdateInvoiceLogsResult
    {
        public int updated { get; set; }
    }

    public sealed class ClearFailedInvoiceLogsPayload
    {
        /// <summary>
        /// Starts true, so an instance that never sets dryRun describes a dry run rather than a
        /// deletion.
        /// </summary>
        public bool dryRun { get; set; } = true;
    }

    public sealed class ClearFailedInvoiceLogsResult
    {
        public bool dryRun { get; set; }

        public List<ClearedInvoiceLogTable> tables { get; set; } = new List<ClearedInvoiceLogTable>();
    }

    public sealed class ClearedInvoiceLogTable
    {
        public byte kind { get; set; }

        public string table { get; set; }

        public int? fiscalYear { get; set; }

        public string databaseName { get; set; }

        public bool exists { get; set; }

        public int failedRows { get; set; }

        public int deletedRows { get; set; }
    }

    public sealed class ListInvoiceLogsPayload
    {
        public byte kind { get; set; }

        public List<long> invoiceIds { get; set; }

        public DateTime? fromUtc { get; set; }

        /// <summary>
        /// Each instance starts at 500 rows, and invoiceIds has no initializer, so it stays null
        /// unless a caller supplies ids.
        /// </summary>
        public int take { get; set; } = 500;
    }

    public sealed class ListInvoiceLogsResult
    {
        public bool logTableExists { get; set; } = true;

        public List<InvoiceLogRow> logs { get; set; } = new List<InvoiceLogRow>();
    }

    public sealed class UpdateConnectionPayload
    {
        public string databaseServer { get; set; }

        public string databaseName { get; set; }

        public byte databaseAuthMode { get; set; }

        public string databaseUsername { get; set; }

        public string databasePassword { get; set; }

        public bool keepPassword { get; set; }

        /// <summary>
        /// Tests the submitted values without saving anything.
        /// </summary>
        public bool testOnly { get; set; }
    }

    public sealed class UpdateConnectionResult
    {
        public bool ok { get; set; }

        public bool saved { get; set; }

        public string message { get; set; }

        public TestConnectionResult test { get; set; }
    }

    public sealed class SelfUpdatePayload
    {
        public string version { get; set; }

        public string downloadUrl { get; set; }

        public string sha256 { get; set; }
    }

    public sealed class ReadLogPayload
    {
        /// <summary>
        /// Each instance starts at 400 lines, with no severity or text filter set.
        /// </summary>
        public int maxLines { get; set; } = 400;

        public bool warningsAndErrorsOnly { get; set; }

        public string contains { get; set; }
    }

    public sealed class ReadLogResult
    {
        public string fileName { get; set; }

        public DateTime? modifiedAtUtc { get; set; }

        public long fileSizeBytes { get; set; }

        public int lines { get; set; }

        public bool truncated { get; set; }

        public string text { get; set; }

        public string logDirectory { get; set; }
    }

    public sealed class AgentSettingsPayload
    {
        /// <summary>
        /// All three settings are nullable with no default, so each one stays null unless it is
        /// set.
        /// </summary>
        public bool? autoUpdateEnabled { get; set; }

        public int? pollWaitSeconds { get; set; }

        public int? statusReportSeconds { get; set; }
    }

    public sealed class AgentSettingsResult
    {
        public bool autoUpdateEnabled { get; set; }

        public int pollWaitSeconds { get; set; }

        public int statusReportSeconds { get; set; }

        public string agentVersion { get; set; }

        public string serviceAccount { get; set; }

        public string logDirectory { get; set; }
    }

    public sealed class RestartServicePayload
    {
        /// <summary>
        /// An instance that never sets the delay gets 3 seconds.
        /// </summary>
        public int delaySeconds { get; set; } = 3;
    }

    public sealed class RestartServiceResult
    {
        public bool scheduled { get; set; }

        public int delaySeconds { get; set; }

        public string message { get; set; }
    }

    public sealed class AgentPairRequest
    {
        public string code { get; set; }

        public string installationId { get; set; }

        public string machineName { get; set; }

        public string osVersion { get; set; }

        public string agentVersion { get; set; }

        public string serviceAccount { get; set; }
    }

    public sealed class AgentPairResponse
    {
        public Guid agentKey { get; set; }

        public string token { get; set; }

        public AgentCompanyInfo company { get; set; }
    }

    public sealed class AgentLinkCompanyRequest
    {
        public string code { get; set; }
    }

    public sealed class AgentCompanyInfo
    {
        public long agentCompanyId { get; set; }

        public int companyId { get; set; }

        public string companyName { get; set; }

        public string economicCode { get; set; }

        public bool isActive { get; set; }

        public string displayName { get; set; }
    }

    public sealed class AgentProfileResponse
    {
        public Guid agentKey { get; set; }

        public DateTime serverTimeUtc { get; set; }

        public int pollWaitSeconds { get; set; }

        public int statusReportSeconds { get; set; }

        public string minimumAgentVersion { get; set; }

        public string latestAgentVersion { get; set; }

        public string latestAgentDownloadUrl { get; set; }

        public string latestAgentSha256 { get; set; }

        /// <summary>
        /// Starts true, whereas AgentSettingsResult.autoUpdateEnabled starts false because it is a
        /// plain bool with no initializer.
        /// </summary>
        public bool autoUpdateEnabled { get; set; } = true;

        public List<AgentCompanyInfo> companies { get; set; } = new List<AgentCompanyInfo>();
    }

    public sealed class AgentCommandEnvelope
    {
        public long commandId { get; set; }

        public Guid commandKey { get; set; }

        public int? companyId { get; set; }

        public string commandType { get; set; }

        public string payloadJson { get; set; }

        public DateTime expiresAtUtc { get; set; }

        public string correlationId { get; set; }

        /// <summary>
        /// No initializer, so it is null unless set; the DatabaseObjectSettings accessors supply
        /// the defaults for whatever fields are blank.
        /// </summary>
        public DatabaseObjectSettings databaseObjects { get; set; }
    }

    public sealed class AgentCommandBatch
    {
        public DateTime serverTimeUtc { get; set; }

        public List<AgentCommandEnvelope> commands { get; set; } = new List<AgentCommandEnvelope>();
    }

    /// <summary>
    /// The allowed values for AgentCommandProgressRequest.step.
    /// </summary>
    public static class AgentCommandSteps
    {
        public const string Connect = "connect";
        public const string Select = "select";
        public const string Registered = "registered";
        public const string Rows = "rows";
        public const string Send = "send";
    }

    public sealed class AgentCommandProgressRequest
    {
        public Guid commandKey { get; set; }

        /// <summary>One of the <see cref="AgentCommandSteps"/> constants.</summary>
        public string step { get; set; }

        /// <summary>
        /// kind and the three counters are all nullable with no default, so each stays null unless
        /// a progress report sets it.
        /// </summary>
        public byte? kind { get; set; }

        public int? done { get; set; }

        public int? total { get; set; }

        public long? bytes { get; set; }
    }

    public sealed class AgentCommandResultRequest
    {
        public Guid commandKey { get; set; }

        public bool success { get; set; }

        public string resultJson { get; set; }

        public string errorCode { get; set; }

        public string errorMessage { get; set; }

        public long durationMs { get; set; }
    }

    public sealed class AgentCompanyStatus
    {
        public int companyId { get; set; }

        public string databaseServer { get; set; }

        public string databaseName { get; set; }

        public byte databaseAuthMode { get; set; }

        public string databaseUsername { get; set; }

        public byte connectionStatus { get; set; }

        public string connectionMessage { get; set; }

        public DateTime? connectionCheckedAtUtc { get; set; }

        /// <summary>
        /// No initializer, so this stays null unless set, unlike
        /// FiscalYearDatabaseResult.databases, which starts as an empty list.
        /// </summary>
        public List<FiscalYearDatabaseInfo> fiscalYearDatabases { get; set; }
    }

    public sealed class AgentStatusReport
    {
        public string agentVersion { get; set; }

        public string machineName { get; set; }

        public string osVersion { get; set; }

        public string serviceAccount { get; set; }

        public DateTime startedAtUtc { get; set; }

        public List<AgentCompanyStatus> companies { get; set; } = new List<AgentCompanyStatus>();
    }

    public sealed class AgentEventRequest
    {
        public int? companyId { get; set; }

        public string eventType { get; set; }

        public byte severity { get; set; }

        public string message { get; set; }

        public string dataJson { get; set; }
    }

    public sealed class AgentLoginTicketRequest
    {
        public int companyId { get; set; }
    }

    public sealed class AgentLoginTicketResponse
    {
        public string url { get; set; }

        public DateTime expiresAtUtc { get; set; }
    }

    /// <summary>
    /// Holds raw, possibly blank or untrimmed names; the methods below resolve defaults on read and
    /// never change the stored fields.
    /// </summary>
    public sealed class DatabaseObjectSettings
    {
        public string programSchema { get; set; }

        public DatabaseObjectRef saleView { get; set; }

        public DatabaseObjectRef returnView { get; set; }

        public DatabaseObjectRef exportView { get; set; }

        /// <summary>
        /// Trims the stored schema or falls back to DefaultSchema when it is null or whitespace;
        /// for example "  sales " gives "sales" and "   " gives "dbo".
        /// </summary>
        public string ProgramSchema()
        {
            return string.IsNullOrWhiteSpace(programSchema)
                ? DatabaseObjectNaming.DefaultSchema
                : programSchema.Trim();
        }

        /// <summary>
        /// Picks the override for an invoice kind and returns null when no usable override exists,
        /// so callers can treat null as "use the documented view".
        /// </summary>
        public DatabaseObjectRef ViewFor(byte kind)
        {
            DatabaseObjectRef view;
            // Only Export and Return have their own cases; Sale and any other byte value fall
            // through to saleView.
            switch (kind)
            {
                case AccountingInvoiceKinds.Export:
                    view = exportView;
                    break;
                case AccountingInvoiceKinds.Return:
                    view = returnView;
                    break;
                default:
                    view = saleView;
                    break;
            }

            // A view whose name is null or whitespace counts as unset, the same rule Normalize
            // applies.
            return view != null && !string.IsNullOrWhiteSpace(view.name) ? view : null;
        }

        /// <summary>
        /// True only when the program schema resolves to "dbo" (compared case-insensitively, so
        /// "DBO" also counts) and no kind has a usable view override; a freshly constructed
        /// instance, or the result of Normalize(null), passes.
        /// </summary>
        public bool IsDefault()
        {
            return string.Equals(ProgramSchema(), DatabaseObjectNaming.DefaultSchema, StringComparison.OrdinalIgnoreCase)
                && ViewFor(AccountingInvoiceKinds.Sale) == null
                && ViewFor(AccountingInvoiceKinds.Return) == null
                && ViewFor(AccountingInvoiceKinds.Export) == null;
        }
    }

    /// <summary>
    /// A schema and name pair whose accessors trim the name and fill in a blank schema without
    /// changing the stored values.
    /// </summary>
    public sealed class DatabaseObjectRef
    {
        public string schema { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Returns the trimmed schema, or "dbo" when it is null or whitespace.
        /// </summary>
        public string Schema()
        {
            return string.IsNullOrWhiteSpace(schema)
                ? DatabaseObjectNaming.DefaultSchema
                : schema.Trim();
        }

        /// <summary>
        /// Trims this side only and compares both parts case-insensitively, with a null name
        /// treated as empty; Is("DBO", "v") matches schema null and name " V ", but a padded
        /// otherName such as " v" does not match.
        /// </summary>
        public bool Is(string otherSchema, string otherName)
        {
            return string.Equals(Schema(), otherSchema, StringComparison.OrdinalIgnoreCase)
                && string.Equals((name ?? string.Empty).Trim(), otherName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Produces "schema.name" with defaults applied; schema null and name " V " gives "dbo.V",
        /// and a null name gives "dbo.".
        /// </summary>
        public override string ToString()
        {
            return Schema() + "." + (name ?? string.Empty).Trim();
        }
    }

    public static class DatabaseObjectNaming
    {
        /// <summary>
        /// The fallback schema used by Schema(), ProgramSchema() and the IsDefault comparison.
        /// </summary>
        public const string DefaultSchema = "dbo";

        /// <summary>
        /// Caps identifier length in IsIdentifier; a name of 129 characters is rejected even if
        /// every character is allowed.
        /// </summary>
        public const int MaxIdentifierLength = 128;

        /// <summary>
        /// Joins a candidate view name to a custom suffix, as in IsViewName's prefix check.
        /// </summary>
        public const char SuffixSeparator = '_';

        /// <summary>
        /// Requires a letter of any script or an underscore first, then only letters, decimal
        /// digits or underscores; "Sales_2" matches, while "2Sales", "dbo.V" and "My View" do not.
        /// </summary>
        private static readonly Regex IdentifierPattern =
            new Regex("^[\\p{L}_][\\p{L}\\p{Nd}_]*$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Null or empty input fails before the length and pattern checks run, so the regex never
        /// sees null.
        /// </summary>
        public static bool IsIdentifier(string value)
        {
            return !string.IsNullOrEmpty(value)
                && value.Length <= MaxIdentifierLength
                && IdentifierPattern.IsMatch(value);
        }

        /// <summary>
        /// Maps a kind to the key passed to AccountingObjectNames; as in ViewFor, any byte other
        /// than Export or Return maps to the sale key.
        /// </summary>
        public static string ViewKey(byte kind)
        {
            switch (kind)
            {
                case AccountingInvoiceKinds.Export:
                    return "TorriTecInvoiceViewExport";
                case AccountingInvoiceKinds.Return:
                    return "TorriTecInvoiceViewReturn";
                default:
                    return "TorriTecInvoiceView";
            }
        }

        /// <summary>
        /// The single name shown in validation messages for a kind, derived from the same key that
        /// drives the accepted candidates.
        /// </summary>
        public static string DocumentedViewName(byte kind)
        {
            return AccountingObjectNames.AsaName(ViewKey(kind));
        }

        /// <summary>
        /// Accepts a name that equals one of the kind's candidates, or a candidate followed by "_"
        /// and at least one more character, all compared case-insensitively.
        /// </summary>
        public static bool IsViewName(byte kind, string name)
        {
            // Rejecting non-identifiers first means null, empty, dotted or over-long names fail
            // before any candidate is compared.
            if (!IsIdentifier(name))
            {
                return false;
            }

            foreach (string candidate in AccountingObjectNames.Candidates(ViewKey(kind)))
            {
                if (string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The length test demands at least one character after the separator, so for a
                // candidate C the name "C_Branch2" passes and "C_" alone fails.
                if (name.Length > candidate.Length + 1
                    && name.StartsWith(candidate + SuffixSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Exact match only: unlike IsViewName it accepts no suffixed name and runs no identifier
        /// check, so a null name simply matches nothing.
        /// </summary>
        public static bool IsDocumentedViewName(byte kind, string name)
        {
            return AccountingObjectNames.Candidates(ViewKey(kind))
                .Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns null when the settings are acceptable (including null settings) or the first
        /// user-facing error message otherwise; the program schema is checked first, then the views
        /// in Sale, Return, Export order.
        /// </summary>
        public static string Validate(DatabaseObjectSettings settings)
        {
            if (settings == null)
            {
                return null;
            }

            // A blank program schema is allowed because ProgramSchema() will fall back to "dbo";
            // only a non-blank value is trimmed and checked.
            if (!string.IsNullOrWhiteSpace(settings.programSchema) && !IsIdentifier(settings.programSchema.Trim()))
            {
                return "Schema برنامه فقط می\u200Cتواند حرف، رقم و «_» داشته باشد و با رقم شروع نشود.";
            }

            foreach (byte kind in new[] { AccountingInvoiceKinds.Sale, AccountingInvoiceKinds.Return, AccountingInvoiceKinds.Export })
            {
                // ViewFor skips unset views and guarantees a non-blank name, which makes the later
                // name.Trim() safe.
                DatabaseObjectRef view = settings.ViewFor(kind);
                if (view == null)
                {
                    continue;
                }

                // Schema() turns a blank schema into "dbo", which always passes, so only an
                // explicit bad schema fails here.
                if (!IsIdentifier(view.Schema()))
                {
                    return "Schema View «" + DocumentedViewName(kind) + "» معتبر نیست.";
                }

                // The name is trimmed before checking, so " C_Branch2 " is accepted the same as
                // "C_Branch2".
                if (!IsViewName(kind, view.name.Trim()))
                {
                    return "نام View باید «" + DocumentedViewName(kind) + "» باشد یا با «" + DocumentedViewName(kind)
                        + "_» شروع شود (مثل " + DocumentedViewName(kind) + "_Branch2).";
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a new settings object and leaves the input untouched; null input yields empty
        /// settings for which IsDefault() is true.
        /// </summary>
        public static DatabaseObjectSettings Normalize(DatabaseObjectSettings settings)
        {
            if (settings == null)
            {
                return new DatabaseObjectSettings();
            }

            // Keeps a view only when its name is non-blank, trims the name and writes the resolved
            // schema explicitly, so { schema = null, name = " V " } becomes { schema = "dbo", name
            // = "V" }.
            Func<DatabaseObjectRef, DatabaseObjectRef> normalizeView = x =>
                x != null && !string.IsNullOrWhiteSpace(x.name)
                    ? new DatabaseObjectRef { schema = x.Schema(), name = x.name.Trim() }
                    : null;

            return new DatabaseObjectSettings
            {
                programSchema = string.IsNullOrWhiteSpace(settings.programSchema) ? null : settings.programSchema.Trim(),
                saleView = normalizeView(settings.saleView),
                returnView = normalizeView(settings.returnView),
                exportView = normalizeView(settings.exportView)
            };
        }
    }

    /// <summary>
    /// Every list starts empty, so a result that found nothing still serializes lists rather than
    /// nulls.
    /// </summary>
    public sealed class ListDatabaseObjectsResult
    {
        public List<string> schemas { get; set; } = new List<string>();

        public List<DatabaseViewChoice> views { get; set; } = new List<DatabaseViewChoice>();

        public List<DatabaseObjectFound> programObjects { get; set; } = new List<DatabaseObjectFound>();

        public List<DatabaseObjectFound> programObjectsInOtherSchemas { get; set; } = new List<DatabaseObjectFound>();
    }

    public sealed class DatabaseViewChoice
    {
        public byte kind { get; set; }

        public string documentedName { get; set; }

        public DatabaseObjectRef inUse { get; set; }

        public bool chosen { get; set; }

        public string message { get; set; }

        public List<DatabaseObjectRef> found { get; set; } = new List<DatabaseObjectRef>();
    }

    public sealed class DatabaseObjectFound
    {
        public string key { get; set; }

        public string schema { get; set; }

        public string name { get; set; }

        public bool exists { get; set; }
    }

    public static class AccountingSourceIds
    {
        /// <summary>
        /// Multiplier that places the fiscal year above a 12-digit local id; local ids must stay
        /// below it.
        /// </summary>
        public const long YearFactor = 1000000000000L;

        /// <summary>
        /// The inclusive fiscal-year range accepted by IsValidFiscalYear, Encode and TryDecode.
        /// </summary>
        public const int MinFiscalYear = 1300;
        public const int MaxFiscalYear = 1599;

        public static bool IsValidFiscalYear(int fiscalYear)
        {
            return fiscalYear >= MinFiscalYear && fiscalYear <= MaxFiscalYear;
        }

        /// <summary>
        /// Packs a fiscal year and a positive local id into one long, as fiscalYear * YearFactor +
        /// localId.
        /// </summary>
        public static long Encode(int fiscalYear, long localId)
        {
            // Fails on an out-of-range year even when localId would otherwise be returned
            // unchanged.
            if (!IsValidFiscalYear(fiscalYear))
            {
                throw new ArgumentOutOfRangeException(nameof(fiscalYear));
            }

            // Handles the two out-of-range cases for localId: a value at or above YearFactor
            // throws, while zero or a negative value falls through to be returned as is.
            if (localId <= 0 || localId >= YearFactor)
            {
                if (localId >= YearFactor)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(localId),
                        "شناسه " + localId + " در پایگاه داده سال " + fiscalYear + " بزرگ\u200cتر از حد مجاز است.");
                }
                // Zero and negative ids come back unencoded, so they never fall inside TryDecode's
                // range and decode as plain ids.
                return localId;
            }

            // For example, year 1402 and local id 57 give 1402000000000057; the largest result,
            // just under 1600 * 10^12, fits easily in a long.
            return fiscalYear * YearFactor + localId;
        }

        /// <summary>
        /// Reverses Encode; on failure it reports year 0 and hands back the input as the local id,
        /// so callers can always use localId.
        /// </summary>
        public static bool TryDecode(long id, out int fiscalYear, out long localId)
        {
            // Matches only values strictly between 1300 * 10^12 and 1600 * 10^12 that are not
            // exact multiples of YearFactor, which is exactly what Encode produces for positive
            // ids. Plain ids are always below 10^12, so one is never mistaken for an encoded id.
            if (id > MinFiscalYear * YearFactor
                && id < (MaxFiscalYear + 1L) * YearFactor
                && id % YearFactor != 0)
            {
                // 1402000000000057 splits into year 1402 (the quotient) and local id 57 (the
                // remainder).
                fiscalYear = (int)(id / YearFactor);
                localId = id % YearFactor;
                return true;
            }

            // Values such as 57, 0, negatives or 1402000000000000 end up here unchanged.
            fiscalYear = 0;
            localId = id;
            return false;
        }
    }

    public sealed class FiscalYearDatabasePayload
    {
        public int fiscalYear { get; set; }

        public string databaseName { get; set; }

        public DateTime dateFrom { get; set; }

        public DateTime dateToExclusive { get; set; }

        public bool remove { get; set; }

        /// <summary>
        /// Tests the submitted database without saving anything.
        /// </summary>
        public bool testOnly { get; set; }
    }

    public sealed class FiscalYearDatabaseResult
    {
        public bool ok { get; set; }

        public bool saved { get; set; }

        public bool removed { get; set; }

        public string message { get; set; }

        public TestConnectionResult test { get; set; }

        /// <summary>
        /// Starts as an empty list, so a result can be returned without any database entries.
        /// </summary>
        public List<FiscalYearDatabaseInfo> databases { get; set; } = new List<FiscalYearDatabaseInfo>();
    }

    public sealed class FiscalYearDatabaseInfo
    {
        public int fiscalYear { get; set; }

        public string databaseName { get; set; }

        public DateTime dateFrom { get; set; }

        public DateTime dateToExclusive { get; set; }

        public byte connectionStatus { get; set; }

        public string connectionMessage { get; set; }

        public DateTime? connectionCheckedAtUtc { get; set; }
    }

    public sealed class DatabaseTargetPayload
    {
        public int? fiscalYear { get; set; }
    }

    /// <summary>
    /// ViewFor and ViewKey test only Export and Return, so Sale and any unrecognized byte are
    /// handled as sale.
    /// </summary>
    public static class AccountingInvoiceKinds
    {
        public const byte Sale = 1;
        public const byte Return = 2;
        public const byte Export = 3;
    }

    public static class AccountingScriptTypes
    {
        public const byte View = 1;
        public const byte LogTable = 2;
        public const byte UpdateProcedure = 3;
    }

    public static class ViewColumnKinds
    {
        public const string Text = "text";

        public const string Integer = "integer";

        public const string Decimal = "decimal";

        public const string Date = "date";
    }

    public static class ViewCheckSeverities
    {
        public const byte MustFix = 1;

        public const byte ShouldCheck = 2;
    }

    public static class AgentConnectionStatuses
    {
        /// <summary>
        /// Unknown is 0, the default of a byte field, so connectionStatus fields read as Unknown
        /// until they are assigned.
        /// </summary>
        public const byte Unknown = 0;
        public const byte Ok = 1;
        public const byte Failed = 2;
    }

    public static class AgentDatabaseAuthModes
    {
        /// <summary>
        /// No constant is 0, so the default databaseAuthMode of an unset payload matches neither
        /// SqlServer nor Windows.
        /// </summary>
        public const byte SqlServer = 1;
        public const byte Windows = 2;
    }

    public static class AgentEventSeverities
    {
        /// <summary>
        /// Severities start at 1, so a default severity of 0 on AgentEventRequest matches none of
        /// these constants.
        /// </summary>
        public const byte Information = 1;
        public const byte Warning = 2;
        public const byte Error = 3;
    }

    public static class AgentProtocol
    {
        /// <summary>
        /// Protocol number and header names kept here as constants.
        /// </summary>
        public const int Version = 1;

        public const string AuthenticationScheme = "Bearer";

        public const string ProtocolVersionHeader = "X-TorriTec-Agent-Protocol";

        public const string AgentVersionHeader = "X-TorriTec-Agent-Version";

        /// <summary>
        /// The default poll wait of 25 seconds sits below the 30-second maximum.
        /// </summary>
        public const int MaxPollWaitSeconds = 30;

        public const int DefaultPollWaitSeconds = 25;

        public const int DefaultStatusReportSeconds = 300;

        public const int OnlineThresholdSeconds = 90;
    }

    /// <summary>
    /// Error codes are string constants written in upper snake case.
    /// </summary>
    public static class AgentErrorCodes
    {
        public const string CompanyNotConfigured = "COMPANY_NOT_CONFIGURED";

        public const string DatabaseUnavailable = "DATABASE_UNAVAILABLE";

        public const string QueryTimeout = "QUERY_TIMEOUT";

        public const string DatabaseObjectMissing = "DATABASE_OBJECT_MISSING";

        public const string ScriptRejected = "SCRIPT_REJECTED";

        public const string InvalidPayload = "INVALID_PAYLOAD";

        public const string UnsupportedCommand = "UNSUPPORTED_COMMAND";

        public const string Cancelled = "CANCELLED";

        public const string Unexpected = "UNEXPECTED";
    }
}
