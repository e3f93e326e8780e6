/*
 * Holds the fixed addresses for OAuth authorisation and for token requests.
 */
namespace PriraTor.Connectors.Xero.Library
{
	public static class OAuthEndpoints
	{
		public const string AUTHORISATION = "https://login.xero.com/identity/connect/authorize";
		public const string TOKEN = "https://identity.xero.com/connect/token";
	}
}
