/*
 * Turns a null or empty string into null and returns any other string unchanged.
 */
namespace PriraTor.Connectors.Xero.Library.Extensions
{
    static class StringExtensions
    {
        public static string NullIfEmpty(this string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
