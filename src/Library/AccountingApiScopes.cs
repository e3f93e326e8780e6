/*
 * Holds the OAuth scope strings for the accounting API, where each full-access scope sits beside
 * its read-only form ending in ".read".
 */
namespace PriraTor.Connectors.Xero.Library
{
	public static class AccountingApiScopes
	{
		public const string TRANSACTIONS = "accounting.transactions";
		public const string TRANSACTIONS_READ = "accounting.transactions.read";
		/// <summary>
		/// Reports and journals have only a read-only scope here, with no full-access pair.
		/// </summary>
		public const string REPORTS_READ = "accounting.reports.read";
		public const string JOURNALS_READ = "accounting.journals.read";
		public const string SETTINGS = "accounting.settings";
		public const string SETTINGS_READ = "accounting.settings.read";
		public const string CONTACTS = "accounting.contacts";
		public const string CONTACTS_READ = "accounting.contacts.read";
		public const string ATTACHMENTS = "accounting.attachments";
		public const string ATTACHMENTS_READ = "accounting.attachments.read";
	}
}
