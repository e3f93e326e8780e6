/*
 * Holds the full-access and read-only OAuth scope strings for assets.
 */
namespace PriraTor.Connectors.Xero.Library
{
	public static class AssetsApiScopes
	{
		public const string ASSETS = "assets";
		public const string ASSETS_READ = "assets.read";
	}
}
