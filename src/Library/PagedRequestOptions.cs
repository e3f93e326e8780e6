/*
 * Adds a page number to the token and tenant request settings.
 */
namespace PriraTor.Connectors.Xero.Library
{
    public class PagedRequestOptions : RequestOptions
    {
        public int Page { get; set; }
    }
}
