/*
 * Groups an access token and tenant id as per-request settings.
 */
namespace PriraTor.Connectors.Xero.Library
{
    public class RequestOptions
    {
        public string AccessToken { get; set; }
        public string TenantId { get; set; }
    }
}
