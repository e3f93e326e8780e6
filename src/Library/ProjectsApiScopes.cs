/*
 * Holds the full-access and read-only OAuth scope strings for projects.
 */
namespace PriraTor.Connectors.Xero.Library
{
	public static class ProjectsApiScopes
	{
		public const string PROJECTS = "projects";
		public const string PROJECTS_READ = "projects.read";
	}
}
