/*
 * Converts credit note type names, matched without regard to letter case, into CreditNote.TypeEnum
 * values from the Xero SDK.
 */
using System;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Library.Model
{
    public class CreditNoteTypeNames
    {
        public const string AccountsPayable = "ACCPAYCREDIT";
        public const string AccountsReceivable = "ACCRECCREDIT";

        /// <summary>
        /// The input is upper-cased before comparing, so "accpaycredit" returns ACCPAYCREDIT. A
        /// null, empty or unlisted name falls through to the exception.
        /// </summary>
        public static CreditNote.TypeEnum ToEnum(string input_value)
        {
            if (string.IsNullOrEmpty(input_value) == false)
            {
                switch (input_value.ToUpper())
                {
                    case AccountsPayable:
                        return CreditNote.TypeEnum.ACCPAYCREDIT;
                    case AccountsReceivable:
                        return CreditNote.TypeEnum.ACCRECCREDIT;
                    default:
                        break;
                }
            }
            throw new Exception("Unknown credit note type name: " + input_value);
        }
    }
}
