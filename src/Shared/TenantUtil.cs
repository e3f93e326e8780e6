using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Xero.Library;
using PriraTor.Connectors.Xero.Library.Model;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Xero.Shared
{
    public static class TenantUtil
    {
        /// <summary>
        /// Builds a list of tenant ids and names for every connection the session's token can
        /// reach. It fetches the token once, lists connections, then uses a client per connection
        /// to read that tenant's organisation name. A failure for one tenant is logged and that
        /// tenant is skipped, so the result can be shorter than the connection list. A failure
        /// while listing connections propagates to the caller.
        /// </summary>
        public static async Task<System.Collections.Generic.List<TenantNameAndId>> GetTenantNamesAndIds(ILogger logger, IXeroSession session)
        {
            logger.LogDebugMessage(LogLevel.Trace, "Getting connections list");

            // This token is used only for the connections request, while each client below is
            // given the session itself.
            var access_token = await session.GetTokenAsync().ConfigureAwait(false);

            var connections = await GetConnectionsAsync(session.ApiAddress, access_token).ConfigureAwait(false);

            var tenants = new System.Collections.Generic.List<TenantNameAndId>();

            foreach (var connection in connections)
            {
                try
                {
                    logger.LogDebugMessage(LogLevel.Trace, $"Getting organisation info for tenant id {connection.TenantId}");

                    var client = new XeroClient(logger, session, connection.TenantId);

                    var organisations = await client.GetOrganisationsAsync().ConfigureAwait(false);

                    // If no organisation comes back, indexing throws and the catch below logs it,
                    // leaving this tenant out.
                    tenants.Add(new TenantNameAndId
                    {
                        Id = connection.TenantId,
                        Name = organisations[0].Name
                    });
                }
                catch (System.Exception exception)
                {
                    logger.LogException(LogLevel.Error, exception);
                }
            }

            return tenants;
        }

        private static async Task<System.Collections.Generic.List<Library.Model.Tenant>> GetConnectionsAsync(string api_address, string access_token)
        {
            using (var http_client = new HttpClient())
            {
                http_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", access_token);

                using (var request_message = new HttpRequestMessage(HttpMethod.Get, api_address + "/connections"))
                {
                    var result = await http_client.SendAsync(request_message).ConfigureAwait(false);

                    var content = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Only 200 OK is deserialized, and any other status throws with the body as
                    // message, escaping the caller's loop since this call sits outside its try.
                    if (result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        return JsonConvert.DeserializeObject<System.Collections.Generic.List<Library.Model.Tenant>>(content);
                    }
                    else
                    {
                        throw new HttpRequestException(content);
                    }
                }
            }
        }
    }
}
