/*
 * Extends the SDK session data with a per-tenant cache dictionary that starts empty and cannot be
 * replaced, because the property has no setter.
 */
using System;
using System.Collections.Generic;
using PriraTor.Connectors.Sdk.Cache;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.Xero.Client
{
    public class SessionData : Sdk.OAuth.SessionData
    {
        public SessionData(OAuthClient client, Token token = null) : base(client, token)
        {
            Cache = new Dictionary<Guid, CacheManager>();
        }

        public Dictionary<Guid, CacheManager> Cache { get; }
    }
}
