/*
 * Checks, for each invoice kind, that the accounting database's view matches the column contract
 * the sync agent reads, and reports errors and warnings per kind. RunAsync opens one connection,
 * resolves the contract objects once, and calls CheckAsync for each kind in turn, collecting one
 * report per kind. CheckAsync compares catalogue columns with AccountingViewExpectations.Columns
 * for presence, declared type and nullability. For sale views it then reads which patterns, issues
 * and invoice types occur in a sample, which decides how serious each missing optional column is.
 * CheckDataAsync aggregates null, empty and non-positive counts over the bounded sample, attaches
 * example invoice ids and checks one InvoiceDate value's format; each query closes its reader
 * before the next, since all share one connection.
 */
namespace TorleLix.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using TorriTec.AccountingSync.Contracts;

    /// <summary>
    /// بررسی View های برنامه حسابداری در برابر قرارداد ستون هایی که برنامه اتصال می خواند.
    /// ساختار ستون ها و نمونه ای از ردیف ها فقط با SELECT خوانده می شوند و خطاها و هشدارها برای هر نوع صورتحساب گزارش می شوند.
    /// </summary>
    internal sealed class ViewStructureCheck
    {
        // تنها پوشش ردیف های نمونه محدود می شود — خطای صفر/تهی باید در نمونه ظاهر شود ولی View نباید سنگین شود
        private const int MaxSampleRows = 5000;

        // الگوی پیش فرض صورتحساب
        private const byte SalePattern = 1;

        /// <summary>
        /// Severity written by Error and passed to ReportEmpty; CheckDataAsync also chooses between
        /// this and SeverityWarning for the empty-date finding.
        /// </summary>
        private const byte SeverityError = 1;

        /// <summary>
        /// Severity written by Warning, used for conditions the report treats as incomplete or
        /// advisory rather than unreadable.
        /// </summary>
        private const byte SeverityWarning = 2;

        // الگوهایی که صورتحساب نوع ۲ می تواند داشته باشد
        private static readonly byte[] TypeTwoPatterns = { 1, 3, 9, 13 };

        /// <summary>
        /// Kinds checked when the payload names none; in that case requested is false, so a missing
        /// view only draws a warning.
        /// </summary>
        private static readonly byte[] AllKinds = { AccountingInvoiceKinds.Sale, AccountingInvoiceKinds.Return, AccountingInvoiceKinds.Export };

        // ستون هایی که بدون آن هیچ صورتحساب فروشی ارسال نمی شود
        private static readonly HashSet<string> SaleEssentialColumns = New(
            "InvoiceNo",
            "InvoiceDateGregorian",
            "InvoiceNetPrice",
            "ItemStuffid",
            "ItemUnit",
            "ItemQty",
            "ItemFee",
            "BuyerType");

        // ستون های رایجی که نبودشان یعنی ارسال ناقص، نه خطا
        private static readonly HashSet<string> SaleCommonColumns = New(
            "InvoiceSettlement",
            "InvoiceCash",
            "ItemIndex",
            "ItemInternalCode",
            "ItemDiscount",
            "ItemVatRate",
            "BuyerName",
            "BuyerEconomicCode",
            "BuyerNationalCode",
            "BuyerZipCode");

        // ستون های خاص الگوهای صورتحساب و الگوهایی که آنها را به کار می برند
        private static readonly Dictionary<string, byte[]> SalePatternColumns = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "ItemCurrency", new byte[] { 2, 7 } },
            { "ItemCurrencyRate", new byte[] { 2, 7 } },
            { "ItemCurrencyAmount", new byte[] { 2, 7 } },
            { "ItemCurrencyPurchaseRate", new byte[] { 2 } },
            { "ItemVatBaseAmount", new byte[] { 2, 9 } },
            { "ItemWage", new byte[] { 3 } },
            { "ItemProfit", new byte[] { 3 } },
            { "ItemCommission", new byte[] { 3 } },
            { "ItemCarat", new byte[] { 3, 11 } },
            { "InvoiceContractId", new byte[] { 4 } },
            { "InvoiceBillNo", new byte[] { 5 } },
            { "InvoiceDeclarationNo", new byte[] { 7 } },
            { "InvoiceOfficeCode", new byte[] { 7 } },
            { "InvoiceCottage", new byte[] { 7 } },
            { "InvoiceCottageDateGregorian", new byte[] { 7 } },
            { "InvoiceCottageDate", new byte[] { 7 } },
            { "ItemCurrencyValue", new byte[] { 7 } },
            { "InvoiceTotalWeight", new byte[] { 7, 8 } },
            { "ItemWeight", new byte[] { 7, 8 } },
            { "InvoiceWaybillNo", new byte[] { 8 } },
            { "InvoiceSaleAnnouncementNo", new byte[] { 11 } },
            { "InvoiceSaleAnnouncementDateGregorian", new byte[] { 11 } },
            { "InvoiceSaleAnnouncementDate", new byte[] { 11 } },
            { "ItemNetPrice", new byte[] { 11 } },
            { "InvoiceInsurancePolicyNo", new byte[] { 13 } },
            { "InvoiceInsurancePolicyExtensionNo", new byte[] { 13 } }
        };

        /// <summary>
        /// Matched against sys.types names, which ReadColumnsAsync lowercases; the comparer ignores
        /// case as well. Alias types such as sysname appear under their own name because the
        /// catalogue join uses user_type_id, which is why sysname is listed here.
        /// </summary>
        private static readonly HashSet<string> TextTypes = New(
            "char",
            "nchar",
            "varchar",
            "nvarchar",
            "text",
            "ntext",
            "sysname",
            "xml",
            "uniqueidentifier");

        /// <summary>
        /// bit counts as an integer, so a bit column satisfies an Integer contract and only draws
        /// the numeric-instead-of-text warning under a Text contract.
        /// </summary>
        private static readonly HashSet<string> IntegerTypes = New(
            "tinyint",
            "smallint",
            "int",
            "bigint",
            "bit");

        /// <summary>
        /// float and real sit with the exact decimals: under an Integer contract any of these draws
        /// the rounding warning, under a Decimal contract none of them draws a finding.
        /// </summary>
        private static readonly HashSet<string> DecimalTypes = New(
            "decimal",
            "numeric",
            "money",
            "smallmoney",
            "float",
            "real");

        /// <summary>
        /// Under a Text contract these draw a conversion warning rather than an error; under
        /// numeric contracts they are errors, and they are the only types a Date contract accepts.
        /// </summary>
        private static readonly HashSet<string> DateTypes = New(
            "date",
            "datetime",
            "datetime2",
            "smalldatetime",
            "datetimeoffset");

        /// <summary>
        /// Used once per RunAsync to open a fresh connection that is disposed when the run ends.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Handed unchanged to ContractObjects.ReadAsync; null when the caller supplies no
        /// settings.
        /// </summary>
        private readonly DatabaseObjectSettings _objects;

        public ViewStructureCheck(string connectionString, DatabaseObjectSettings objects = null)
        {
            _connectionString = connectionString;
            _objects = objects;
        }

        /// <summary>
        /// Exceptions from opening the connection, from ContractObjects.ReadAsync or from the
        /// column catalogue read in CheckAsync are not caught and reach the caller; failures of the
        /// sample queries become findings or are ignored.
        /// </summary>
        public async Task<CheckViewsResult> RunAsync(CheckViewsPayload payload)
        {
            // A null payload behaves as an empty one: default sample size and every kind in
            // AllKinds.
            payload = payload ?? new CheckViewsPayload();
            // Zero or negative selects the default of 500, larger requests are capped: 8000
            // becomes 5000, 200 stays 200.
            int sampleRows = payload.sampleRows <= 0 ? 500 : Math.Min(payload.sampleRows, MaxSampleRows);
            // Distinct drops repeats, so a kind listed twice yields one report. The same non-empty
            // test is passed below as the requested flag.
            byte[] kinds = payload.kinds != null && payload.kinds.Count > 0
                ? payload.kinds.Distinct().ToArray()
                : AllKinds;

            // Taken before the connection opens, so the timestamp marks the start of the run.
            var result = new CheckViewsResult { checkedAtUtc = DateTime.UtcNow };
            using (var connection = new SqlConnection(_connectionString))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                // Object resolution happens once and is shared by every kind checked below.
                ContractObjects objects = await ContractObjects.ReadAsync(connection, _objects).ConfigureAwait(false);
                // Each kind is awaited before the next starts, because all their commands run on
                // this single connection.
                foreach (byte kind in kinds)
                {
                    result.views.Add(await CheckAsync(
                        connection,
                        objects,
                        kind,
                        sampleRows,
                        payload.kinds != null && payload.kinds.Count > 0)
                        .ConfigureAwait(false));
                }
            }

            return result;
        }

        private async Task<ViewCheckReport> CheckAsync(
            SqlConnection connection,
            ContractObjects objects,
            byte kind,
            int sampleRows,
            bool requested)
        {
            // The resolved object supplies the name shown in the report, the catalogue type code,
            // the quoted name for the column lookup and the Ambiguous marker.
            ContractObject view = objects.View(kind);
            var report = new ViewCheckReport
            {
                kind = kind,
                kindTitle = AccountingViewExpectations.KindTitle(kind),
                viewName = view.Display
            };

            // When several objects match a kind the report carries only this error; no columns or
            // data are read, so exists and columnCount keep their defaults.
            if (view.Ambiguous != null)
            {
                report.findings.Add(Error(null, "چند View برای این نوع صورتحساب هست", objects.ViewMessage(kind)));
                return report;
            }

            // A null type means no object was resolved, so the catalogue is not queried and the
            // empty dictionary makes the view count as missing.
            Dictionary<string, ColumnInfo> actual = view.Type != null
                ? await ReadColumnsAsync(connection, view.Quoted).ConfigureAwait(false)
                : new Dictionary<string, ColumnInfo>(StringComparer.OrdinalIgnoreCase);
            // Existence is judged by having columns: an object whose catalogue lookup returns none
            // is reported the same way as an absent one.
            report.exists = actual.Count > 0;
            report.columnCount = actual.Count;

            // Both branches prefer the message from ContractObjects.ViewMessage and fall back to a
            // generic sentence naming the object when it returns null.
            if (!report.exists)
            {
                // وقتی بررسی همین نوع صریحاً خواسته شده، نبودن View خطاست
                // در گزارش کلی فقط هشدار می دهیم چون شاید آن نوع صورتحساب اصلاً وجود نداشته باشد
                if (requested)
                {
                    report.findings.Add(Error(
                        null,
                        "View ساخته نشده است",
                        (objects.ViewMessage(kind) ?? "شیء " + view.Display + " در این پایگاه داده وجود ندارد.") +
                        " تا ساخته نشود، صورتحساب‌های «" + report.kindTitle + "» خوانده نمی‌شوند."));
                }
                else
                {
                    report.findings.Add(Warning(
                        null,
                        "View ساخته نشده است",
                        (objects.ViewMessage(kind) ?? "شیء " + view.Display + " وجود ندارد.") +
                        " اگر این نوع صورتحساب را ندارید، اشکالی نیست."));
                }

                return report;
            }

            // Type codes are compared ignoring case: U draws a warning, V passes, anything else is
            // an error; in every case the column and data checks below still run.
            string type = view.Type;
            if (string.Equals(type, "U", StringComparison.OrdinalIgnoreCase))
            {
                report.findings.Add(Warning(
                    null,
                    "جدول به‌جای View",
                    view.Display + " یک جدول است، نه View. برنامه اتصال آن را مثل View می‌خواند، اما فقط صورتحساب‌هایی را می‌بیند که در همین جدول هست. اگر جدول یک بار (مثلاً با SELECT … INTO) پر شده، صورتحساب‌های جدید تا به‌روز شدن جدول دیده نمی‌شوند؛ بهتر است آن را به View تبدیل کنید."));
            }
            else if (!string.Equals(type, "V", StringComparison.OrdinalIgnoreCase))
            {
                report.findings.Add(Error(
                    null,
                    "نوع شیء پشتیبانی نمی‌شود",
                    view.Display + " از نوع «" + (type ?? "نامعلوم") + "» است و برنامه اتصال فقط View یا جدول را می‌خواند؛ تا آن را به‌صورت View نسازید، صورتحساب‌های «" + report.kindTitle + "» خوانده نمی‌شوند."));
            }

            // Each expected column ends up in one place: an error if required and absent,
            // missingOptional if optional and absent, otherwise a type check and, for required
            // ones, presentRequired and possibly declaredNullable.
            IReadOnlyList<ExpectedViewColumn> expected = AccountingViewExpectations.Columns(kind);
            var presentRequired = new List<ExpectedViewColumn>();
            var declaredNullable = new List<ExpectedViewColumn>();
            var missingOptional = new List<string>();

            foreach (ExpectedViewColumn column in expected)
            {
                ColumnInfo found;
                // The lookup ignores case because ReadColumnsAsync builds the dictionary with
                // OrdinalIgnoreCase.
                if (!actual.TryGetValue(column.name, out found))
                {
                    if (column.required)
                    {
                        report.findings.Add(Error(
                            column.name,
                            "ستون الزامی وجود ندارد",
                            "ستون «" + column.name + "» در View نیست و بدون آن خواندن صورتحساب‌ها ممکن نیست."));
                    }
                    else
                    {
                        // Optional columns are collected rather than reported here, since for sale
                        // views their severity depends on the sample read later.
                        missingOptional.Add(column.name);
                    }

                    continue;
                }

                // Declared types are checked for every present column, required or optional.
                CheckType(report, column, found);

                if (column.required)
                {
                    // Only required columns that exist get a NULL counter in the sample query;
                    // referring to an absent one there would make the whole aggregate fail.
                    presentRequired.Add(column);

                    // ستون الزامی که در تعریف View NULL-پذیر است جدا از دادهٔ نمونه گزارش می شود
                    if (found.IsNullable)
                    {
                        // Recorded whether or not the sample holds NULLs; CheckDataAsync later
                        // reports each of these as an error.
                        declaredNullable.Add(column);
                    }
                }
            }

            // ستون های اختیاری که نیستند
            // برای View فروش، نبودن هر ستون با توجه به صورتحساب های نمونه سنجیده می شود
            if (kind == AccountingInvoiceKinds.Sale)
            {
                // For sale views the finding for each missing optional column depends on what the
                // sample contains; other kinds get one flat warning per missing column.
                await ReportMissingSaleColumnsAsync(connection, report, actual, missingOptional, sampleRows)
                    .ConfigureAwait(false);
            }
            else
            {
                foreach (string name in missingOptional)
                {
                    report.findings.Add(MissingColumnWarning(
                        name,
                        "اگر این اطلاعات را دارید، آن را اضافه کنید، وگرنه مقدار آن خالی فرستاده می‌شود."));
                }
            }

            // ستون های اضافی
            foreach (string name in actual.Keys.Where(name =>
                expected.All(x => !string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase))))
            {
                // Columns outside the contract are warned about by name only and take no part in
                // the type or data checks.
                report.findings.Add(Warning(
                    name,
                    "ستون اضافی",
                    "ستون «" + name + "» جزو قرارداد نیست؛ نادیده گرفته می‌شود و مشکلی ایجاد نمی‌کند."));
            }

            // Data checks run even after a structural error such as an unsupported object type, so
            // the report still shows sample problems.
            await CheckDataAsync(connection, report, kind, actual, presentRequired, declaredNullable, sampleRows)
                .ConfigureAwait(false);

            return report;
        }

        /// <summary>
        /// ستون های اختیاری نبودهٔ View فروش را گزارش می کند.
        /// ستون های ضروری خطا می دهند و ستون های خاص یک الگو یا نوع صورتحساب فقط وقتی هشدار می دهند که آن الگو یا نوع در نمونهٔ View دیده شود.
        /// </summary>
        private static async Task ReportMissingSaleColumnsAsync(
            SqlConnection connection,
            ViewCheckReport report,
            Dictionary<string, ColumnInfo> actual,
            List<string> missing,
            int sampleRows)
        {
            // With nothing missing the usage query is skipped entirely.
            if (missing.Count == 0)
            {
                return;
            }

            // One DISTINCT query over the sample yields the sets of patterns, issues and invoice
            // types that drive the branches below.
            SaleViewUsage usage = await ReadSaleUsageAsync(connection, report.viewName, actual, sampleRows).ConfigureAwait(false);
            // عنوان کالا از ItemName یا ItemDescription خوانده می شود
            bool hasItemTitle = actual.ContainsKey("ItemName") || actual.ContainsKey("ItemDescription");

            // Order matters: BuyerType is also in SaleEssentialColumns, so its usage test must
            // come first or it would always be an error. Example: a view without pattern, issue or
            // type columns gives usage holding only pattern 1, which is in TypeTwoPatterns, so
            // HasTypeOne is false and a missing BuyerType is only a warning.
            foreach (string name in missing)
            {
                if (string.Equals(name, "BuyerType", StringComparison.OrdinalIgnoreCase)
                    && !usage.HasTypeOne)
                {
                    // نوع خریدار فقط برای صورتحساب نوع ۱ لازم است
                    report.findings.Add(MissingColumnWarning(
                        name,
                        "نمونه این View فقط صورتحساب نوع ۲ دارد که نوع خریدار لازم ندارد؛ برای صورتحساب نوع ۱ این ستون الزامی است."));
                }
                else if (SaleEssentialColumns.Contains(name))
                {
                    report.findings.Add(Error(
                        name,
                        "ستون لازم برای ارسال وجود ندارد",
                        EssentialColumnDetail(name)));
                }
                else if (string.Equals(name, "ItemName", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing ItemName is not reported when ItemDescription exists; when both
                    // are absent one error is raised, under ItemName.
                    if (!hasItemTitle)
                    {
                        report.findings.Add(Error(
                            name,
                            "ستون لازم برای ارسال وجود ندارد",
                            "View نه ستون «ItemName» دارد و نه «ItemDescription»؛ عنوان هر قلم از یکی از این دو خوانده می‌شود و بدون آن هیچ صورتحسابی ارسال نمی‌شود."));
                    }
                }
                else if (SaleCommonColumns.Contains(name))
                {
                    report.findings.Add(MissingColumnWarning(
                        name,
                        "اگر این اطلاعات را دارید، آن را اضافه کنید، وگرنه مقدار آن خالی فرستاده می‌شود."));
                }
                else if (string.Equals(name, "InvoiceSourceTaxId", StringComparison.OrdinalIgnoreCase))
                {
                    // اصلاحی/ابطالی/برگشت از فروش شناسهٔ مالیاتی مرجع خود را از همین ستون می گیرند
                    bool hasReferenceType = usage.Issues.Any(issue => issue >= 2 && issue <= 4);
                    // Only issue values 2 through 4 in the sample make this a warning; otherwise
                    // the missing column is not reported at all.
                    if (hasReferenceType)
                    {
                        report.findings.Add(MissingColumnWarning(
                            name,
                            "در نمونه صورتحساب اصلاحی، ابطالی یا برگشت از فروش هست و شناسه مالیاتی مرجع آن‌ها از همین ستون خوانده می‌شود؛ بدون آن این صورتحساب‌ها ارسال نمی‌شوند."));
                    }
                }
                else
                {
                    // ستون های خاص الگوهای صورتحساب که در نمونه به کار رفته اند
                    IEnumerable<byte> patterns = PatternsOf(name);
                    // Intersects the patterns that use this column with those seen in the sample:
                    // ItemCarat maps to {3, 11}, so a sample with patterns {1, 3} yields a warning
                    // citing 3. Names with no mapping give an empty set and no finding.
                    byte[] present = patterns.Where(usage.Patterns.Contains).ToArray();
                    if (present.Length > 0)
                    {
                        report.findings.Add(MissingColumnWarning(
                            name,
                            "صورتحساب‌های الگوی " + string.Join("، ", present) + " در نمونه این View هستند و این ستون را به کار می‌برند؛ بدون آن مقدارش خالی فرستاده می‌شود."));
                    }
                }
            }
        }

        /// <summary>
        /// InvoiceDateGregorian gets its own explanation with a workaround for views that only
        /// carry the text date in InvoiceDate; every other essential column shares the generic
        /// sentence.
        /// </summary>
        private static string EssentialColumnDetail(string name)
        {
            if (string.Equals(name, "InvoiceDateGregorian", StringComparison.OrdinalIgnoreCase))
            {
                return "ستون «InvoiceDateGregorian» در View نیست؛ فهرست صورتحساب‌ها با بازه تاریخ روی همین ستون خوانده می‌شود و بدون آن خواندن خطا می‌دهد. اگر تاریخ میلادی ندارید، ستون را با CAST(NULL AS datetime2(7)) بیاورید و تاریخ شمسی را در InvoiceDate بگذارید.";
            }

            return "ستون «" + name + "» در View نیست؛ بدون آن صورتحساب‌های فروش ارسال نمی‌شوند.";
        }

        /// <summary>
        /// Supplies the shared title and the sentence naming the column, so callers pass only the
        /// reason.
        /// </summary>
        private static ViewCheckFinding MissingColumnWarning(string name, string reason)
        {
            return Warning(name, "ستون قرارداد وجود ندارد", "ستون «" + name + "» در View نیست؛ " + reason);
        }

        /// <summary>
        /// Resolution order is the explicit table first, then the Shipment and Flight name prefixes
        /// mapped to patterns 8 and 6; a column named ShipmentOrigin would map to 8.
        /// </summary>
        private static IEnumerable<byte> PatternsOf(string name)
        {
            byte[] patterns;
            if (SalePatternColumns.TryGetValue(name, out patterns))
            {
                return patterns;
            }

            // اطلاعات بارگیری
            if (name.StartsWith("Shipment", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[] { 8 };
            }

            if (name.StartsWith("Flight", StringComparison.OrdinalIgnoreCase))
            {
                return new byte[] { 6 };
            }

            return Enumerable.Empty<byte>();
        }

        /// <summary>
        /// Returns the distinct pattern, issue and invoice-type values in the sample; the pattern
        /// set it returns is never empty, falling back to pattern 1 when nothing is known.
        /// </summary>
        private static async Task<SaleViewUsage> ReadSaleUsageAsync(
            SqlConnection connection,
            string viewName,
            Dictionary<string, ColumnInfo> actual,
            int sampleRows)
        {
            var usage = new SaleViewUsage();
            // بدون ستون های الگو، موضوع و نوع صورتحساب، الگوی ۱ فرض می شود
            bool hasPattern = actual.ContainsKey("InvoicePattern");
            bool hasIssue = actual.ContainsKey("InvoiceIssue");
            bool hasInvoiceType = actual.ContainsKey("InvoiceType");
            // With none of the three columns there is nothing to query, so the sample is not read.
            if (!hasPattern && !hasIssue && !hasInvoiceType)
            {
                usage.Patterns.Add(SalePattern);
                return usage;
            }

            // When the view has the row key, the sample is ordered by it descending, so it holds
            // the rows with the highest keys; otherwise TOP returns whichever rows the server
            // picks.
            string rowKey = AccountingViewExpectations.RowKey(AccountingInvoiceKinds.Sale);
            string sampleRef = SampleSql(
                viewName,
                actual.ContainsKey(rowKey) ? rowKey : null,
                sampleRows);

            // Absent columns become typed NULLs so the result always has three int columns and the
            // reader can use fixed ordinals 0 to 2.
            string sql =
                "SELECT DISTINCT " +
                (hasPattern ? "CONVERT(int, [InvoicePattern])" : "CONVERT(int, NULL)") + ", " +
                (hasIssue ? "CONVERT(int, [InvoiceIssue])" : "CONVERT(int, NULL)") + ", " +
                (hasInvoiceType ? "CONVERT(int, [InvoiceType])" : "CONVERT(int, NULL)") +
                " FROM " + sampleRef;

            try
            {
                using (var command = new SqlCommand(sql, connection))
                {
                    command.CommandTimeout = 120;
                    using (SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                        {
                            int pattern = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                            // A NULL or out-of-range pattern counts as pattern 1 instead of being
                            // dropped, so NULL and 300 both add 1; issues and types outside 1 to
                            // 255 are skipped.
                            usage.Patterns.Add(pattern >= 1 && pattern <= 255 ? (byte)pattern : SalePattern);
                            if (!reader.IsDBNull(1) && reader.GetInt32(1) >= 1 && reader.GetInt32(1) <= 255)
                            {
                                usage.Issues.Add((byte)reader.GetInt32(1));
                            }

                            if (!reader.IsDBNull(2) && reader.GetInt32(2) >= 1 && reader.GetInt32(2) <= 255)
                            {
                                usage.InvoiceTypes.Add((byte)reader.GetInt32(2));
                            }
                        }
                    }
                }
            }
            catch (SqlException)
            {
                // اگر نمونه خوانده نشد، الگوی ۱ فرض می شود
            }

            // Reached with an empty set when the query failed or the sample had no rows;
            // defaulting to pattern 1 keeps the later checks from seeing no patterns.
            if (usage.Patterns.Count == 0)
            {
                usage.Patterns.Add(SalePattern);
            }

            return usage;
        }

        /// <summary>
        /// Builds a derived table of at most sampleRows rows; with 500 and key K it reads (SELECT
        /// TOP (500) * FROM [dbo].[V] ORDER BY [K] DESC) AS sample. The usage, aggregate and
        /// example queries all read through this expression.
        /// </summary>
        private static string SampleSql(string viewName, string rowKey, int sampleRows)
        {
            return "(SELECT TOP (" + sampleRows.ToString() + ") * FROM " + Quote(viewName) +
                (rowKey != null ? " ORDER BY [" + rowKey + "] DESC" : string.Empty) +
                ") AS sample";
        }

        /// <summary>
        /// Sets collapse the repeated values that the DISTINCT rows produce across the three
        /// columns.
        /// </summary>
        private sealed class SaleViewUsage
        {
            public readonly HashSet<byte> Patterns = new HashSet<byte>();
            public readonly HashSet<byte> Issues = new HashSet<byte>();
            public readonly HashSet<byte> InvoiceTypes = new HashSet<byte>();

            public bool HasTypeOne
            {
                get
                {
                    // True when any row declares invoice type 1 or any pattern outside
                    // TypeTwoPatterns appears: patterns {1, 9} without type 1 give false, patterns
                    // {1, 2} give true because 2 is not in that list.
                    return InvoiceTypes.Contains(1)
                        || Patterns.Any(x => !TypeTwoPatterns.Contains(x));
                }
            }
        }

        /// <summary>
        /// Compares the declared SQL type with the contract's kind and adds at most one finding per
        /// column.
        /// </summary>
        private static void CheckType(ViewCheckReport report, ExpectedViewColumn column, ColumnInfo found)
        {
            switch (column.kind)
            {
                case ViewColumnKinds.Text:
                    // Text contract: date types draw a conversion warning, types in none of the
                    // sets an error, and integer or decimal types a warning about leading zeros;
                    // true text types pass.
                    if (DateTypes.Contains(found.TypeName))
                    {
                        report.findings.Add(Warning(
                            column.name,
                            "نوع ستون متنی نیست",
                            "ستون «" + column.name + "» از نوع " + found.TypeName + " است ولی متن انتظار می‌رود؛ آن را با CONVERT به nvarchar تبدیل کنید."));
                    }
                    else if (!TextTypes.Contains(found.TypeName)
                        && !IntegerTypes.Contains(found.TypeName)
                        && !DecimalTypes.Contains(found.TypeName))
                    {
                        report.findings.Add(Error(
                            column.name,
                            "نوع ستون خوانده نمی‌شود",
                            "ستون «" + column.name + "» از نوع " + found.TypeName + " است و به متن تبدیل نمی‌شود."));
                    }
                    else if (!TextTypes.Contains(found.TypeName))
                    {
                        report.findings.Add(Warning(
                            column.name,
                            "ستون عددی به‌جای متن",
                            "ستون «" + column.name + "» عددی (" + found.TypeName + ") است ولی قرارداد متن می‌خواهد؛ اگر صفرهای ابتدای مقدار مهم است (مثل کد اقتصادی) آن را nvarchar کنید."));
                    }

                    break;

                case ViewColumnKinds.Integer:
                case ViewColumnKinds.Decimal:
                    // Integer and Decimal share the text and date checks; only an Integer contract
                    // also warns about decimal types.
                    if (TextTypes.Contains(found.TypeName))
                    {
                        report.findings.Add(Error(
                            column.name,
                            "ستون عددی، متنی تعریف شده",
                            "ستون «" + column.name + "» باید عدد باشد ولی " + found.TypeName + " است؛ خواندن آن خطای تبدیل می‌دهد."));
                    }
                    else if (DateTypes.Contains(found.TypeName))
                    {
                        report.findings.Add(Error(
                            column.name,
                            "ستون عددی، تاریخ تعریف شده",
                            "ستون «" + column.name + "» باید عدد باشد ولی " + found.TypeName + " است."));
                    }
                    else if (column.kind == ViewColumnKinds.Integer && DecimalTypes.Contains(found.TypeName))
                    {
                        // مقدار اعشاری در ستون صحیح گرد می شود
                        report.findings.Add(Warning(
                            column.name,
                            "عدد اعشاری به‌جای صحیح",
                            "ستون «" + column.name + "» باید عدد صحیح باشد ولی " + found.TypeName + " است؛ اگر اعشار داشته باشد گرد می‌شود."));
                    }

                    break;

                case ViewColumnKinds.Date:
                    // Any type outside DateTypes fails a Date contract, including text columns
                    // holding date strings.
                    if (!DateTypes.Contains(found.TypeName))
                    {
                        report.findings.Add(Error(
                            column.name,
                            "ستون تاریخ میلادی نیست",
                            "ستون «" + column.name + "» باید از نوع تاریخ باشد ولی " + found.TypeName + " است؛ آن را با CONVERT به datetime تبدیل کنید."));
                    }

                    break;
            }
        }

        /// <summary>
        /// Builds one aggregate SELECT over the sample with a column per check, reads its single
        /// row and turns counts into findings. It then fetches example invoice ids, reports
        /// nullable-declared required columns and checks the InvoiceDate format, in that order.
        /// </summary>
        private async Task CheckDataAsync(
            SqlConnection connection,
            ViewCheckReport report,
            byte kind,
            Dictionary<string, ColumnInfo> actual,
            List<ExpectedViewColumn> requiredColumns,
            List<ExpectedViewColumn> declaredNullable,
            int sampleRows)
        {
            string rowKey = AccountingViewExpectations.RowKey(kind);
            bool hasRowKey = actual.ContainsKey(rowKey);
            // Filled only when the sample read succeeds; the declaredNullable loop looks here to
            // say whether NULLs were actually seen.
            var nullCounts = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // شرط ردیف های خطادار نگه داشته می شود تا شماره صورتحساب واقعی نشان داده شود و کاربر بتواند همان را در منبع پیدا کند
            var examples = new List<KeyValuePair<ViewCheckFinding, string>>();
            // Stays empty only when the aggregate is never sent, and then no example is recorded,
            // so AddExamplesAsync returns before using it.
            string sampleSql = string.Empty;

            var select = new StringBuilder();
            // COUNT_BIG gives the sample size that the duplicate and empty-date checks compare
            // against.
            select.Append("SELECT COUNT_BIG(*) AS [Rows]");
            if (hasRowKey)
            {
                // COUNT(DISTINCT) ignores NULLs, so NULL keys as well as repeated keys make
                // DistinctKeys smaller than Rows.
                select.Append(", COUNT(DISTINCT [").Append(rowKey).Append("]) AS [DistinctKeys]");
            }

            foreach (ExpectedViewColumn column in requiredColumns)
            {
                // Read back by the alias Null_ plus the column name, one counter per present
                // required column.
                select.Append(", SUM(CASE WHEN [").Append(column.name).Append("] IS NULL THEN 1 ELSE 0 END) AS [Null_").Append(column.name).Append("]");
            }

            bool hasInvoiceDate = actual.ContainsKey("InvoiceDate");
            bool hasGregorianDate = actual.ContainsKey("InvoiceDateGregorian");
            // When both date columns exist a row counts only if both are empty; with one present
            // only that one is tested. A blank InvoiceDate with InvoiceDateGregorian set does not
            // count.
            if (hasInvoiceDate || hasGregorianDate)
            {
                select.Append(", SUM(CASE WHEN ");
                if (hasInvoiceDate)
                {
                    // Converting to nvarchar and trimming treats whitespace-only values as empty
                    // and also works when InvoiceDate is not a text type.
                    select.Append("([InvoiceDate] IS NULL OR LTRIM(RTRIM(CONVERT(nvarchar(50), [InvoiceDate]))) = '')");
                }

                if (hasInvoiceDate && hasGregorianDate)
                {
                    select.Append(" AND ");
                }

                if (hasGregorianDate)
                {
                    select.Append("[InvoiceDateGregorian] IS NULL");
                }

                select.Append(" THEN 1 ELSE 0 END) AS [EmptyInvoiceDate]");
            }

            // ردیف های ابطالی قلم جدید ندارند و خالی بودن واحد و کد کالایشان طبیعی است
            string notCancelled = actual.ContainsKey("InvoiceIssue") ? "([InvoiceIssue] IS NULL OR [InvoiceIssue] <> 3) AND " : string.Empty;

            // Each of these four counters starts with the notCancelled filter: a row with
            // InvoiceIssue 3 and no ItemUnit is not counted, while one with InvoiceIssue NULL is.
            if (actual.ContainsKey("ItemStuffid"))
            {
                select.Append(", SUM(CASE WHEN ").Append(notCancelled)
                    .Append("([ItemStuffid] IS NULL OR LTRIM(RTRIM(CONVERT(nvarchar(50), [ItemStuffid]))) = '') THEN 1 ELSE 0 END) AS [EmptyStuffId]");
            }

            if (actual.ContainsKey("ItemUnit"))
            {
                select.Append(", SUM(CASE WHEN ").Append(notCancelled)
                    .Append("([ItemUnit] IS NULL OR LTRIM(RTRIM(CONVERT(nvarchar(50), [ItemUnit]))) = '') THEN 1 ELSE 0 END) AS [EmptyUnit]");
            }

            if (actual.ContainsKey("ItemQty"))
            {
                // Quantity and fee count as bad when NULL, zero or negative.
                select.Append(", SUM(CASE WHEN ").Append(notCancelled)
                    .Append("([ItemQty] IS NULL OR [ItemQty] <= 0) THEN 1 ELSE 0 END) AS [BadQty]");
            }

            if (actual.ContainsKey("ItemFee"))
            {
                select.Append(", SUM(CASE WHEN ").Append(notCancelled)
                    .Append("([ItemFee] IS NULL OR [ItemFee] <= 0) THEN 1 ELSE 0 END) AS [BadFee]");
            }

            // Kept in sampleSql so the example lookups later run against the same derived table.
            sampleSql = SampleSql(report.viewName, hasRowKey ? rowKey : null, sampleRows);
            select.Append(" FROM ").Append(sampleSql);

            try
            {
                using (var command = new SqlCommand(select.ToString(), connection))
                {
                    command.CommandTimeout = 180;
                    using (SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        // An aggregate without GROUP BY returns one row even over no input, so
                        // this branch is not expected; if taken, the method ends before the
                        // nullable-definition and date-format checks.
                        if (!await reader.ReadAsync().ConfigureAwait(false))
                        {
                            return;
                        }

                        // Set before any count is read, so CheckDateFormatAsync runs even when the
                        // counts below produce errors.
                        report.readable = true;
                        report.sampledRows = Convert.ToInt64(reader["Rows"], CultureInfo.InvariantCulture);

                        // An empty view skips the sample findings below, whose sums are NULL over no
                        // rows. The nullable-definition and date-format checks after the read still
                        // run, because readable is true.
                        if (report.sampledRows == 0)
                        {
                            report.findings.Add(Warning(
                                null,
                                "View خالی است",
                                "این View هیچ ردیفی برنگرداند؛ اگر باید صورتحساب داشته باشید، شرط‌های داخل View را بررسی کنید."));
                            // The jump leaves both using blocks, disposing reader and command
                            // before the next command runs on the connection.
                            goto AfterSample;
                        }

                        if (hasRowKey)
                        {
                            long distinct = Convert.ToInt64(reader["DistinctKeys"], CultureInfo.InvariantCulture);
                            // 500 sampled rows with 480 distinct keys gives this error; any NULL
                            // key also lowers the distinct count.
                            if (distinct != report.sampledRows)
                            {
                                report.findings.Add(Error(
                                    rowKey,
                                    "ردیف‌های تکراری",
                                    "در " + report.sampledRows.ToString() + " ردیف نمونه، تنها " + distinct.ToString() + " مقدار یکتا برای «" + rowKey + "» وجود دارد. تکرار ردیف باعث می‌شود اقلام صورتحساب چند بار ارسال شوند؛ معمولاً یک JOIN در View شرط کامل ندارد."));
                            }
                        }

                        foreach (ExpectedViewColumn column in requiredColumns)
                        {
                            // Stored even when zero so the declaredNullable loop can tell a clean
                            // sample from one with NULLs.
                            nullCounts[column.name] = Convert.ToInt64(
                                reader["Null_" + column.name],
                                CultureInfo.InvariantCulture);
                            if (nullCounts[column.name] > 0)
                            {
                                report.findings.Add(Error(
                                    column.name,
                                    "مقدار تهی در ستون الزامی",
                                    "در نمونه، " + nullCounts[column.name].ToString() + " ردیف ستون «" + column.name + "» را تهی برگرداند؛ خواندن این ردیف‌ها خطا می‌دهد."));
                            }
                        }

                        // ردیفی که نه تاریخ شمسی دارد و نه میلادی در فهرست صورتحساب ها دیده نمی شود
                        long emptyInvoiceDate = hasInvoiceDate || hasGregorianDate
                            ? Convert.ToInt64(reader["EmptyInvoiceDate"], CultureInfo.InvariantCulture)
                            : 0;
                        // Error when every sampled row lacks both dates, warning otherwise: 500 of
                        // 500 empty is an error, 20 of 500 a warning.
                        if (emptyInvoiceDate > 0)
                        {
                            report.findings.Add(new ViewCheckFinding
                            {
                                severity = emptyInvoiceDate >= report.sampledRows ? SeverityError : SeverityWarning,
                                column = "InvoiceDate",
                                title = "تاریخ صورتحساب خالی",
                                detail = emptyInvoiceDate >= report.sampledRows
                                    ? "هیچ‌کدام از " + report.sampledRows.ToString() + " ردیف نمونه نه تاریخ شمسی دارند و نه میلادی؛ با این View هیچ صورتحسابی قابل ارسال نیست."
                                    : "در نمونه، " + emptyInvoiceDate.ToString() + " ردیف از " + report.sampledRows.ToString() + " ردیف نه تاریخ شمسی دارند و نه میلادی؛ این ردیف‌ها در فهرست صورتحساب‌ها دیده نمی‌شوند."
                            });
                        }

                        // Each condition repeats the expression of its counter, including the
                        // notCancelled prefix, so AddExamplesAsync picks invoices from the rows
                        // that were counted.
                        ReportEmpty(
                            reader,
                            report,
                            actual,
                            "EmptyStuffId",
                            "ItemStuffid",
                            "شناسه کالا/خدمت خالی",
                            "قلم بدون شناسه کالا/خدمت را سازمان مالیاتی رد می‌کند؛ این ردیف‌ها قابل ارسال نیستند.",
                            SeverityError,
                            notCancelled + "([ItemStuffid] IS NULL OR LTRIM(RTRIM(CONVERT(nvarchar(50), [ItemStuffid]))) = '')",
                            examples);
                        ReportEmpty(
                            reader,
                            report,
                            actual,
                            "EmptyUnit",
                            "ItemUnit",
                            "واحد اندازه‌گیری خالی",
                            "واحد اندازه‌گیری هر قلم باید پر باشد؛ این ردیف‌ها قابل ارسال نیستند.",
                            SeverityError,
                            notCancelled + "([ItemUnit] IS NULL OR LTRIM(RTRIM(CONVERT(nvarchar(50), [ItemUnit]))) = '')",
                            examples);
                        ReportEmpty(
                            reader,
                            report,
                            actual,
                            "BadQty",
                            "ItemQty",
                            "تعداد قلم صفر یا تهی",
                            "طبق قرارداد، تعداد هر قلم در صورتحساب‌های غیرابطالی باید بزرگ‌تر از صفر باشد. قلم رایگان را با تعداد و مبلغ واقعی بفرستید و در ItemDiscount همان مبلغ را تخفیف بدهید تا مبلغ پس از تخفیف صفر شود.",
                            SeverityError,
                            notCancelled + "([ItemQty] IS NULL OR [ItemQty] <= 0)",
                            examples);
                        ReportEmpty(
                            reader,
                            report,
                            actual,
                            "BadFee",
                            "ItemFee",
                            "مبلغ واحد صفر یا تهی",
                            "طبق قرارداد، مبلغ واحد هر قلم در صورتحساب‌های غیرابطالی باید بزرگ‌تر از صفر باشد. برای قلم رایگان مبلغ واقعی را بگذارید و همان را در ItemDiscount تخفیف بدهید.",
                            SeverityError,
                            notCancelled + "([ItemFee] IS NULL OR [ItemFee] <= 0)",
                            examples);
                    }
                }
            }
            catch (SqlException ex)
            {
                // A failed read clears readable, so the date-format check is skipped; the
                // nullable-definition errors below are still reported.
                report.readable = false;
                report.findings.Add(Error(
                    null,
                    "View خوانده نشد",
                    "اجرای SELECT روی این View خطا داد: " + ex.Message));
            }

            // This runs even after a failed read or an empty view. In those cases no ReportEmpty
            // call has run, so the examples list is empty and the method returns at once.
            AfterSample:
            await AddExamplesAsync(connection, sampleSql, actual, examples).ConfigureAwait(false);

            // A required column declared nullable is always an error; the sample only changes the
            // wording, so a count of 7 cites 7 rows, while zero or no count says none were seen.
            foreach (ExpectedViewColumn column in declaredNullable)
            {
                long nulls;
                bool inSample = nullCounts.TryGetValue(column.name, out nulls) && nulls > 0;
                report.findings.Add(Error(
                    column.name,
                    "ستون الزامی می‌تواند تهی باشد",
                    "ستون «" + column.name + "» هیچ‌وقت نباید تهی باشد، ولی View آن را NULL-پذیر تعریف کرده است" +
                    (inSample ? " و در نمونه هم " + nulls.ToString() + " ردیف تهی برگشت." : " (در نمونه فعلی مقدار تهی دیده نشد، ولی هر ردیف تهی در آینده خوانده نمی‌شود).") +
                    " آن را با ISNULL([ستون], مقدار پیش‌فرض) بپوشانید؛ توجه کنید COALESCE و همچنین CAST/CONVERT روی ISNULL، ستون را دوباره NULL-پذیر می‌کنند."));
            }

            // Runs last and swallows its own SQL errors, so it never changes readable or the
            // findings above.
            await CheckDateFormatAsync(connection, report, actual).ConfigureAwait(false);
        }

        /// <summary>
        /// InvoiceDate باید تاریخ شمسی به‌صورت متن باشد؛ یک مقدار نمونه با قالب شمسی مقایسه می‌شود.
        /// </summary>
        private async Task CheckDateFormatAsync(
            SqlConnection connection,
            ViewCheckReport report,
            Dictionary<string, ColumnInfo> actual)
        {
            // Needs a successful sample read and an InvoiceDate column.
            if (!report.readable || !actual.ContainsKey("InvoiceDate"))
            {
                return;
            }

            try
            {
                // @view is a text marker replaced by the bracketed name before execution; the
                // command has no parameters. It reads the whole view, not the sample, and with no
                // ORDER BY it takes whichever non-NULL row the server returns first.
                const string sql =
                    "SELECT TOP (1) CONVERT(nvarchar(50), [InvoiceDate]) FROM " +
                    "@view WHERE [InvoiceDate] IS NOT NULL";

                using (var command = new SqlCommand(sql.Replace("@view", Quote(report.viewName)), connection))
                {
                    command.CommandTimeout = 120;
                    object value = await command.ExecuteScalarAsync().ConfigureAwait(false);
                    string sample = value == null || value == DBNull.Value
                        ? null
                        : Convert.ToString(value, CultureInfo.InvariantCulture);

                    // A view with no non-NULL InvoiceDate, or one whose first value is blank, gets
                    // no format finding.
                    if (string.IsNullOrWhiteSpace(sample))
                    {
                        return;
                    }

                    // Trimming lets padded char values match. The pattern accepts eight digits
                    // starting with 13 or 14 with optional / or - separators, so 1404/01/31,
                    // 14040131 and 1404-01-31 pass, while 2025-01-31 draws the warning.
                    sample = sample.Trim();

                    // شمسی: 14040131 یا 1404/01/31 یا 1404-01-31 با سال ۱۳ یا ۱۴ شروع می شود
                    if (!System.Text.RegularExpressions.Regex.IsMatch(sample, @"^1[34]\d{2}[/\-]?\d{2}[/\-]?\d{2}$"))
                    {
                        report.findings.Add(Warning(
                            "InvoiceDate",
                            "قالب تاریخ شمسی نامعلوم",
                            "نمونه مقدار تاریخ «" + sample + "» است؛ قالب موردانتظار 1404/01/31 یا 14040131 است. اگر تاریخ میلادی یا قالب دیگری بفرستید، ارسال رد می‌شود."));
                    }
                }
            }
            catch (SqlException)
            {
                // بررسی قالب تاریخ اختیاری است
            }
        }

        /// <summary>
        /// Reads one counter by alias, adds a finding prefixed with the count when it is positive,
        /// and records the finding with its WHERE condition for later examples. Absent columns
        /// return first because their alias was never selected and reading it would throw.
        /// </summary>
        private static void ReportEmpty(
            SqlDataReader reader,
            ViewCheckReport report,
            Dictionary<string, ColumnInfo> actual,
            string alias,
            string column,
            string title,
            string detail,
            byte severity,
            string condition = null,
            List<KeyValuePair<ViewCheckFinding, string>> examples = null)
        {
            if (!actual.ContainsKey(column))
            {
                return;
            }

            long count = Convert.ToInt64(reader[alias], CultureInfo.InvariantCulture);
            if (count <= 0)
            {
                return;
            }

            var finding = new ViewCheckFinding
            {
                severity = severity,
                column = column,
                title = title,
                detail = "در نمونه، " + count.ToString() + " ردیف: " + detail
            };
            report.findings.Add(finding);

            if (condition != null && examples != null)
            {
                // The recorded finding is the same object already in report.findings, so appending
                // to its detail later updates the report.
                examples.Add(new KeyValuePair<ViewCheckFinding, string>(finding, condition));
            }
        }

        /// <summary>
        /// شماره صورتحساب چند ردیف مشکل دار از همان نمونه — کاربر می تواند همان را در SQL پیدا کند.
        /// </summary>
        private static async Task AddExamplesAsync(
            SqlConnection connection,
            string sample,
            Dictionary<string, ColumnInfo> actual,
            List<KeyValuePair<ViewCheckFinding, string>> examples)
        {
            // Example ids need an InvoiceId column; without it the findings keep only their
            // counts.
            if (examples.Count == 0 || !actual.ContainsKey("InvoiceId"))
            {
                return;
            }

            foreach (KeyValuePair<ViewCheckFinding, string> entry in examples)
            {
                try
                {
                    var invoices = new List<string>();
                    // One query per recorded finding over the same sample expression, taking up to
                    // three distinct ids; a failure leaves only that finding without examples.
                    using (var command = new SqlCommand(
                        "SELECT DISTINCT TOP (3) CONVERT(nvarchar(40), [InvoiceId]) FROM " + sample +
                        " WHERE " + entry.Value,
                        connection))
                    {
                        command.CommandTimeout = 120;
                        using (SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                        {
                            while (await reader.ReadAsync().ConfigureAwait(false))
                            {
                                if (!reader.IsDBNull(0))
                                {
                                    invoices.Add(reader.GetString(0));
                                }
                            }
                        }
                    }

                    if (invoices.Count > 0)
                    {
                        // Ids are appended after the count sentence, joined with the same
                        // separator used for pattern lists.
                        entry.Key.detail += " نمونه صورتحساب‌ها: " + string.Join("، ", invoices) + ".";
                    }
                }
                catch (SqlException)
                {
                    // فهرست نمونه اختیاری است
                }
            }
        }

        /// <summary>
        /// Splits on the first dot only, brackets each part and doubles any closing bracket; a name
        /// without a dot gets the dbo schema. Sales.V1 gives [Sales].[V1], V1 gives [dbo].[V1], a]b
        /// gives [dbo].[a]]b].
        /// </summary>
        private static string Quote(string displayName)
        {
            int dot = displayName.IndexOf('.');
            if (dot < 0)
            {
                return "[dbo].[" + displayName.Replace("]", "]]") + "]";
            }

            return "[" + displayName.Substring(0, dot).Replace("]", "]]") + "].[" + displayName.Substring(dot + 1).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Resolves the object through OBJECT_ID with the quoted name sent as a parameter, so an
        /// unknown name yields no rows and an empty dictionary rather than an error.
        /// </summary>
        private static async Task<Dictionary<string, ColumnInfo>> ReadColumnsAsync(SqlConnection connection, string quotedName)
        {
            var columns = new Dictionary<string, ColumnInfo>(StringComparer.OrdinalIgnoreCase);
            const string sql =
                "SELECT c.name, t.name AS type_name, c.max_length, c.is_nullable " +
                "FROM sys.columns c " +
                "JOIN sys.types t ON t.user_type_id = c.user_type_id " +
                "WHERE c.object_id = OBJECT_ID(@name) " +
                "ORDER BY c.column_id";

            using (var command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = 60;
                command.Parameters.Add("@name", SqlDbType.NVarChar, 260).Value = quotedName;
                using (SqlDataReader reader = await command.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        // max_length is smallint in sys.columns, hence GetInt16; the type name is
                        // lowercased before the set lookups.
                        var column = new ColumnInfo
                        {
                            Name = reader.GetString(0),
                            TypeName = reader.GetString(1).ToLowerInvariant(),
                            MaxLength = reader.GetInt16(2),
                            IsNullable = reader.GetBoolean(3)
                        };
                        columns[column.Name] = column;
                    }
                }
            }

            return columns;
        }

        private static ViewCheckFinding Error(string column, string title, string detail)
        {
            return new ViewCheckFinding { severity = SeverityError, column = column, title = title, detail = detail };
        }

        private static ViewCheckFinding Warning(string column, string title, string detail)
        {
            return new ViewCheckFinding { severity = SeverityWarning, column = column, title = title, detail = detail };
        }

        /// <summary>
        /// Every name set ignores case, matching the case-insensitive column dictionary.
        /// </summary>
        private static HashSet<string> New(params string[] values)
        {
            return new HashSet<string>(values, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Catalogue facts for one column; TypeName feeds CheckType and IsNullable decides
        /// membership in declaredNullable.
        /// </summary>
        private sealed class ColumnInfo
        {
            public string Name { get; set; }

            public string TypeName { get; set; }

            public short MaxLength { get; set; }

            public bool IsNullable { get; set; }
        }
    }
}
