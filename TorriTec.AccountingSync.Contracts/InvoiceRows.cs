/*
 * Holds the row classes that log-table and invoice-view rows are read into, each property matching
 * a column by name. The view row classes also serve as the column contract:
 * AccountingViewExpectations reflects over the public properties of each sealed view class, so
 * every property of InvoiceViewRow is expected of all three views. Adding, renaming or retyping a
 * property changes those expectations. Only the names InvoiceId and InvoiceSourceId are marked
 * required there; every other column is optional.
 */
using System;

namespace TorriTec.AccountingSync.Contracts
{
    /// <summary>
    /// One row of a log table. Property names are the table's column names, since rows are bound by name;
    /// LogId is the identity column read under that alias.
    /// </summary>
    public sealed class InvoiceLogRow
    {
        public long LogId { get; set; }

        public DateTime LogDateTime { get; set; }

        public string UUID { get; set; }

        public bool isSuccess { get; set; }

        public long TorriTecId { get; set; }

        public string Message { get; set; }

        public long InternalInvoiceId { get; set; }

        /// <summary>
        /// Nullable here, unlike the plain long InvoiceSourceId of ReturnInvoiceViewRow.
        /// </summary>
        public long? InvoiceSourceId { get; set; }

        public string TaxId { get; set; }

        public string StatusInquiry { get; set; }

        public string Article6Status { get; set; }
    }

    /// <summary>
    /// The contract columns shared by the three invoice views (<see cref="AccountingViewExpectations"/>), one
    /// property each, bound by name. One row is one item line of an invoice.
    /// </summary>
    public abstract class InvoiceViewRow
    {
        /// <summary>
        /// Describe marks a column required by this exact name, so renaming the property would
        /// leave the sale and export views with no required column.
        /// </summary>
        public long InvoiceId { get; set; }
        public string InvoiceNo { get; set; }
        public string InvoiceDate { get; set; }
        public DateTime? InvoiceDateGregorian { get; set; }
        /// <summary>
        /// Nullability is stripped before KindOf picks a kind, so int? is an Integer column, as are
        /// long and any type other than string, DateTime and decimal. Being nullable does not make
        /// a column optional.
        /// </summary>
        public int? InvoiceType { get; set; }
        public int? InvoicePattern { get; set; }
        public int? InvoiceIssue { get; set; }
        public int? InvoiceSettlement { get; set; }
        public decimal? InvoiceCash { get; set; }
        public decimal? InvoiceNetPrice { get; set; }
        public string InvoiceSourceTaxId { get; set; }
        public string InvoiceContractId { get; set; }
        public string InvoiceBillNo { get; set; }
        public string InvoiceDeclarationNo { get; set; }
        public string InvoiceOfficeCode { get; set; }
        public string InvoiceCottage { get; set; }
        public string InvoiceCottageDate { get; set; }
        public DateTime? InvoiceCottageDateGregorian { get; set; }
        public decimal? InvoiceTotalWeight { get; set; }
        public string InvoiceWaybillNo { get; set; }
        public string InvoiceSaleAnnouncementNo { get; set; }
        public string InvoiceSaleAnnouncementDate { get; set; }
        public DateTime? InvoiceSaleAnnouncementDateGregorian { get; set; }
        public string InvoiceInsurancePolicyNo { get; set; }
        public string InvoiceInsurancePolicyExtensionNo { get; set; }
        public int? BuyerType { get; set; }
        public string BuyerName { get; set; }
        public string BuyerEconomicCode { get; set; }
        public string BuyerNationalCode { get; set; }
        public string BuyerZipCode { get; set; }
        /// <summary>
        /// RowKey names this column for every kind as the key of one item line, yet it is optional,
        /// so a view may omit it.
        /// </summary>
        public long? ItemIndex { get; set; }
        public string ItemStuffid { get; set; }
        public string ItemInternalCode { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public string ItemUnit { get; set; }
        public decimal? ItemQty { get; set; }
        public decimal? ItemFee { get; set; }
        public decimal? ItemDiscount { get; set; }
        public decimal? ItemVatRate { get; set; }
        public decimal? ItemVatBaseAmount { get; set; }
        public decimal? ItemNetPrice { get; set; }
        public string ItemCurrency { get; set; }
        public decimal? ItemCurrencyRate { get; set; }
        public decimal? ItemCurrencyAmount { get; set; }
        public decimal? ItemCurrencyPurchaseRate { get; set; }
        public decimal? ItemCurrencyValue { get; set; }
        public decimal? ItemWage { get; set; }
        public decimal? ItemProfit { get; set; }
        public decimal? ItemCommission { get; set; }
        public decimal? ItemCarat { get; set; }
        public decimal? ItemWeight { get; set; }
    }

    /// <summary>
    /// Adds no columns, so the sale view is expected to offer exactly the InvoiceViewRow
    /// properties, as the export view is.
    /// </summary>
    public sealed class SaleInvoiceViewRow : InvoiceViewRow
    {
    }

    /// <summary>
    /// Its InvoiceSourceId is the other name Describe marks required, so only the return view must
    /// offer it, as an Integer column.
    /// </summary>
    public sealed class ReturnInvoiceViewRow : InvoiceViewRow
    {
        /// <summary>The sale invoice this return refers to.</summary>
        public long InvoiceSourceId { get; set; }
    }

    public sealed class ExportInvoiceViewRow : InvoiceViewRow
    {
    }
}
