// Replaces Xero's .NET SDK (Xero.NetStandard.OAuth2) for this project: the organisation's set-up records
// (contacts, accounts, items, currencies, tax rates, tracking categories, organisations) as Xero's API names them in JSON.
// Written for this project from Xero's public API documentation; not Xero's code.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    /// <summary>
    /// This model and the others in this file declare only a few of the properties of Xero's models
    /// of the same names. Json.NET skips response members with no matching DataMember, so those
    /// values are lost when a response is read.
    /// </summary>
    [DataContract]
    public class Contact
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum ContactStatusEnum { ACTIVE, ARCHIVED, GDPRREQUEST }

        [DataMember(Name = "ContactID")] public Guid? ContactID { get; set; }
        [DataMember(Name = "ContactStatus")] public ContactStatusEnum? ContactStatus { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "EmailAddress")] public string EmailAddress { get; set; }
        [DataMember(Name = "TaxNumber")] public string TaxNumber { get; set; }
        [DataMember(Name = "IsSupplier")] public bool? IsSupplier { get; set; }
        [DataMember(Name = "IsCustomer")] public bool? IsCustomer { get; set; }
    }

    [DataContract]
    public class Account
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { ACTIVE, ARCHIVED, DELETED }

        [DataMember(Name = "AccountID")] public Guid? AccountID { get; set; }
        [DataMember(Name = "Code")] public string Code { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "Type")] public AccountType? Type { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
        [DataMember(Name = "TaxType")] public string TaxType { get; set; }
        [DataMember(Name = "BankAccountNumber")] public string BankAccountNumber { get; set; }
        [DataMember(Name = "EnablePaymentsToAccount")] public bool? EnablePaymentsToAccount { get; set; }
    }

    [DataContract]
    public class Item
    {
        [DataMember(Name = "ItemID")] public Guid? ItemID { get; set; }
        [DataMember(Name = "Code")] public string Code { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "Description")] public string Description { get; set; }
        [DataMember(Name = "PurchaseDetails")] public Purchase PurchaseDetails { get; set; }
        [DataMember(Name = "SalesDetails")] public Purchase SalesDetails { get; set; }
    }

    /// <summary>An item's buying or selling terms (Xero names both "Purchase").</summary>
    [DataContract]
    public class Purchase
    {
        [DataMember(Name = "UnitPrice")] public decimal? UnitPrice { get; set; }
        [DataMember(Name = "AccountCode")] public string AccountCode { get; set; }
        [DataMember(Name = "TaxType")] public string TaxType { get; set; }
    }

    [DataContract]
    public class Currency
    {
        /// <summary>
        /// The CurrencyCode enum holds only a subset of the currency codes in Xero's SDK. Reading a
        /// code that is not listed makes StringEnumConverter throw.
        /// </summary>
        [DataMember(Name = "Code")] public CurrencyCode? Code { get; set; }
        [DataMember(Name = "Description")] public string Description { get; set; }
    }

    [DataContract]
    public class TaxRate
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { ACTIVE, DELETED, ARCHIVED, PENDING }

        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "TaxType")] public string TaxType { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
        [DataMember(Name = "EffectiveRate")] public decimal? EffectiveRate { get; set; }
        [DataMember(Name = "DisplayTaxRate")] public decimal? DisplayTaxRate { get; set; }
    }

    [DataContract]
    public class TrackingCategory
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { ACTIVE, ARCHIVED, DELETED }

        [DataMember(Name = "TrackingCategoryID")] public Guid? TrackingCategoryID { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
        [DataMember(Name = "Options")] public List<TrackingOption> Options { get; set; }
    }

    [DataContract]
    public class TrackingOption
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum StatusEnum { ACTIVE, ARCHIVED, DELETED }

        [DataMember(Name = "TrackingOptionID")] public Guid? TrackingOptionID { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
        [DataMember(Name = "Status")] public StatusEnum? Status { get; set; }
    }

    [DataContract]
    public class Organisation
    {
        [DataMember(Name = "OrganisationID")] public Guid? OrganisationID { get; set; }
        [DataMember(Name = "Name")] public string Name { get; set; }
    }
}
