/*
 * Maps bank transaction type names to BankTransaction.TypeEnum members. The compound names carry
 * hyphens, but the enum member names drop them.
 */
using System;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Library.Model
{
    public class TransactionTypeNames
    {
        public const string Receive = "RECEIVE";
        public const string ReceiveOverpayment = "RECEIVE-OVERPAYMENT";
        public const string ReceivePrepayment = "RECEIVE-PREPAYMENT";
        public const string Spend = "SPEND";
        public const string SpendOverpayment = "SPEND-OVERPAYMENT";
        public const string SpendPrepayment = "SPEND-PREPAYMENT";
        public const string ReceiveTransfer = "RECEIVE-TRANSFER";
        public const string SpendTransfer = "SPEND-TRANSFER";

        /// <summary>
        /// The input is upper-cased and matched against the eight constants, so "receive-transfer"
        /// becomes "RECEIVE-TRANSFER" and returns RECEIVETRANSFER. The hyphen is required:
        /// "RECEIVETRANSFER" or "RECEIVE TRANSFER" is not matched and throws, as do null and empty
        /// input.
        /// </summary>
        public static BankTransaction.TypeEnum ToEnum(string input_value)
        {
            if (string.IsNullOrEmpty(input_value) == false)
            {
                switch (input_value.ToUpper())
                {
                    case Receive:
                        return BankTransaction.TypeEnum.RECEIVE;
                    case ReceiveOverpayment:
                        return BankTransaction.TypeEnum.RECEIVEOVERPAYMENT;
                    case ReceivePrepayment:
                        return BankTransaction.TypeEnum.RECEIVEPREPAYMENT;
                    case ReceiveTransfer:
                        return BankTransaction.TypeEnum.RECEIVETRANSFER;
                    case Spend:
                        return BankTransaction.TypeEnum.SPEND;
                    case SpendOverpayment:
                        return BankTransaction.TypeEnum.SPENDOVERPAYMENT;
                    case SpendPrepayment:
                        return BankTransaction.TypeEnum.SPENDPREPAYMENT;
                    case SpendTransfer:
                        return BankTransaction.TypeEnum.SPENDTRANSFER;
                    default:
                        break;
                }
            }
            // Reached by every input the switch does not return for; the message shows the input
            // as it was passed in.
            throw new Exception("Unknown transaction type name: " + input_value);
        }
    }
}
