/*
 * Points the SDK's authorization-code OAuth flow at Xero's login and identity servers. The
 * constructor sets both the authorize and token endpoints, so a new instance needs no further
 * endpoint setup.
 */
using PriraTor.Connectors.Sdk.OAuth.Flows;
using System;

namespace PriraTor.Connectors.Xero.Library
{
    // based on example come from link
    //  https://developer.xero.com/documentation/guides/oauth2/limited-apps
    //  https://developer.xero.com/documentation/oauth2/pkce-flow
    public class XeroAuthorizationCodeFlow : AuthorizationCodeFlow
    {
        public XeroAuthorizationCodeFlow()
        {
            AuthorizationEndpointUri = new Uri("https://login.xero.com/identity/connect/authorize");
            TokenEndpointUri = new Uri("https://identity.xero.com/connect/token");
        }
    }
}
