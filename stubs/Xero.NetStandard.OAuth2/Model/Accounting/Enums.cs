// Replaces Xero's .NET SDK (Xero.NetStandard.OAuth2) for this project: the enums shared by the accounting models.
// Written for this project from Xero's public API documentation; not Xero's code.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Xero.NetStandard.OAuth2.Model.Accounting
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum LineAmountTypes
    {
        Exclusive,
        Inclusive,
        NoTax
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AccountType
    {
        BANK, CURRENT, CURRLIAB, DEPRECIATN, DIRECTCOSTS, EQUITY, EXPENSE, FIXED, INVENTORY, LIABILITY, NONCURRENT,
        OTHERINCOME, OVERHEADS, PREPAYMENT, REVENUE, SALES, TERMLIAB, PAYG
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CurrencyCode
    {
        AED, ARS, AUD, BRL, CAD, CHF, CLP, CNY, CZK, DKK, EUR, FJD, GBP, HKD, HUF, IDR, ILS, INR, JPY, KES, KRW, MXN,
        MYR, NOK, NZD, PGK, PHP, PKR, PLN, SAR, SEK, SGD, THB, TOP, TRY, TWD, USD, VND, VUV, WST, XPF, ZAR
    }
}
