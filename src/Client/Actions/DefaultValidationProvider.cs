/*
 * Checks values against Xero data by running a user-written lookup query and deciding validity
 * from whether any records come back. SettingDefinitions declares the settings that ValidateValues
 * later reads back by the same keys: lookup type, query, validation mode, caching flag and unit
 * decimal places. ValidateValues builds an API client, substitutes placeholders into the query,
 * and blocks on LookupItemsAsync. LookupItemsAsync maps the lookup type to one client call. The
 * validation mode then turns "found something" into a pass or a fail.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Xero.Library;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Xero.Client.Actions
{
    [ActionDescriptor("", "")]
    internal class DefaultValidationProvider : IValidation
    {
        // Setting keys
        private const string LOOKUP_TYPE = "LookupType";

        private const string LOOKUP_QUERY = "LookupQuery";
        private const string VALIDATION_MODE = "ValidationMode";
        private const string USE_CACHING = "UseCaching";

        // Valid lookup types
        private const string ACCOUNT = "Account";

        private const string CONTACT = "Contact";
        private const string CURRENCY = "Currency";
        private const string INVENTORY_ITEM = "Inventory Item";
        private const string INVOICE = "Invoice";
        private const string PURCHASE_ORDER = "Purchase Order";
        private const string TAX_RATE = "Tax Rate";
        private const string TRACKING_CATEGORY = "Tracking Category";
        private const string TRACKING_CATEGORY_OPTION = "Tracking Category Option";

        private readonly Connector _connector;

        /// <summary>
        /// Offered as the choices of the Lookup Type list, and each entry has a matching case in
        /// LookupItemsAsync; a type added here without a case there falls to that switch's default
        /// and throws.
        /// </summary>
        private readonly string[] LOOKUP_TYPES = new[] { ACCOUNT, CONTACT, CURRENCY, INVENTORY_ITEM, INVOICE, PURCHASE_ORDER, TAX_RATE, TRACKING_CATEGORY, TRACKING_CATEGORY_OPTION };

        internal DefaultValidationProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // Builds the Validation Mode choices from the Description attributes of
            // ValidationModes, so the stored setting holds the description text, such as "Fail
            // When Exists", rather than the enum name.
            var validation_modes = Enum.GetValues(typeof(ValidationModes))
                .Cast<ValidationModes>()
                .Select(i => i.GetDescription())
                .ToArray();

            // Read-only in the editor and defaulting to Account, so the type normally stays
            // Account unless the value is set some other way.
            setting_definitions.AddListSetting(
                setting_key: LOOKUP_TYPE,
                setting_caption: "Lookup Type",
                hint: "Select the type of lookup to perform",
                display_mode: ConnectorEditModes.ReadOnly,
                setting_value: ACCOUNT,
                possible_list_values: LOOKUP_TYPES);

            setting_definitions.AddTextSetting(
                setting_key: LOOKUP_QUERY,
                setting_caption: "Lookup Query",
                default_or_current_value: string.Empty,
                hint: "Specify a LINQ Where clause to be used to find one or more objects of the specified lookup type. The following query can be used to lookup a supplier by ABN where Field1 contains the ABN number: \"TaxNumber != NULL and TaxNumber.Replace(\" \",\"\") = \"<<F1>>\"\".");
            setting_definitions.AddListSetting(
                setting_key: VALIDATION_MODE,
                setting_caption: "Validation Mode",
                hint: "The validation mode to apply based on the lookup results",
                display_mode: ConnectorEditModes.ReadOnly,
                setting_value: ValidationModes.SuccessWhenExists.GetDescription(),
                possible_list_values: validation_modes
                );
            setting_definitions.AddCheckBoxSetting(
                setting_key: USE_CACHING,
                setting_caption: "Use Caching",
                checked_value: "true",
                unchecked_value: "false",
                default_state: true,
                hint: "Check this to cache data from the server to limit the number of API transactions"
                );
            // Registers the shared unit-decimal-places setting that ValidateValues reads back and
            // passes to the item and invoice lookups.
            UnitDecimalPlaces.AddSetting(setting_definitions);
            return true;
        }

        public ActionResult ValidateValues(IContext context, ISettings connection_settings, ISettings validation_settings, IEnumerable<string> values_to_validate, IList<string> validation_errors, out bool is_valid)
        {
            // Gives the out parameter a value before any early return, so every failure path
            // reports invalid.
            is_valid = false;
            try
            {
                // When no client can be created, the method returns Failure and leaves is_valid
                // false.
                if (!_connector.CreateApiClient(context, connection_settings, out var client))
                {
                    return ActionResult.Failure;
                }

                var lookup_type = validation_settings[LOOKUP_TYPE].Value;
                // Placeholders such as <<F1>> from the hint are substituted here, before the blank
                // check below.
                var lookup_query = context.ReplacePlaceholders(validation_settings[LOOKUP_QUERY].Value);
                var use_cache = validation_settings[USE_CACHING].Checked;
                // Converts the stored description text back into a ValidationModes value.
                var validation_mode = validation_settings[VALIDATION_MODE].Value.GetValue<ValidationModes>();

                var unit_decimal_places = UnitDecimalPlaces.GetValue(validation_settings);

                // The check runs after substitution, so a query that is empty once placeholders
                // are replaced is also rejected.
                if (string.IsNullOrEmpty(lookup_query))
                {
                    context.LogDebugMessage(Sdk.Core.LogLevel.Warning, "Validation lookup must not be blank");
                    validation_errors.Add("Validation lookup must not be blank");
                    return ActionResult.Failure;
                }

                context.LogDebugMessage(Sdk.Core.LogLevel.Information, "Executing validation lookup");

                // Blocks on the async lookup because this method is synchronous.
                var items = LookupItemsAsync(context, client, lookup_type, lookup_query, use_cache, unit_decimal_places).GetAwaiter().GetResult();

                // ActionResult reports whether the lookup ran; is_valid carries the verdict. For
                // example, if a query matches two contacts, FailWhenExists gives is_valid false
                // and SuccessWhenExists gives true, and both return Success.
                if (validation_mode == ValidationModes.FailWhenExists)
                {
                    is_valid = !items.NonNull().Any();
                    return ActionResult.Success;
                }

                // Any mode other than FailWhenExists is treated as Success When Exists.
                is_valid = items.NonNull().Any();

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                // Catches errors from the client calls and from an unknown lookup type. They are
                // logged for the user and returned as Failure, with is_valid still false.
                context.LogException(Sdk.Core.LogLevel.Error, e, false);
                context.LogUserErrorMessage("ValidateValues Ex: " + e.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Sends the same query, the literal 1 and the caching flag to whichever client getter
        /// matches the lookup type. Only the inventory item and invoice getters also receive
        /// unit_decimal_places.
        /// </summary>
        private static async Task<IEnumerable<object>> LookupItemsAsync(IContext context, XeroClient client, string lookup_type, string lookup_query, bool use_cache, int? unit_decimal_places)
        {
            context.LogDebugMessage(Sdk.Core.LogLevel.Information, $"Executing query: {lookup_query}");
            IEnumerable<object> results;

            switch (lookup_type)
            {
                // Listed first but only reached when no case matches. An unrecognised type throws,
                // and ValidateValues catches that as a failure.
                default: throw new ArgumentException($"Invalid lookup type '{lookup_type}'");
                case ACCOUNT: results = await client.GetAccountsAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
                case CONTACT: results = await client.GetContactsAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
                case CURRENCY: results = await client.GetCurrenciesAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
                case INVENTORY_ITEM: results = await client.GetItemsAsync(lookup_query, 1, use_cache, unit_decimal_places).ConfigureAwait(false); break;
                case INVOICE: results = await client.GetInvoicesAsync(lookup_query, 1, use_cache, unit_decimal_places).ConfigureAwait(false); break;
                case PURCHASE_ORDER: results = await client.GetPurchaseOrdersAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
                case TAX_RATE: results = await client.GetTaxRatesAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
                case TRACKING_CATEGORY: results = await client.GetTrackingCategoriesAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
                case TRACKING_CATEGORY_OPTION: results = await client.GetTrackingCategoryOptionsAsync(lookup_query, 1, use_cache).ConfigureAwait(false); break;
            }
            // The logged count is taken after NonNull, the same filter ValidateValues applies
            // before Any, so the log agrees with the verdict.
            context.LogDebugMessage(Sdk.Core.LogLevel.Information, $"Search returned {results.NonNull().Count()} result(s)");

            return results;
        }

        /// <summary>
        /// The order of members sets the order of the Validation Mode choices, and the Description
        /// text is what gets stored and parsed back.
        /// </summary>
        private enum ValidationModes
        {
            [Description("Success When Exists")]
            SuccessWhenExists,

            [Description("Fail When Exists")]
            FailWhenExists,
        }
    }
}
