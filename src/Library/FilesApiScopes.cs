/*
 * Holds the full-access and read-only OAuth scope strings for files.
 */
namespace PriraTor.Connectors.Xero.Library
{
	public static class FilesApiScopes
	{
		public const string FILES = "files";
		public const string FILES_READ = "files.read";
	}
}
