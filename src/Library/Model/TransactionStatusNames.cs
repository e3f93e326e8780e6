/*
 * Maps bank transaction status names to BankTransaction.StatusEnum, in any letter case, accepting
 * only the two names defined here.
 */
using System;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Library.Model
{
    public class TransactionStatusNames
    {
        public const string Authorised = "AUTHORISED";
        public const string Deleted = "DELETED";

        /// <summary>
        /// A null or empty input skips the switch and throws, as does any other status name.
        /// "deleted" returns DELETED.
        /// </summary>
        public static BankTransaction.StatusEnum ToEnum(string input_value)
        {
            if (string.IsNullOrEmpty(input_value) == false)
            {
                switch (input_value.ToUpper())
                {
                    case Authorised:
                        return BankTransaction.StatusEnum.AUTHORISED;
                    case Deleted:
                        return BankTransaction.StatusEnum.DELETED;
                    default:
                        break;
                }
            }
            throw new Exception("Unknown transaction status name: " + input_value);
        }
    }
}
