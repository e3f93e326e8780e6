/*
 * Maps the two invoice type names to Invoice.TypeEnum values, ignoring letter case.
 */
using System;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Library.Model
{
    public class InvoiceTypeNames
    {
        public const string AccountsPayable = "ACCPAY";
        public const string AccountsReceivable = "ACCREC";

        /// <summary>
        /// The input is upper-cased first, so "accrec" returns ACCREC. A null, empty or unknown
        /// name leaves the switch and throws, with the raw input in the message.
        /// </summary>
        public static Invoice.TypeEnum ToEnum(string input_value)
        {
            if (string.IsNullOrEmpty(input_value) == false)
            {
                switch (input_value.ToUpper())
                {
                    case AccountsPayable:
                        return Invoice.TypeEnum.ACCPAY;
                    case AccountsReceivable:
                        return Invoice.TypeEnum.ACCREC;
                    default:
                        break;
                }
            }
            throw new Exception("Unknown invoice type name: " + input_value);
        }
    }
}
