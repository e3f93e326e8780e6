/*
 * Creates Xero contacts and reads the tenant's organisations. Each call hands InvokeAsync a lambda
 * that calls the Xero accounting API with the access token and tenant ID it is given. Contact
 * creation turns any exception into a failed ApiResult, while the organisation read lets
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Core;
using Xero.NetStandard.OAuth2.Model.Accounting;
using System.Windows.Forms;
using PriraTor.Connectors.Xero.Library.Extensions;

namespace PriraTor.Connectors.Xero.Library
{
    /// <summary>
    /// Xero client wrapper around REST calls
    /// </summary>
    internal partial class XeroClient
    {
        #region Contacts Endpoint

        /// <summary>
        /// Create new contact in Xero
        /// </summary>
        /// <param name="item">Contact item</param>
        /// <returns>Result of API call</returns>
        public async Task<ApiResult<Contact>> CreateContactAsync(Contact item)
        {
            try
            {
                // The create call takes a Contacts collection, so the single contact is wrapped in
                // a one-item list.
                var request = new Contacts() { _Contacts = new List<Contact>() { item } };

                var result = await InvokeAsync<Contacts>((api, options) =>
                {
                    return api.CreateContactsAsyncWithHttpInfo(options.AccessToken, options.TenantId, request);

                }).ConfigureAwait(false);

                // Only the first returned contact is kept; an empty or null list throws here and
                // is reported as a failure by the catch below.
                return new ApiResult<Contact>() { Succeeded = true, Value = result._Contacts.First() };
            }
            catch (Exception error)
            {
                _logger.LogException(LogLevel.ERROR, error, false);
                return new ApiResult<Contact>() { Succeeded = false, ErrorMessage = error.Message };
            }
        }

        #endregion

        #region Organisations Endpoint

        /// <summary>
        /// Nothing is caught here, so API errors reach the caller as exceptions.
        /// </summary>
        public async Task<List<Organisation>> GetOrganisationsAsync()
        {
            Organisations result = await InvokeAsync<Organisations>((api, options) =>
            {
                return api.GetOrganisationsAsyncWithHttpInfo(options.AccessToken, options.TenantId);

            }).ConfigureAwait(false);

            return result._Organisations;
        }

        #endregion


    }
}
