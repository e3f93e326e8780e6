/*
 * Upper-case string constants for account class names; nothing here converts them to an enum.
 */
namespace PriraTor.Connectors.Xero.Library.Model
{
    public class AccountClassTypes
    {
        public const string Asset = "ASSET";
        public const string Equity = "EQUITY";
        public const string Expense = "EXPENSE";
        public const string Liability = "LIABILITY";
        public const string Revenue = "REVENUE";
    }
}
