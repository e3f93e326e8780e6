/*
 * Extends the OAuth session with the API's base address and a separate cache for each tenant id.
 */
using System;
using PriraTor.Connectors.Sdk.Cache;
using PriraTor.Connectors.Sdk.OAuth;

namespace PriraTor.Connectors.Xero.Library
{
	public interface IXeroSession : ISession
	{
		string ApiAddress { get; }

		CacheManager GetTenantCache(Guid tenant_id);
	}
}
