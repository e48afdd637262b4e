using System;
using System.Collections.Generic;
using System.Linq;

namespace TorriTec.AccountingSync.Contracts
{
    public sealed class ExpectedViewColumn
    {
        public string name { get; set; }

        /// <summary>One of the <see cref="ViewColumnKinds"/> values.</summary>
        public string kind { get; set; }

        public bool required { get; set; }
    }

    /// <summary>
    /// The columns each invoice view must offer: the properties of its row class, each with the kind of value it
    /// holds. InvoiceId is required in every view and InvoiceSourceId in the return view; the rest are optional.
    /// </summary>
    public static class AccountingViewExpectations
    {
        private static readonly Dictionary<byte, IReadOnlyList<ExpectedViewColumn>> ColumnsByKind = new Dictionary<byte, IReadOnlyList<ExpectedViewColumn>>
        {
            { AccountingInvoiceKinds.Sale, Describe(typeof(SaleInvoiceViewRow)) },
            { AccountingInvoiceKinds.Return, Describe(typeof(ReturnInvoiceViewRow)) },
            { AccountingInvoiceKinds.Export, Describe(typeof(ExportInvoiceViewRow)) }
        };

        /// <summary>Any kind other than Return or Export counts as Sale, as in DatabaseObjectNaming.ViewKey.</summary>
        public static string KindTitle(byte kind)
        {
            switch (kind)
            {
                case AccountingInvoiceKinds.Return:
                    return "برگشت از فروش";
                case AccountingInvoiceKinds.Export:
                    return "صادرات";
                default:
                    return "فروش";
            }
        }

        public static IReadOnlyList<ExpectedViewColumn> Columns(byte kind)
        {
            return ColumnsByKind.TryGetValue(kind, out var columns) ? columns : ColumnsByKind[AccountingInvoiceKinds.Sale];
        }

        /// <summary>The optional column that identifies one item line, unique per view row.</summary>
        public static string RowKey(byte kind)
        {
            return "ItemIndex";
        }

        private static IReadOnlyList<ExpectedViewColumn> Describe(Type rowType)
        {
            return rowType.GetProperties()
                .Select(x => new ExpectedViewColumn
                {
                    name = x.Name,
                    kind = KindOf(Nullable.GetUnderlyingType(x.PropertyType) ?? x.PropertyType),
                    required = x.Name == "InvoiceId" || x.Name == "InvoiceSourceId"
                })
                .ToList();
        }

        private static string KindOf(Type type)
        {
            if (type == typeof(string)) return ViewColumnKinds.Text;
            if (type == typeof(DateTime)) return ViewColumnKinds.Date;
            if (type == typeof(decimal)) return ViewColumnKinds.Decimal;
            return ViewColumnKinds.Integer;
        }
    }

    public sealed class CheckViewsPayload
    {
        public int? fiscalYear { get; set; }

        /// <summary>Empty or missing: all three kinds.</summary>
        public List<byte> kinds { get; set; } = new List<byte>();

        /// <summary>Zero or less: 500 rows.</summary>
        public int sampleRows { get; set; }
    }

    public sealed class CheckViewsResult
    {
        public DateTime checkedAtUtc { get; set; }

        public List<ViewCheckReport> views { get; set; } = new List<ViewCheckReport>();
    }

    public sealed class ViewCheckReport
    {
        public byte kind { get; set; }

        public string kindTitle { get; set; }

        public string viewName { get; set; }

        public bool exists { get; set; }

        public int columnCount { get; set; }

        public bool readable { get; set; }

        public long sampledRows { get; set; }

        public List<ViewCheckFinding> findings { get; set; } = new List<ViewCheckFinding>();
    }

    public sealed class ViewCheckFinding
    {
        /// <summary>One of the <see cref="ViewCheckSeverities"/> values.</summary>
        public byte severity { get; set; }

        public string column { get; set; }

        public string title { get; set; }

        public string detail { get; set; }
    }
}
