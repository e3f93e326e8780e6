// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): the OAuth authorization code flow's endpoints.
using System;

namespace PriraTor.Connectors.Sdk.OAuth.Flows
{
    public class AuthorizationCodeFlow : IAuthorizationProvider
    {
        public Uri AuthorizationEndpointUri { get; set; }

        public Uri TokenEndpointUri { get; set; }
    }
}
