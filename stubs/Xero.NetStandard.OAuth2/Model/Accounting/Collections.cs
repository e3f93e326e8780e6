// Replaces Xero's .NET SDK (Xero.NetStandard.OAuth2) for this project: the collection envelopes that Xero's API sends and
// receives, e.g. {"Invoices":[...]}. Written for this project from Xero's public API documentation; not Xero's code.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    /// <summary>
    /// Xero's SDK also sets EmitDefaultValue = false on this DataMember and adds ToJson and
    /// equality members; here only the list exists, so a null list serialises as null unless the
    /// serializer settings drop nulls.
    /// </summary>
    [DataContract]
    public class Contacts
    {
        [DataMember(Name = "Contacts")] public List<Contact> _Contacts { get; set; }
    }

    [DataContract]
    public class Accounts
    {
        [DataMember(Name = "Accounts")] public List<Account> _Accounts { get; set; }
    }

    [DataContract]
    public class Items
    {
        [DataMember(Name = "Items")] public List<Item> _Items { get; set; }
    }

    [DataContract]
    public class Currencies
    {
        [DataMember(Name = "Currencies")] public List<Currency> _Currencies { get; set; }
    }

    [DataContract]
    public class TaxRates
    {
        [DataMember(Name = "TaxRates")] public List<TaxRate> _TaxRates { get; set; }
    }

    [DataContract]
    public class TrackingCategories
    {
        [DataMember(Name = "TrackingCategories")] public List<TrackingCategory> _TrackingCategories { get; set; }
    }

    [DataContract]
    public class Organisations
    {
        [DataMember(Name = "Organisations")] public List<Organisation> _Organisations { get; set; }
    }

    [DataContract]
    public class Invoices
    {
        [DataMember(Name = "Invoices")] public List<Invoice> _Invoices { get; set; }
    }

    [DataContract]
    public class CreditNotes
    {
        [DataMember(Name = "CreditNotes")] public List<CreditNote> _CreditNotes { get; set; }
    }

    [DataContract]
    public class BankTransactions
    {
        [DataMember(Name = "BankTransactions")] public List<BankTransaction> _BankTransactions { get; set; }
    }

    [DataContract]
    public class Payments
    {
        [DataMember(Name = "Payments")] public List<Payment> _Payments { get; set; }
    }

    [DataContract]
    public class PurchaseOrders
    {
        [DataMember(Name = "PurchaseOrders")] public List<PurchaseOrder> _PurchaseOrders { get; set; }
    }

    [DataContract]
    public class Attachments
    {
        [DataMember(Name = "Attachments")] public List<Attachment> _Attachments { get; set; }
    }
}
