/*
 * Maps invoice status names to the Xero SDK's Invoice.StatusEnum values, with the six accepted
 * names kept as upper-case constants.
 */
using System;
using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Library.Model
{
    public class InvoiceStatusNames
    {
        public const string Draft = "DRAFT";
        public const string Submitted = "SUBMITTED";
        public const string Deleted = "DELETED";
        public const string Authorised = "AUTHORISED";
        public const string Paid = "PAID";
        public const string Voided = "VOIDED";

        /// <summary>
        /// The upper-cased input is compared with the constants, so "Authorised" and "authorised"
        /// both return AUTHORISED. A null, empty or unlisted name, including other spellings such
        /// as "AUTHORIZED", ends in the exception after the switch.
        /// </summary>
        public static Invoice.StatusEnum ToEnum(string input_value)
        {
            if (string.IsNullOrEmpty(input_value) == false)
            {
                switch (input_value.ToUpper())
                {
                    case Draft:
                        return Invoice.StatusEnum.DRAFT;
                    case Submitted:
                        return Invoice.StatusEnum.SUBMITTED;
                    case Deleted:
                        return Invoice.StatusEnum.DELETED;
                    case Authorised:
                        return Invoice.StatusEnum.AUTHORISED;
                    case Paid:
                        return Invoice.StatusEnum.PAID;
                    case Voided:
                        return Invoice.StatusEnum.VOIDED;
                    default:
                        break;
                }
            }
            // The message carries the input as given, not the upper-cased form.
            throw new Exception("Unknown invoice status name: " + input_value);
        }
    }
}
