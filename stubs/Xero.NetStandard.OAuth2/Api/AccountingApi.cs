// Replaces Xero's .NET SDK (Xero.NetStandard.OAuth2) for this project: the calls of Xero's Accounting API that the
// connector makes, each one HTTP request. Written for this project from Xero's public API documentation; not Xero's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace Xero.NetStandard.OAuth2.Api
{
    public class AccountingApi
    {
        private static readonly HttpClient _http = new HttpClient();

        private static readonly JsonSerializerSettings _json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly string _basePath;

        public AccountingApi()
            : this("https://api.xero.com/api.xro/2.0")
        {
        }

        public AccountingApi(string basePath)
        {
            _basePath = basePath.TrimEnd('/');
        }

        /// <summary>
        /// Takes only where and page. Xero's SDK method has more optional parameters and puts
        /// ifModifiedSince before where, so positional calls written for Xero's SDK do not line up
        /// with this stub.
        /// </summary>
        public Task<ApiResponse<Contacts>> GetContactsAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null, int? page = null)
        {
            return SendAsync<Contacts>(HttpMethod.Get, "Contacts", accessToken, xeroTenantId, null, ("where", where), ("page", page));
        }

        public Task<ApiResponse<Accounts>> GetAccountsAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null)
        {
            return SendAsync<Accounts>(HttpMethod.Get, "Accounts", accessToken, xeroTenantId, null, ("where", where));
        }

        public Task<ApiResponse<Items>> GetItemsAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null, int? unitdp = null)
        {
            return SendAsync<Items>(HttpMethod.Get, "Items", accessToken, xeroTenantId, null, ("where", where), ("unitdp", unitdp));
        }

        public Task<ApiResponse<Currencies>> GetCurrenciesAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null)
        {
            return SendAsync<Currencies>(HttpMethod.Get, "Currencies", accessToken, xeroTenantId, null, ("where", where));
        }

        public Task<ApiResponse<TaxRates>> GetTaxRatesAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null)
        {
            return SendAsync<TaxRates>(HttpMethod.Get, "TaxRates", accessToken, xeroTenantId, null, ("where", where));
        }

        public Task<ApiResponse<TrackingCategories>> GetTrackingCategoriesAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null)
        {
            return SendAsync<TrackingCategories>(HttpMethod.Get, "TrackingCategories", accessToken, xeroTenantId, null, ("where", where));
        }

        public Task<ApiResponse<Invoices>> GetInvoicesAsyncWithHttpInfo(string accessToken, string xeroTenantId, string where = null, int? page = null, int? unitdp = null)
        {
            return SendAsync<Invoices>(HttpMethod.Get, "Invoices", accessToken, xeroTenantId, null, ("where", where), ("page", page), ("unitdp", unitdp));
        }

        public Task<ApiResponse<PurchaseOrders>> GetPurchaseOrdersAsyncWithHttpInfo(string accessToken, string xeroTenantId, int? page = null)
        {
            return SendAsync<PurchaseOrders>(HttpMethod.Get, "PurchaseOrders", accessToken, xeroTenantId, null, ("page", page));
        }

        public Task<ApiResponse<Organisations>> GetOrganisationsAsyncWithHttpInfo(string accessToken, string xeroTenantId)
        {
            return SendAsync<Organisations>(HttpMethod.Get, "Organisation", accessToken, xeroTenantId, null);
        }

        public Task<ApiResponse<Contacts>> CreateContactsAsyncWithHttpInfo(string accessToken, string xeroTenantId, Contacts contacts)
        {
            return SendAsync<Contacts>(HttpMethod.Put, "Contacts", accessToken, xeroTenantId, Json(contacts));
        }

        public Task<ApiResponse<Invoices>> CreateInvoicesAsyncWithHttpInfo(string accessToken, string xeroTenantId, Invoices invoices, bool? summarizeErrors = null, int? unitdp = null)
        {
            return SendAsync<Invoices>(HttpMethod.Put, "Invoices", accessToken, xeroTenantId, Json(invoices), ("summarizeErrors", summarizeErrors), ("unitdp", unitdp));
        }

        public Task<ApiResponse<BankTransactions>> CreateBankTransactionsAsyncWithHttpInfo(string accessToken, string xeroTenantId, BankTransactions bankTransactions, bool? summarizeErrors = null, int? unitdp = null)
        {
            return SendAsync<BankTransactions>(HttpMethod.Put, "BankTransactions", accessToken, xeroTenantId, Json(bankTransactions), ("summarizeErrors", summarizeErrors), ("unitdp", unitdp));
        }

        public Task<ApiResponse<CreditNotes>> CreateCreditNotesAsyncWithHttpInfo(string accessToken, string xeroTenantId, CreditNotes creditNotes, bool? summarizeErrors = null, int? unitdp = null)
        {
            return SendAsync<CreditNotes>(HttpMethod.Put, "CreditNotes", accessToken, xeroTenantId, Json(creditNotes), ("summarizeErrors", summarizeErrors), ("unitdp", unitdp));
        }

        /// <summary>Xero takes a single payment object and answers with the Payments collection.</summary>
        public Task<ApiResponse<Payments>> CreatePaymentAsyncWithHttpInfo(string accessToken, string xeroTenantId, Payment payment)
        {
            return SendAsync<Payments>(HttpMethod.Put, "Payments", accessToken, xeroTenantId, Json(payment));
        }

        public Task<ApiResponse<Attachments>> CreateInvoiceAttachmentByFileNameAsyncWithHttpInfo(string accessToken, string xeroTenantId, Guid invoiceID, string fileName, byte[] body, bool? includeOnline = null)
        {
            return SendAttachmentAsync("Invoices", invoiceID, fileName, body, accessToken, xeroTenantId, includeOnline);
        }

        public Task<ApiResponse<Attachments>> CreateCreditNoteAttachmentByFileNameAsyncWithHttpInfo(string accessToken, string xeroTenantId, Guid creditNoteID, string fileName, byte[] body, bool? includeOnline = null)
        {
            return SendAttachmentAsync("CreditNotes", creditNoteID, fileName, body, accessToken, xeroTenantId, includeOnline);
        }

        public Task<ApiResponse<Attachments>> CreateBankTransactionAttachmentByFileNameAsyncWithHttpInfo(string accessToken, string xeroTenantId, Guid bankTransactionID, string fileName, byte[] body)
        {
            return SendAttachmentAsync("BankTransactions", bankTransactionID, fileName, body, accessToken, xeroTenantId, null);
        }

        private static HttpContent Json(object body)
        {
            return new StringContent(JsonConvert.SerializeObject(body, _json), Encoding.UTF8, "application/json");
        }

        private Task<ApiResponse<Attachments>> SendAttachmentAsync(string endpoint, Guid id, string fileName, byte[] body, string accessToken, string xeroTenantId, bool? includeOnline)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            return SendAsync<Attachments>(HttpMethod.Put, endpoint + "/" + id.ToString("D") + "/Attachments/" + Uri.EscapeDataString(fileName),
                accessToken, xeroTenantId, content, ("IncludeOnline", includeOnline));
        }

        private async Task<ApiResponse<T>> SendAsync<T>(HttpMethod method, string path, string accessToken, string xeroTenantId, HttpContent content, params (string Name, object Value)[] query)
        {
            var query_string = string.Join("&", query.Where(q => q.Value != null)
                .Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value is bool flag ? (flag ? "true" : "false") : Convert.ToString(q.Value, CultureInfo.InvariantCulture))));
            var url = _basePath + "/" + path + (query_string.Length > 0 ? "?" + query_string : "");
            using (var request = new HttpRequestMessage(method, url) { Content = content })
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                request.Headers.Add("xero-tenant-id", xeroTenantId);
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using (var response = await _http.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var result = new ApiResponse<T>
                    {
                        StatusCode = response.StatusCode,
                        Headers = new Dictionary<string, IList<string>>(StringComparer.OrdinalIgnoreCase)
                    };
                    foreach (var header in response.Headers.Concat(response.Content.Headers))
                    {
                        result.Headers[header.Key] = header.Value.ToList();
                    }
                    // An error status does not throw here, unlike Xero's SDK, which raises an
                    // exception for error responses. The response is returned with Data left unset
                    // and ErrorText filled from GetErrorText, or else from the reason phrase, so
                    // callers must check StatusCode.
                    if (response.IsSuccessStatusCode)
                    {
                        result.Data = JsonConvert.DeserializeObject<T>(text, _json);
                    }
                    else
                    {
                        result.ErrorText = GetErrorText(text) ?? response.ReasonPhrase;
                    }
                    return result;
                }
            }
        }

        /// <summary>Xero's validation messages joined with "; ", else its Message, else the body as it came.</summary>
        private static string GetErrorText(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            try
            {
                var error = JToken.Parse(body) as JObject;
                var messages = error?.SelectTokens("Elements[*].ValidationErrors[*].Message").Select(m => (string)m).ToList();
                if (messages?.Count > 0)
                {
                    return string.Join("; ", messages);
                }
                return (string)error?["Message"] ?? body;
            }
            catch (JsonReaderException)
            {
                return body;
            }
        }
    }
}
