/*
 * Base for clients that call the Xero accounting API for one tenant. Subclasses pass request
 * delegates to InvokeAsync for a single call, or to InvokeWithPagingAsync for paged lists. Both
 * routes run through InvokeWithWaitRetryAsync, which takes an access token from the shared session
 * on each attempt and adds the tenant id. It retries after a 401 by invalidating the session, and
 * after a 429 by waiting out Retry-After.
 */
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Xero.NetStandard.OAuth2.Api;
using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Library
{
    public abstract class XeroClientBase
    {
        public XeroClientBase(ILogger logger, IXeroSession session, Guid tenant_id)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            // Runs before the API object is built and changes ServicePointManager for the whole
            // process, not only for this client.
            ConfigureTls();
            _accountingApi = new AccountingApi(session.ApiAddress + "/api.xro/2.0");
            TenantId = tenant_id;
        }

        public Guid TenantId { get; }

        protected delegate Task<ApiResponse<TPageResult>> PagedRequestDelegate<TPageResult>(AccountingApi api, PagedRequestOptions options);

        protected delegate Task<ApiResponse<TResult>> RequestDelegate<TResult>(AccountingApi api, RequestOptions options);

        /// <summary>
        /// Extracts the items of one page from a response. Returning null, or fewer than PAGE_SIZE
        /// items, ends the paging.
        /// </summary>
        protected delegate IReadOnlyList<TItem> UnpackPageResultDelegate<TPageResult, TItem>(TPageResult page_result);

        protected readonly ILogger _logger;

        protected readonly IXeroSession _session;

        protected Task<TResult> InvokeAsync<TResult>(RequestDelegate<TResult> request)
        {
            return Task.Run(async () => await InvokeWithWaitRetryAsync(request));
        }

        protected async Task<List<TItem>> InvokeWithPagingAsync<TPageResult, TItem>(
            PagedRequestDelegate<TPageResult> request,
            UnpackPageResultDelegate<TPageResult, TItem> unpack_result,
            int max_results)
        {
            List<TItem> results = new List<TItem>();
            int page = 1;
            bool has_more_results = true;
            while (has_more_results)
            {
                // A max_results of 0 means no limit. The check runs before each fetch, so paging
                // stops once enough items have arrived. A negative value exits before the first
                // request and returns an empty list.
                if ((max_results != 0) && (results.Count >= max_results))
                {
                    break;
                }
                // Adapts the paged delegate to the retry loop. Token and tenant come from each
                // attempt's options, and page is read from the enclosing variable, which is only
                // incremented after this await completes.
                var api_result = await Task.Run(
                    async () => await InvokeWithWaitRetryAsync(
                        (a, o) => request(a, new PagedRequestOptions
                        {
                            AccessToken = o.AccessToken,
                            TenantId = o.TenantId,
                            Page = page
                        })))
                    .ConfigureAwait(false);
                var page_results = unpack_result(api_result);
                if ((page_results != null) && page_results.Any())
                {
                    results.AddRange(page_results);
                }
                // A full page of 100 means another page may follow. With 250 items, the pages
                // return 100, 100 and 50, and paging stops after page 3. With exactly 200 items,
                // page 3 is still requested, comes back empty and ends the loop.
                has_more_results = (page_results != null) ? (page_results.Count == PAGE_SIZE) : false;
                page++;
            }
            // Trims the overshoot from the last page: with max_results 150, the loop stops after
            // page 2 holding 200 items and returns the first 150.
            if ((max_results > 0) && (results.Count > max_results))
            {
                return results.Take(max_results).ToList();
            }
            else
            {
                return results;
            }
        }

        private static bool IsSuccessStatusCode(HttpStatusCode status_code)
        {
            return (((int)status_code >= 200) && ((int)status_code <= 299));
        }

        private async Task<TResult> InvokeWithWaitRetryAsync<TResult>(RequestDelegate<TResult> request)
        {
            // retry_count is checked before it is incremented, so failures at counts 0 and 1 retry
            // and the third failed attempt throws. That allows at most three requests per call.
            int retry_count = 0;
            while (true)
            {
                // The token is fetched on every attempt, so a retry after Invalidate uses whatever
                // the session returns next.
                string access_token = await _session.GetTokenAsync().ConfigureAwait(false);
                var result = await request(_accountingApi, new RequestOptions
                {
                    AccessToken = access_token,
                    TenantId = TenantId.ToString("D")
                }).ConfigureAwait(false);
                if (IsSuccessStatusCode(result.StatusCode))
                {
                    return result.Data;
                }
                if (retry_count > 1)
                {
                    throw new Exception("Too many retry attempts");
                }
                retry_count++;
                if (result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _session.Invalidate();
                    continue;
                }
                else if (result.StatusCode == (HttpStatusCode)TOO_MANY_REQUESTS)
                {
                    int wait_seconds = GetRetryAfterSeconds(result);
                    // A server-requested wait above 30 seconds is treated as an error rather than
                    // waited out.
                    if (wait_seconds > 30)
                    {
                        throw new Exception("Retry after exceeds acceptable time limit");
                    }
                    var timer = Stopwatch.StartNew();
                    // Polls the stopwatch every 200 ms, so a 5-second wait takes about 25 delays
                    // and can overrun by up to one step.
                    while (timer.Elapsed.TotalSeconds < wait_seconds)
                    {
                        await Task.Delay(200);
                    }
                    continue;
                }
                // Any other non-success status fails at once with the response's error text,
                // without a retry.
                throw new Exception(result.ErrorText);
            }
        }

        /// <summary>
        /// Reads the first Retry-After value as whole seconds. A missing header, or a value that is
        /// not an integer such as an HTTP date, gives the default of 10.
        /// </summary>
        private static int GetRetryAfterSeconds(IApiResponse response)
        {
            if (response.Headers.TryGetValue("Retry-After", out var retry_header))
            {
                if (int.TryParse(retry_header?.FirstOrDefault(), out int retry_after))
                {
                    return retry_after;
                }
            }
            return 10;
        }

        private void ConfigureTls()
        {
            // Each protocol flag is OR-ed in only when it is missing, so protocols that were
            // already enabled stay enabled.
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls11) != SecurityProtocolType.Tls11)
            {
                _logger.LogDebugMessage(LogLevel.Debug, "Adding TLS 1.1 to allowed security protocols");
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls11;
            }
            if ((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != SecurityProtocolType.Tls12)
            {
                _logger.LogDebugMessage(LogLevel.Debug, "Adding TLS 1.2 to allowed security protocols");
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
            }
        }

        private readonly AccountingApi _accountingApi;

        private const int PAGE_SIZE = 100;

        private const int TOO_MANY_REQUESTS = 429;
    }
}
