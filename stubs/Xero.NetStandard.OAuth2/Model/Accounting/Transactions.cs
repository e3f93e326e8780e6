// Replaces Xero's .NET SDK (Xero.NetStandard.OAuth2) for this project: the documents (invoices, credit notes, bank
// transactions, payments, purchase orders, attachments) and their lines as Xero's API names them in JSON.
// Written for this project from Xero's public API documentation; not Xero's code.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    /// <summary>
    /// Like the set-up records, these documents declare fewer properties than Xero's models of the
    /// same names, so unlisted response members are dropped on reading.
    /// </summary>
    [DataContract]
    public class Invoice
    {
        /// <summary>
        /// Only ACCPAY and ACCREC are listed. Xero's SDK also has ACCPAYCREDIT, APOVERPAYMENT,
        /// APPREPAYMENT, ACCRECCREDIT, AROVERPAYMENT and ARPREPAYMENT, and reading an invoice with
        /// one of those types makes StringEnumConverter throw.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TypeEnum { ACCPAY, ACCREC }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { DRAFT, SUBMITTED, DELETED, AUTHORISED, PAID, VOIDED }

        [DataMember(Name = "InvoiceID")] public Guid? InvoiceID { get; set; }
        [DataMember(Name = "InvoiceNumber")] public string InvoiceNumber { get; set; }
        [DataMember(Name = "Type")] public TypeEnum? Type { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
        [DataMember(Name = "Contact")] public Contact Contact { get; set; }
        [DataMember(Name = "Date")] public DateTime? Date { get; set; }
        [DataMember(Name = "DueDate")] public DateTime? DueDate { get; set; }
        [DataMember(Name = "Reference")] public string Reference { get; set; }
        [DataMember(Name = "CurrencyCode")] public CurrencyCode? CurrencyCode { get; set; }
        [DataMember(Name = "CurrencyRate")] public decimal? CurrencyRate { get; set; }
        [DataMember(Name = "LineAmountTypes")] public LineAmountTypes? LineAmountTypes { get; set; }
        [DataMember(Name = "LineItems")] public List<LineItem> LineItems { get; set; }
        [DataMember(Name = "SubTotal")] public decimal? SubTotal { get; set; }
        [DataMember(Name = "TotalTax")] public decimal? TotalTax { get; set; }
        [DataMember(Name = "Total")] public decimal? Total { get; set; }
        [DataMember(Name = "AmountDue")] public decimal? AmountDue { get; set; }
        [DataMember(Name = "AmountPaid")] public decimal? AmountPaid { get; set; }
        [DataMember(Name = "HasAttachments")] public bool? HasAttachments { get; set; }
    }

    [DataContract]
    public class CreditNote
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TypeEnum { ACCPAYCREDIT, ACCRECCREDIT }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { DRAFT, SUBMITTED, DELETED, AUTHORISED, PAID, VOIDED }

        [DataMember(Name = "CreditNoteID")] public Guid? CreditNoteID { get; set; }
        [DataMember(Name = "CreditNoteNumber")] public string CreditNoteNumber { get; set; }
        [DataMember(Name = "Type")] public TypeEnum? Type { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
        [DataMember(Name = "Contact")] public Contact Contact { get; set; }
        [DataMember(Name = "Date")] public DateTime? Date { get; set; }
        [DataMember(Name = "Reference")] public string Reference { get; set; }
        [DataMember(Name = "CurrencyCode")] public CurrencyCode? CurrencyCode { get; set; }
        [DataMember(Name = "CurrencyRate")] public decimal? CurrencyRate { get; set; }
        [DataMember(Name = "LineAmountTypes")] public LineAmountTypes? LineAmountTypes { get; set; }
        [DataMember(Name = "LineItems")] public List<LineItem> LineItems { get; set; }
        [DataMember(Name = "SubTotal")] public decimal? SubTotal { get; set; }
        [DataMember(Name = "TotalTax")] public decimal? TotalTax { get; set; }
        [DataMember(Name = "Total")] public decimal? Total { get; set; }
        [DataMember(Name = "HasAttachments")] public bool? HasAttachments { get; set; }
    }

    [DataContract]
    public class BankTransaction
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum TypeEnum
        {
            RECEIVE,
            [EnumMember(Value = "RECEIVE-OVERPAYMENT")] RECEIVEOVERPAYMENT,
            [EnumMember(Value = "RECEIVE-PREPAYMENT")] RECEIVEPREPAYMENT,
            SPEND,
            [EnumMember(Value = "SPEND-OVERPAYMENT")] SPENDOVERPAYMENT,
            [EnumMember(Value = "SPEND-PREPAYMENT")] SPENDPREPAYMENT,
            [EnumMember(Value = "RECEIVE-TRANSFER")] RECEIVETRANSFER,
            [EnumMember(Value = "SPEND-TRANSFER")] SPENDTRANSFER
        }

        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { AUTHORISED, DELETED, VOIDED }

        [DataMember(Name = "BankTransactionID")] public Guid? BankTransactionID { get; set; }
        [DataMember(Name = "Type")] public TypeEnum? Type { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
        [DataMember(Name = "Contact")] public Contact Contact { get; set; }
        [DataMember(Name = "BankAccount")] public Account BankAccount { get; set; }
        [DataMember(Name = "IsReconciled")] public bool? IsReconciled { get; set; }
        [DataMember(Name = "Date")] public DateTime? Date { get; set; }
        [DataMember(Name = "Reference")] public string Reference { get; set; }
        [DataMember(Name = "Url")] public string Url { get; set; }
        [DataMember(Name = "CurrencyCode")] public CurrencyCode? CurrencyCode { get; set; }
        [DataMember(Name = "CurrencyRate")] public decimal? CurrencyRate { get; set; }
        [DataMember(Name = "LineAmountTypes")] public LineAmountTypes? LineAmountTypes { get; set; }
        [DataMember(Name = "LineItems")] public List<LineItem> LineItems { get; set; }
        [DataMember(Name = "SubTotal")] public decimal? SubTotal { get; set; }
        [DataMember(Name = "TotalTax")] public decimal? TotalTax { get; set; }
        [DataMember(Name = "Total")] public decimal? Total { get; set; }
        [DataMember(Name = "HasAttachments")] public bool? HasAttachments { get; set; }
    }

    [DataContract]
    public class Payment
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { AUTHORISED, DELETED }

        [DataMember(Name = "PaymentID")] public Guid? PaymentID { get; set; }
        [DataMember(Name = "Invoice")] public Invoice Invoice { get; set; }
        [DataMember(Name = "CreditNote")] public CreditNote CreditNote { get; set; }
        [DataMember(Name = "Account")] public Account Account { get; set; }
        [DataMember(Name = "Date")] public DateTime? Date { get; set; }
        [DataMember(Name = "Amount")] public decimal? Amount { get; set; }
        [DataMember(Name = "CurrencyRate")] public decimal? CurrencyRate { get; set; }
        [DataMember(Name = "Reference")] public string Reference { get; set; }
        [DataMember(Name = "IsReconciled")] public bool? IsReconciled { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
    }

    [DataContract]
    public class PurchaseOrder
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { DRAFT, SUBMITTED, AUTHORISED, BILLED, DELETED }

        [DataMember(Name = "PurchaseOrderID")] public Guid? PurchaseOrderID { get; set; }
        [DataMember(Name = "PurchaseOrderNumber")] public string PurchaseOrderNumber { get; set; }
        [DataMember(Name = "Reference")] public string Reference { get; set; }
        [DataMember(Name = "Contact")] public Contact Contact { get; set; }
        [DataMember(Name = "SubTotal")] public decimal? SubTotal { get; set; }
        [DataMember(Name = "Total")] public decimal? Total { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
    }

    [DataContract]
    public class LineItem
    {
        [DataMember(Name = "LineItemID")] public Guid? LineItemID { get; set; }
        [DataMember(Name = "Description")] public string Description { get; set; }
        [DataMember(Name = "Quantity")] public decimal? Quantity { get; set; }
        [DataMember(Name = "UnitAmount")] public decimal? UnitAmount { get; set; }
        [DataMember(Name = "ItemCode")] public string ItemCode { get; set; }
        [DataMember(Name = "AccountCode")] public string AccountCode { get; set; }
        [DataMember(Name = "TaxType")] public string TaxType { get; set; }
        [DataMember(Name = "TaxAmount")] public decimal? TaxAmount { get; set; }
        [DataMember(Name = "LineAmount")] public decimal? LineAmount { get; set; }
        [DataMember(Name = "Tracking")] public List<LineItemTracking> Tracking { get; set; }
    }

    [DataContract]
    public class LineItemTracking
    {
        [DataMember(Name = "TrackingCategoryID")] public Guid? TrackingCategoryID { get; set; }
        [DataMember(Name = "TrackingOptionID")] public Guid? TrackingOptionID { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "Option")] public string Option { get; set; }
    }

    /// <summary>
    /// There is no Url or IncludeOnline property, unlike Xero's Attachment model.
    /// </summary>
    [DataContract]
    public class Attachment
    {
        [DataMember(Name = "AttachmentID")] public Guid? AttachmentID { get; set; }
        [DataMember(Name = "FileName")] public string FileName { get; set; }
        [DataMember(Name = "MimeType")] public string MimeType { get; set; }
        [DataMember(Name = "ContentLength")] public int? ContentLength { get; set; }
    }
}
