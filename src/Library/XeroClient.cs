/*
 * Wraps Xero accounting API reads and writes for one tenant. Each Get method builds a fetch lambda
 * and hands it to QueryItemsWithCaching; the lambda calls the API through InvokeAsync or, for
 * contacts, invoices and purchase orders, through InvokeWithPagingAsync. That helper either runs
 * the lambda directly with the caller's where clause and limit, or, when use_cache is set, keeps a
 * full unfiltered list in the session's per-tenant cache and filters and trims it in memory. Every
 * Upload method logs any exception and returns a failed ApiResult instead of throwing, so callers
 * must check Succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Cache;
using System.Linq.Dynamic;
using Xero.NetStandard.OAuth2.Model.Accounting;
using IO = System.IO;
using PriraTor.Connectors.Xero.Library.Extensions;

namespace PriraTor.Connectors.Xero.Library
{
    /// <summary>
    /// Xero client wrapper around REST calls
    /// </summary>
    internal partial class XeroClient : XeroClientBase
    {
        /// <summary>
        /// Minutes given, through TimeSpan.FromMinutes, as the CacheLifetime of each MemoryCache
        /// that QueryItemsWithCaching registers.
        /// </summary>
        private static readonly int CACHE_LIFETIME = 30; // number of minutes

        /// <summary>
        /// Shape of the per-entity fetch that QueryItemsWithCaching runs: it takes a where clause,
        /// which may be empty, and a result limit where 0 or less means no limit, and returns the
        /// items.
        /// </summary>
        private delegate Task<List<T>> QueryItemsDelegate<T>(string linq_where_clause, int max_results);

        public XeroClient(ILogger logger, IXeroSession session, Guid tenant_id)
            : base(logger, session, tenant_id)
        {
        }

        #region Contacts Operations

        /// <summary>
        /// Contacts are paged, so the limit is passed into InvokeWithPagingAsync instead of being
        /// applied with Take afterwards, as the single-call entities do.
        /// </summary>
        public Task<List<Contact>> GetContactsAsync(string linq_where_clause = "", int max_results = 0, bool use_cache = false)
        {
            return QueryItemsWithCaching<Contact>(nameof(Contacts), async (local_where_clause, local_max_results) =>
            {
                return await InvokeWithPagingAsync<Contacts, Contact>((api, options) =>
                {
                    // The page number comes from the options that InvokeWithPagingAsync supplies
                    // each time it runs this lambda.
                    return api.GetContactsAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty(), page: options.Page);
                }, page_result => page_result._Contacts, local_max_results).ConfigureAwait(false);

            }, linq_where_clause, max_results, use_cache);
        }

        #endregion

        #region Account Operations

        /// <summary>
        /// Accounts come back from a single call, so any limit is applied to the response with
        /// Take.
        /// </summary>
        public Task<List<Account>> GetAccountsAsync(string linq_where_clause = "", int max_results = 0, bool use_cache = false)
        {
            return QueryItemsWithCaching<Account>(nameof(Accounts), async (local_where_clause, local_max_results) =>
            {
                Accounts result = await InvokeAsync<Accounts>((api, options) =>
                {
                    return api.GetAccountsAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty());
                }).ConfigureAwait(false);

                // A positive limit keeps the first N accounts; for example, a limit of 3 on 40
                // returned leaves 3. A limit of 0 or less returns the full list, and a null list
                // stays null through the ?. chain.
                return (local_max_results > 0 ? result._Accounts?.Take(local_max_results)?.ToList() : result._Accounts);
            }, linq_where_clause, max_results, use_cache);
        }

        #endregion

        #region Item Operations

        /// <summary>
        /// unit_decimal_places is captured by the fetch lambda. With use_cache, the cache built on
        /// the first call keeps that call's lambda, so later cached calls get items fetched with
        /// the first call's value.
        /// </summary>
        public Task<List<Item>> GetItemsAsync(string linq_where_clause = "", int max_results = 0, bool use_cache = false, int? unit_decimal_places = null)
        {
            return QueryItemsWithCaching<Item>(nameof(Items), async (local_where_clause, local_max_results) =>
            {
                Items result = await InvokeAsync<Items>((api, options) =>
                {
                    return api.GetItemsAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty(), unitdp: unit_decimal_places);

                }).ConfigureAwait(false);

                return (local_max_results > 0 ? result._Items?.Take(local_max_results)?.ToList() : result._Items);

            }, linq_where_clause, max_results, use_cache);
        }

        #endregion

        #region Currency Operations

        /// <summary>
        /// Same single-call pattern as accounts: fetch once, then trim with Take when a positive
        /// limit is given.
        /// </summary>
        public Task<List<Currency>> GetCurrenciesAsync(string linq_where_clause = "", int max_results = 0, bool use_cache = false)
        {
            return QueryItemsWithCaching<Currency>(nameof(Currencies), async (local_where_clause, local_max_results) =>
            {
                Currencies result = await InvokeAsync<Currencies>((api, options) =>
                {
                    return api.GetCurrenciesAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty());

                }).ConfigureAwait(false);

                return (local_max_results > 0 ? result._Currencies?.Take(local_max_results)?.ToList() : result._Currencies);

            }, linq_where_clause, max_results, use_cache);
        }

        #endregion

        #region Tax Rate Operations

        /// <summary>
        /// Tax rates follow the same single-call, trim-afterwards pattern.
        /// </summary>
        public Task<List<TaxRate>> GetTaxRatesAsync(string linq_where_clause = "", int max_results = 0, bool use_cache = false)
        {
            return QueryItemsWithCaching<TaxRate>(nameof(TaxRates), async (local_where_clause, local_max_results) =>
            {
                TaxRates result = await InvokeAsync<TaxRates>((api, options) =>
                {
                    return api.GetTaxRatesAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty());

                }).ConfigureAwait(false);

                return (local_max_results > 0 ? result._TaxRates?.Take(local_max_results)?.ToList() : result._TaxRates);

            }, linq_where_clause, max_results, use_cache);
        }

        #endregion

        #region Tracking Category Operations

        /// <summary>
        /// Unlike most Get methods here, every parameter is required.
        /// </summary>
        public Task<List<TrackingCategory>> GetTrackingCategoriesAsync(string linq_where_clause, int max_results, bool use_cache)
        {
            return QueryItemsWithCaching<TrackingCategory>(nameof(TrackingCategories), async (local_where_clause, local_max_results) =>
            {
                TrackingCategories result = await InvokeAsync<TrackingCategories>((api, options) =>
                {
                    return api.GetTrackingCategoriesAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty());

                }).ConfigureAwait(false);

                return (local_max_results > 0 ? result._TrackingCategories?.Take(local_max_results)?.ToList() : result._TrackingCategories);

            }, linq_where_clause, max_results, use_cache);
        }

        public async Task<List<TrackingOption>> GetTrackingCategoryOptionsAsync(string linq_where_clause, int max_results, bool use_cache)
        {
            // Categories are fetched with no limit, so that max_results counts the flattened
            // options. With a limit of 5 and two categories of 4 options each, all 8 options are
            // gathered and the first 5 returned.
            var query = (await GetTrackingCategoriesAsync(linq_where_clause, 0, use_cache)
                .ConfigureAwait(false))
                .SelectMany(category => category.Options);

            // A limit of 0 or less returns every option from every matching category.
            return max_results > 0 ? query?.Take(max_results)?.ToList() : query?.ToList();
        }

        #endregion

        #region Invoice Operations

        /// <summary>
        /// Invoices are paged like contacts, and unitdp is sent on each page request. As with
        /// items, a cache built on the first cached call keeps that call's unit_decimal_places.
        /// </summary>
        public Task<List<Invoice>> GetInvoicesAsync(string linq_where_clause, int max_results, bool use_cache, int? unit_decimal_places)
        {
            return QueryItemsWithCaching<Invoice>(nameof(Invoices), async (local_where_clause, local_max_results) =>
            {
                return await InvokeWithPagingAsync<Invoices, Invoice>((api, options) =>
                {
                    return api.GetInvoicesAsyncWithHttpInfo(options.AccessToken, options.TenantId, where: local_where_clause.NullIfEmpty(), page: options.Page, unitdp: unit_decimal_places);

                }, page_result => page_result._Invoices, local_max_results).ConfigureAwait(false);

            }, linq_where_clause, max_results, use_cache);
        }

        /// <summary>
        /// Reads the whole file into memory and attaches it to the invoice under its bare file
        /// name. A missing or unreadable file throws inside the try and comes back as a failed
        /// ApiResult, just as an API error does.
        /// </summary>
        public async Task<ApiResult> UploadInvoiceAttachmentAsync(Guid invoice_id, string file_path)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, String.Format("Uploading invoice attachment: InvoiceId={0} File={1}", invoice_id, file_path));

                string file_name = IO.Path.GetFileName(file_path);
                byte[] file_content = IO.File.ReadAllBytes(file_path);

                await InvokeAsync<Attachments>((api, options) =>
                {
                    return api.CreateInvoiceAttachmentByFileNameAsyncWithHttpInfo(options.AccessToken, options.TenantId, invoice_id, file_name, file_content, false);

                }).ConfigureAwait(false);

                return new ApiResult() { Succeeded = true };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Same flow as the invoice attachment upload, but the file is attached to a credit note.
        /// </summary>
        public async Task<ApiResult> UploadCreditNoteAttachmentAsync(Guid credit_note_id, string file_path)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, String.Format("Uploading invoice attachment: CreditNoteId={0} File={1}", credit_note_id, file_path));

                string file_name = IO.Path.GetFileName(file_path);
                byte[] file_content = IO.File.ReadAllBytes(file_path);

                await InvokeAsync<Attachments>((api, options) =>
                {
                    return api.CreateCreditNoteAttachmentByFileNameAsyncWithHttpInfo(options.AccessToken, options.TenantId, credit_note_id, file_name, file_content, false);

                }).ConfigureAwait(false);

                return new ApiResult() { Succeeded = true };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Same flow for a bank transaction; UploadTransactionWithAttachmentAsync makes this same
        /// attachment call after creating the transaction.
        /// </summary>
        public async Task<ApiResult> UploadBankTransactionAttachmentAsync(Guid bank_transaction_id, string file_path)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, String.Format("Uploading invoice attachment: BankTransactionId={0} File={1}", bank_transaction_id, file_path));

                string file_name = IO.Path.GetFileName(file_path);
                byte[] file_content = IO.File.ReadAllBytes(file_path);

                await InvokeAsync<Attachments>((api, options) =>
                {
                    return api.CreateBankTransactionAttachmentByFileNameAsyncWithHttpInfo(options.AccessToken, options.TenantId, bank_transaction_id, file_name, file_content);

                }).ConfigureAwait(false);

                return new ApiResult() { Succeeded = true };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Posts one invoice wrapped in an Invoices collection and returns the first invoice in the
        /// response. An empty response list makes First throw, which is reported as a failure.
        /// </summary>
        public async Task<ApiResult<Invoice>> UploadInvoiceAsync(Invoice invoice, int? unit_decimal_places)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, "Uploading invoice entry");

                var post_request = new Invoices() { _Invoices = new List<Invoice> { invoice } };

                Invoices response = await InvokeAsync<Invoices>((api, options) =>
                {
                    return api.CreateInvoicesAsyncWithHttpInfo(options.AccessToken, options.TenantId, post_request, null, unit_decimal_places);

                }).ConfigureAwait(false);

                return new ApiResult<Invoice>() { Succeeded = true, Value = response._Invoices.First() };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult<Invoice>() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Same single-item post pattern as invoices, with unit_decimal_places forwarded to the
        /// create call.
        /// </summary>
        public async Task<ApiResult<BankTransaction>> UploadTransactionAsync(BankTransaction bank_transaction, int? unit_decimal_places)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, "Uploading transaction entry");

                var post_request = new BankTransactions() { _BankTransactions = new List<BankTransaction> { bank_transaction } };

                BankTransactions response = await InvokeAsync<BankTransactions>((api, options) =>
                {
                    return api.CreateBankTransactionsAsyncWithHttpInfo(options.AccessToken, options.TenantId, post_request, null, unit_decimal_places);

                }).ConfigureAwait(false);

                return new ApiResult<BankTransaction>() { Succeeded = true, Value = response._BankTransactions.First() };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult<BankTransaction>() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Creates the transaction first and attaches the file only if that succeeded.
        /// UploadTransactionAsync reports its own failures as a result instead of throwing, so a
        /// failed creation is returned as is and no attachment is tried.
        /// </summary>
        public async Task<ApiResult<BankTransaction>> UploadTransactionWithAttachmentAsync(
            BankTransaction bank_transaction, 
            string attachment_file_path,
            int? unit_decimal_places)
        {
            ApiResult<BankTransaction> transaction_result = null;
            try
            {
                transaction_result = await UploadTransactionAsync(bank_transaction, unit_decimal_places).ConfigureAwait(false);
                if (transaction_result.Succeeded)
                {
                    _logger.LogDebugMessage(LogLevel.INFO, "Uploading attachment: {0}", attachment_file_path);

                    // Uses the ID from the created transaction, falls back to the input's ID, and
                    // yields Guid.Empty when both are null.
                    var transaction_id = (transaction_result.Value?.BankTransactionID ?? bank_transaction.BankTransactionID).GetValueOrDefault();
                    var file_name = IO.Path.GetFileName(attachment_file_path);
                    var file_content = IO.File.ReadAllBytes(attachment_file_path);

                    await InvokeAsync<Attachments>((api, options) =>
                    {
                        return api.CreateBankTransactionAttachmentByFileNameAsyncWithHttpInfo(options.AccessToken, options.TenantId, transaction_id, file_name, file_content);

                    }).ConfigureAwait(false);
                }
                return transaction_result;    
            }
            catch (Exception error)
            {
                // If creation succeeded and the attachment step threw, the returned result keeps
                // Succeeded true and the created Value alongside the error message. Succeeded is
                // false only when no transaction result exists yet.
                _logger.LogException(LogLevel.ERROR, error, false);
                // the transaction exists once created, though its attachment failed
                return new ApiResult<BankTransaction>() { Succeeded = transaction_result?.Succeeded ?? false, Value = transaction_result?.Value, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Same single-item post pattern as invoices, wrapping the credit note in a CreditNotes
        /// collection.
        /// </summary>
        public async Task<ApiResult<CreditNote>> UploadCreditNoteAsync(CreditNote credit_note, int? unit_decimal_places)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, "Uploading credit note entry");

                var post_request = new CreditNotes() { _CreditNotes = new List<CreditNote> { credit_note } };

                CreditNotes response = await InvokeAsync<CreditNotes>((api, options) =>
                {
                    return api.CreateCreditNotesAsyncWithHttpInfo(options.AccessToken, options.TenantId, post_request, null, unit_decimal_places);

                }).ConfigureAwait(false);

                return new ApiResult<CreditNote>() { Succeeded = true, Value = response._CreditNotes.First() };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult<CreditNote>() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        /// <summary>
        /// Unlike the other uploads, the payment is sent on its own and not wrapped in a
        /// collection, yet the response is still read as a Payments list whose first entry is
        /// returned.
        /// </summary>
        public async Task<ApiResult<Payment>> UploadPaymentAsync(Payment payment)
        {
            try
            {
                _logger.LogDebugMessage(LogLevel.INFO, "Uploading payment entry");

                Payments response = await InvokeAsync<Payments>((api, options) =>
                {
                    return api.CreatePaymentAsyncWithHttpInfo(options.AccessToken, options.TenantId, payment);

                }).ConfigureAwait(false);

                return new ApiResult<Payment>() { Succeeded = true, Value = response._Payments.First() };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult<Payment>() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        #endregion

        #region Purchase Order Operations

        public Task<List<PurchaseOrder>> GetPurchaseOrdersAsync(string linq_where_clause, int max_results, bool use_cache)
        {
            return QueryItemsWithCaching<PurchaseOrder>(nameof(PurchaseOrders), async (local_where_clause, local_max_results) =>
            {
                // Xero's purchase orders call takes no where clause, so the orders are filtered here
                var result = await InvokeWithPagingAsync<PurchaseOrders, PurchaseOrder>((api, options) =>
                {
                    return api.GetPurchaseOrdersAsyncWithHttpInfo(options.AccessToken, options.TenantId, page: options.Page);

                }, page_result => page_result._PurchaseOrders, String.IsNullOrEmpty(local_where_clause) ? local_max_results : 0).ConfigureAwait(false);

                // With a where clause, paging was given limit 0, so the filter sees every order
                // before the limit is applied. For example, a clause matching 2 of 50 orders with
                // max_results 10 returns those 2. Without a clause, the limit went straight to the
                // paging call.
                if (!String.IsNullOrEmpty(local_where_clause))
                {
                    result = result.AsQueryable().Where(XeroUtility.FindMembers, local_where_clause).ToList();
                }
                // With a clause, this trims the filtered list; without one, it only re-trims what
                // paging already limited.
                return (local_max_results > 0 ? result.Take(local_max_results).ToList() : result);

            }, linq_where_clause, max_results, use_cache);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Generic caching functionality to return records
        /// </summary>
        /// <typeparam name="T">Type to query</typeparam>
        /// <param name="cache_name">Cache name to use</param>
        /// <param name="query_method">Query method to invoke to get items</param>
        /// <param name="linq_where_clause">Where clause to filter items by</param>
        /// <param name="max_results">Maximum number of results to return</param>
        /// <param name="use_cache">Flag to indicate if result should be read from cache</param>
        /// <returns>Results</returns>
        private async Task<List<T>> QueryItemsWithCaching<T>(string cache_name, QueryItemsDelegate<T> query_method, string linq_where_clause, int max_results, bool use_cache)
        {
            // Cached path: the cache holds the complete unfiltered list, and the where clause and
            // limit are applied here in memory on every call.
            if (use_cache)
            {
                CacheManager tenant_cache = _session.GetTenantCache(this.TenantId);

                // A cache is registered once per name in the tenant's cache. Its refresh delegate
                // is the query_method of the call that created it, and later calls' query_method
                // is ignored while that entry exists.
                if (!tenant_cache.Contains(cache_name))
                {
                    var new_cache = new MemoryCache<T>();
                    new_cache.CacheLifetime = TimeSpan.FromMinutes(CACHE_LIFETIME);
                    // The refresh delegate is synchronous, so it runs the fetch with an empty
                    // clause and no limit on a thread-pool task and blocks until the full list
                    // returns.
                    new_cache.RefreshMethod = delegate() { return Task.Run(() => query_method.Invoke("", 0)).GetAwaiter().GetResult(); };

                    _logger.LogDebugMessage(LogLevel.DEBUG, "Adding cache: {0}", cache_name);
                    tenant_cache.Add(cache_name, new_cache);
                }

                _logger.LogDebugMessage(LogLevel.INFO, "Getting cache items: {0}", cache_name);
                var items = tenant_cache.GetItems<T>(cache_name);

                if (!String.IsNullOrEmpty(linq_where_clause))
                {
                    _logger.LogDebugMessage(LogLevel.INFO, "Where clause = {0}", linq_where_clause);
                    // The clause is evaluated in memory as a dynamic LINQ string against the
                    // cached objects. On the uncached path the same string is sent to the Xero
                    // API's where parameter, so a clause must be valid in both forms.
                    items = items.AsQueryable().Where(XeroUtility.FindMembers, linq_where_clause).ToList();
                }
                // A limit of 0 or less returns every matching cached item.
                return (max_results > 0 ? items.Take(max_results).ToList() : items);
            }

            // Uncached path: the fetch gets the caller's clause and limit unchanged, so filtering
            // and limiting happen in the API call or inside the fetch lambda.
            return await query_method.Invoke(linq_where_clause, max_results).ConfigureAwait(false);
        }

        #endregion
    }
}
