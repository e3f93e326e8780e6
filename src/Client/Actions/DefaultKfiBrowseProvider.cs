/*
 * Offers browse and lookup for fields whose values come from Xero accounting objects such as
 * accounts, contacts, invoices and tax rates. SettingDefinitions registers the per-field settings
 * and hooks OnBrowseSetting, which lets the user pick {Property} placeholders for the value
 * formats. ShowBrowseDialog and GetFieldValues each create an API client, turn the field settings
 * into a LookupSettings through ParseLookupParameters, and hand it to PerformFieldBrowseOrLookup.
 * That method runs the primary query, returns all items, or shows a search form, depending on the
 * settings. ReplaceValuesWithSelectedItems then writes the chosen objects into the caller's
 * display and hidden value lists through the format strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Xero.Forms;
using PriraTor.Connectors.Xero.Library;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Client.Actions
{
    [ActionDescriptor("", "Common")]
	internal class DefaultKfiBrowseProvider : IKfiBrowse
	{
		/// <summary>
		/// The descriptions are the list values offered for this setting in SettingDefinitions, and
		/// the same text is what ParseLookupParameters passes to GetValue; renaming a description
		/// changes which stored value maps to which member.
		/// </summary>
		private enum PrimaryQueryResultTypes
		{
			[Description("First Item")] FirstItem,
			[Description("All Items")] AllItems,
		}

		/// <summary>
		/// Ignore ends the lookup with empty results when the primary query finds nothing;
		/// ShowAvailableItems lets PerformFieldBrowseOrLookup fall through to a search over all
		/// items.
		/// </summary>
		private enum PrimaryQueryFallbackActions
		{
			[Description("Ignore")] Ignore,
			[Description("Show Available Items")] ShowAvailableItems,
		}

		/// <summary>
		/// KeepExisting returns at once when the field already has a value, ReplaceExisting runs
		/// the primary query anyway, and ShowAvailableItems skips the primary query and goes
		/// straight to the all-items path.
		/// </summary>
		private enum ExistingValueActions
		{
			[Description("Keep Existing")] KeepExisting,
			[Description("Replace Existing")] ReplaceExisting,
			[Description("Show Available Items")] ShowAvailableItems
		}

		/// <summary>
		/// These ids are the keys used both to define settings in SettingDefinitions and to read
		/// them back from kfi_field_settings, so each pair must match exactly.
		/// </summary>
		private const string BROWSE_MODE = "BrowseMode";
		private const string PRIMARY_QUERY = "PrimaryQuery";
		private const string PRIMARY_QUERY_RESULT_TYPE = "PrimaryQueryResultType";
		private const string PRIMARY_QUERY_FALLBACK_ACTION = "PrimaryQueryFallbackAction";
		private const string EXISTING_VALUE_ACTION = "ExistingValueAction";
		private const string DISPLAY_VALUE_FORMAT = "DisplayValueFormat";
		private const string HIDDEN_VALUE_FORMAT = "HiddenValueFormat";
		private const string DISPLAY_AS_LIST = "DisplayAsList";
		private const string USE_CACHING = "UseCaching";
		/// <summary>
		/// The two position settings are defined but set to Visible = false; they are passed to the
		/// forms as ISetting objects rather than read as values here.
		/// </summary>
		private const string SEARCH_FORM_POSITION = "SearchFormPosition"; // hidden
		private const string CONTACT_FORM_POSITION = "ContactFormPosition"; // hidden

		/// <summary>
		/// Each mode string is both a list value for BROWSE_MODE and a case label in
		/// OnBrowseSetting and ParseLookupParameters. A stored value matching no case leaves the
		/// lookup type, search method and columns null.
		/// </summary>
		private const string SELECT_ACCOUNT = "Select Account";
		private const string SELECT_CONTACT = "Select Contact";
		private const string SELECT_CURRENCY = "Select Currency";
		private const string SELECT_INVENTORY_ITEM = "Select Inventory Item";
		private const string SELECT_INVOICE = "Select Invoice";
		private const string SELECT_PURCHASE_ORDER = "Select Purchase Order";
		private const string SELECT_TAX_RATE = "Select Tax Rate";
		private const string SELECT_TRACKING_CATEGORY = "Select Tracking Category";
		private const string SELECT_TRACKING_CATEGORY_OPTION = "Select Tracking Category Options";

		/// <summary>
		/// Used only to create a fresh API client on each ShowBrowseDialog or GetFieldValues call.
		/// </summary>
		private Connector _connector;

		/// <summary>
		/// Order here is the order in which modes are offered in the Browse Mode list.
		/// </summary>
		private readonly string[] BROWSE_MODES = new string[]{
			SELECT_ACCOUNT,
			SELECT_CONTACT,
			SELECT_CURRENCY,
			SELECT_INVENTORY_ITEM,
			SELECT_INVOICE,
			SELECT_PURCHASE_ORDER,
			SELECT_TAX_RATE,
			SELECT_TRACKING_CATEGORY,
			SELECT_TRACKING_CATEGORY_OPTION
		};

		internal DefaultKfiBrowseProvider(Connector connector)
		{
			_connector = connector;
		}

		/// <summary>
		/// Each call adds another OnBrowseSetting subscription to the SettingBrowsing event of the
		/// passed settings object. The method always returns true.
		/// </summary>
		public bool SettingDefinitions(IContext context, ISettings setting_definitions)
		{
			// Projects each enum member to its Description text, so each list setting offers
			// exactly the strings that ParseLookupParameters later converts back.
			var query_types = Enum.GetValues(typeof(PrimaryQueryResultTypes)).Cast<PrimaryQueryResultTypes>().Select(i => i.GetDescription());
			var fallback_actions = Enum.GetValues(typeof(PrimaryQueryFallbackActions)).Cast<PrimaryQueryFallbackActions>().Select(i => i.GetDescription());
			var existing_value_actions = Enum.GetValues(typeof(ExistingValueActions)).Cast<ExistingValueActions>().Select(i => i.GetDescription());

			setting_definitions.AddListSetting(BROWSE_MODE, "Browse Mode", "Select the browse mode to use when F3 is pressed on this field",
				ConnectorEditModes.Normal,
				SELECT_ACCOUNT,
				BROWSE_MODES,
				string.Empty,
				string.Empty);

			// The query text may hold placeholders such as <<F1>>; ParseLookupParameters runs it
			// through context.ReplacePlaceholders before it is used as a where clause.
			setting_definitions.AddTextSetting(PRIMARY_QUERY, "Primary Query", "Specify a LINQ Where clause to be used to find one or more " +
				"objects of the specified lookup type. The following query can be used to lookup a supplier by ABN where Field1 contains the ABN number: " +
				"\"TaxNumber != NULL and TaxNumber.Replace(\" \",\"\") = \"<<F1>>\"\"." ,
				ConnectorTextBoxValidations.None,
				string.Empty,
				string.Empty,
				string.Empty);

			setting_definitions.AddListSetting(PRIMARY_QUERY_RESULT_TYPE, "Query Result Type", "Select return type for search results",
				ConnectorEditModes.Normal,
				PrimaryQueryResultTypes.FirstItem.GetDescription(),
				query_types,
				string.Empty,
				string.Empty);

			setting_definitions.AddListSetting(PRIMARY_QUERY_FALLBACK_ACTION, "Query Fallback Action", "Select fallback action to use when primary query has no results",
				ConnectorEditModes.Normal,
				PrimaryQueryFallbackActions.Ignore.GetDescription(),
				fallback_actions,
				string.Empty,
				string.Empty);

			setting_definitions.AddListSetting(EXISTING_VALUE_ACTION, "Existing Value Action", "Select action to use when field already has a value",
				ConnectorEditModes.Normal,
				ExistingValueActions.KeepExisting.GetDescription(),
				existing_value_actions,
				string.Empty,
				string.Empty);

			// When checked, GetKfiFieldType reports ListWithSearch and PerformFieldBrowseOrLookup
			// returns results straight into the field instead of opening the search form.
			setting_definitions.AddCheckBoxSetting(DISPLAY_AS_LIST, "Display As List", "Display search results in a drop down list, or leave unchecked to display in search form (default)",
				"true",
				"false",
				false,
				string.Empty,
				string.Empty);

			// The default {Code} suits modes whose objects have a Code property; the user must
			// change it for other modes such as contacts.
			setting_definitions.AddTextSetting(DISPLAY_VALUE_FORMAT, "Display Value Format", "Specify the format to use for the display value returned from the selected item (ie. \"AccountNo:{Code}\")",
				ConnectorTextBoxValidations.None,
				"{Code}",
				string.Empty,
				string.Empty);

			// An empty output format makes FieldReturnsHiddenData report false, and
			// ReplaceValuesWithSelectedItems then leaves hidden_values untouched.
			setting_definitions.AddTextSetting(HIDDEN_VALUE_FORMAT, "Output Value Format", "Specify the format to use for the output value returned from the selected item (ie. \"{ContactID}\")",
				ConnectorTextBoxValidations.None,
				string.Empty,
				string.Empty,
				string.Empty);

			setting_definitions.AddCheckBoxSetting(USE_CACHING, "Use Caching", "Check this to cache data from the server to limit the number of API transactions",
				"true",
				"false",
				true,
				string.Empty,
				string.Empty);

			// The decimal places setting is read back in ParseLookupParameters and passed only to
			// the item and invoice queries.
			UnitDecimalPlaces.AddSetting(setting_definitions);

			setting_definitions.AddTextSetting(SEARCH_FORM_POSITION, "Search Form Position", "",
				ConnectorTextBoxValidations.None,
				string.Empty,
				string.Empty,
				string.Empty);
			setting_definitions[SEARCH_FORM_POSITION].Visible = false;

			setting_definitions.AddTextSetting(CONTACT_FORM_POSITION, "Contact Form Position", "",
				ConnectorTextBoxValidations.None,
				string.Empty,
				string.Empty,
				string.Empty);
			setting_definitions[CONTACT_FORM_POSITION].Visible = false;

			// OnBrowseSetting acts only when one of the two format settings is browsed.
			setting_definitions.SettingBrowsing += OnBrowseSetting;

			return true;
		}

		/// <summary>
		/// Maps the current browse mode to a model type, lists its public instance properties as
		/// {Name} placeholders, and appends the user's picks to the setting value.
		/// </summary>
		private void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
		{
			try
			{
				// Browsing any other setting falls through and leaves the event untouched.
				if (e.CurrentSetting.Id == DISPLAY_VALUE_FORMAT || e.CurrentSetting.Id == HIDDEN_VALUE_FORMAT)
				{
					var browse_type = e.ActionSettings[BROWSE_MODE].Value;

					Type lookup_object = null;

					switch (browse_type)
					{
						case SELECT_ACCOUNT:
							lookup_object = typeof(Account);
							break;
						case SELECT_CONTACT:
							lookup_object = typeof(Contact);
							break;
						case SELECT_CURRENCY:
							lookup_object = typeof(Currency);
							break;
						case SELECT_INVENTORY_ITEM:
							lookup_object = typeof(Item);
							break;
						case SELECT_INVOICE:
							lookup_object = typeof(Invoice);
							break;
						case SELECT_PURCHASE_ORDER:
							lookup_object = typeof(PurchaseOrder);
							break;
						case SELECT_TAX_RATE:
							lookup_object = typeof(TaxRate);
							break;
						case SELECT_TRACKING_CATEGORY:
							lookup_object = typeof(TrackingCategory);
							break;
						case SELECT_TRACKING_CATEGORY_OPTION:
							lookup_object = typeof(TrackingOption);
							break;
					}

					// An unmatched browse mode leaves lookup_object null, so nothing is shown and
					// the event is neither changed nor cancelled.
					if (lookup_object != null)
					{
						e.Context.LogDebugMessage(LogLevel.Debug, "Getting object type properties using reflection");
						// DeclaredOnly limits the list to properties declared on the type itself,
						// so inherited properties are not offered.
						var type_properties = lookup_object.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public).Select(x => "{" + x.Name + "}");

						if (e.Context.FormTools.ShowChooseFromListForm("Object Properties", lookup_object.Name + " Placeholders", type_properties, null, true, out IEnumerable<string> selected_properties, null, e.Context.OwnerWindow) == ActionResult.Success)
						{
							// Picks are appended with no separator, so choosing Code and Name on
							// an existing value "A:" gives "A:{Code}{Name}".
							e.NewValue += string.Join("", selected_properties);
						}
						else
						{
							// Any result other than Success cancels the edit, so the existing
							// value stays as it was.
							e.Cancel = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged, shown to the user, and the edit is cancelled rather than
				// letting the exception reach the settings UI.
				e.Context.LogException(LogLevel.Error, ex, false);
				e.Context.LogUserErrorMessage(ex.Message);
				e.Cancel = true;
			}
		}

		public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
		{
			// Hidden data is reported whenever the output format is non-empty, matching the only
			// case in which ReplaceValuesWithSelectedItems writes hidden_values.
			returns_hidden_data = !string.IsNullOrEmpty(kfi_field_settings[HIDDEN_VALUE_FORMAT].Value);
			return ActionResult.Success;
		}

		public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
		{
			field_type = kfi_field_settings[DISPLAY_AS_LIST].Checked ? KfiFieldTypes.ListWithSearch : KfiFieldTypes.Text;
			return ActionResult.Success;
		}

		/// <summary>
		/// Same flow as GetFieldValues; the two differ only in the prefix of the error message.
		/// </summary>
		public ActionResult ShowBrowseDialog(IContext context,
				ISettings connection_settings,
				ISettings kfi_field_settings,
				List<string> display_values,
				List<string> hidden_values)
		{
			try
			{
				// If no client can be created, the method returns Failure before any settings are
				// parsed or lists changed.
				if (!_connector.CreateApiClient(context, connection_settings, out XeroClient client))
				{
					return ActionResult.Failure;
				}

				var lookup_parameters = ParseLookupParameters(context, kfi_field_settings, client);

				return PerformFieldBrowseOrLookup(context, client, lookup_parameters, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("ShowBrowseDialog Ex: " + ex.Message);
				return ActionResult.Failure;
			}
		}

		public ActionResult GetFieldValues(IContext context,
			ISettings connection_settings,
			ISettings kfi_field_settings,
			List<string> display_values,
			List<string> hidden_values)
		{
			try
			{
				if (!_connector.CreateApiClient(context, connection_settings, out XeroClient client))
				{
					return ActionResult.Failure;
				}

				var lookup_parameters = ParseLookupParameters(context, kfi_field_settings, client);

				return PerformFieldBrowseOrLookup(context, client, lookup_parameters, display_values, hidden_values);
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex, false);
				context.LogUserErrorMessage("GetFieldValues Ex: " + ex.Message);
				return ActionResult.Failure;
			}
		}

		/// <summary>
		/// Matches the shape of the client's Get*Async query methods: where clause, result limit
		/// and cache flag.
		/// </summary>
		private delegate Task<List<T>> SearchDelegate<T>(string linq_where_clause, int max_results, bool use_cache);

		/// <summary>
		/// Binds use_cache and casts each result to object, so search methods for any model type
		/// fit one Search_Form.SearchDelegate. ConfigureAwait(false) keeps the continuation off the
		/// caller's context, which PerformFieldBrowseOrLookup blocks on with GetResult.
		/// </summary>
		private static Search_Form.SearchDelegate WrapSearchDelegate<T>(SearchDelegate<T> generic_search_delegate, bool use_cache)
		{
			return new Search_Form.SearchDelegate(async (linq_where_clause, max_results) => {
				var search_results = await generic_search_delegate(linq_where_clause, max_results, use_cache).ConfigureAwait(false);
				return search_results.Cast<object>().ToList(); // converts list of T to a list of object
			});
		}
		/// <summary>
		/// Holds everything one browse or lookup needs. It is built fresh by ParseLookupParameters
		/// on each call.
		/// </summary>
		private class LookupSettings
		{
			public string Title { get; set; }
			public string PrimaryQuery { get; set; }
			public Search_Form.SearchDelegate SearchMethod { get; set; }
			public SearchFormColumnCollection SearchColumns { get; set; }
			public SearchFormColumnCollection DisplayColumns { get; set; }
			public PrimaryQueryResultTypes ResultType { get; set; }
			public PrimaryQueryFallbackActions FallbackAction { get; set; }
			public ExistingValueActions ExistingValueAction { get; set; }
			public bool DisplayAsList { get; set; }
			public string DisplayValueFormat { get; set; }
			public string HiddenValueFormat { get; set; }
			public bool AllowAddItem { get; set; }
			public Search_Form.AddItemDelegate AddItemMethod { get; set; }
			public ISetting SearchFormPosition { get; set; }
			public ISetting ContactFormPosition { get; set; }
		}

		/// <summary>
		/// Reads the field settings and picks the search method, title and columns for the chosen
		/// browse mode.
		/// </summary>
		private static LookupSettings ParseLookupParameters(IContext context, ISettings kfi_field_settings, XeroClient client)
		{
			// PrimaryQuery has its placeholders already replaced, so the lookup runs against the
			// current context's values.
			var lookup_settings = new LookupSettings
			{
				PrimaryQuery = context.ReplacePlaceholders(kfi_field_settings[PRIMARY_QUERY].Value),
				ResultType = kfi_field_settings[PRIMARY_QUERY_RESULT_TYPE].Value.GetValue<PrimaryQueryResultTypes>(),
				FallbackAction = kfi_field_settings[PRIMARY_QUERY_FALLBACK_ACTION].Value.GetValue<PrimaryQueryFallbackActions>(),
				ExistingValueAction = kfi_field_settings[EXISTING_VALUE_ACTION].Value.GetValue<ExistingValueActions>(),
				DisplayValueFormat = kfi_field_settings[DISPLAY_VALUE_FORMAT].Value,
				HiddenValueFormat = kfi_field_settings[HIDDEN_VALUE_FORMAT].Value,
				DisplayAsList = kfi_field_settings[DISPLAY_AS_LIST].Checked,
				SearchFormPosition = kfi_field_settings[SEARCH_FORM_POSITION],
				ContactFormPosition = kfi_field_settings[CONTACT_FORM_POSITION]
			};

			var browse_mode = kfi_field_settings[BROWSE_MODE].Value;
			var use_cache = kfi_field_settings[USE_CACHING].Checked;
			// Captured only by the inventory item and invoice lambdas below.
			int unit_decimal_places = UnitDecimalPlaces.GetValue(kfi_field_settings);

			switch (browse_mode)
			{
				case SELECT_ACCOUNT:
					lookup_settings.Title = SELECT_ACCOUNT;
					lookup_settings.SearchMethod = WrapSearchDelegate<Account>(client.GetAccountsAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Code", "Code", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("Name", "Name", SearchFormColumnTypes.String);
					// Display columns start from the search columns; some modes then add
					// display-only columns such as totals or flags.
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					break;
				case SELECT_CONTACT:
					lookup_settings.Title = SELECT_CONTACT;
					lookup_settings.SearchMethod = WrapSearchDelegate<Contact>(client.GetContactsAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Name", "Name", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("EmailAddress", "Email", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					lookup_settings.DisplayColumns.Add("TaxNumber", "TaxNumber", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns.Add("IsCustomer", "Customer", SearchFormColumnTypes.Boolean);
					lookup_settings.DisplayColumns.Add("IsSupplier", "Supplier", SearchFormColumnTypes.Boolean);
					// Contact mode is the only mode that allows adding an item from the search
					// form; in the others AllowAddItem stays false and AddItemMethod stays null.
					lookup_settings.AllowAddItem = true;
					// The lambda reads ContactFormPosition from lookup_settings when it runs, not
					// when it is built.
					lookup_settings.AddItemMethod = (e) => SearchFormAddContact(lookup_settings.ContactFormPosition, e);
					break;
				case SELECT_CURRENCY:
					lookup_settings.Title = SELECT_CURRENCY;
					lookup_settings.SearchMethod = WrapSearchDelegate<Currency>(client.GetCurrenciesAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Code", "Code", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					break;
				case SELECT_INVENTORY_ITEM:
					// The title differs from the mode string, so it is set literally here rather
					// than from SELECT_INVENTORY_ITEM.
					lookup_settings.Title = "Select Item";
					// The lambda fits the four-argument client method to the three-argument
					// delegate by fixing the decimal places.
					lookup_settings.SearchMethod = WrapSearchDelegate<Item>((p1, p2, p3) => client.GetItemsAsync(p1, p2, p3, unit_decimal_places), use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Code", "Code", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("Description", "Description", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					break;
				case SELECT_INVOICE:
					lookup_settings.Title = SELECT_INVOICE;
					lookup_settings.SearchMethod = WrapSearchDelegate<Invoice>((p1, p2, p3) => client.GetInvoicesAsync(p1, p2, p3, unit_decimal_places), use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("InvoiceNumber", "Invoice Number", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("Reference", "Reference", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("Contact.Name", "Contact", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					lookup_settings.DisplayColumns.Add("SubTotal", "SubTotal", SearchFormColumnTypes.Decimal);
					lookup_settings.DisplayColumns.Add("Total", "Total", SearchFormColumnTypes.Decimal);
					break;
				case SELECT_PURCHASE_ORDER:
					lookup_settings.Title = SELECT_PURCHASE_ORDER;
					lookup_settings.SearchMethod = WrapSearchDelegate<PurchaseOrder>(client.GetPurchaseOrdersAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("PurchaseOrderNumber", "Purchase Order Number", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("Reference", "Reference", SearchFormColumnTypes.String);
					lookup_settings.SearchColumns.Add("Contact.Name", "Contact", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					lookup_settings.DisplayColumns.Add("SubTotal", "SubTotal", SearchFormColumnTypes.Decimal);
					lookup_settings.DisplayColumns.Add("Total", "Total", SearchFormColumnTypes.Decimal);
					break;
				case SELECT_TAX_RATE:
					lookup_settings.Title = SELECT_TAX_RATE;
					lookup_settings.SearchMethod = WrapSearchDelegate<TaxRate>(client.GetTaxRatesAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Name", "Name", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					lookup_settings.DisplayColumns.Add("DisplayTaxRate", "Tax Rate", SearchFormColumnTypes.Decimal);
					break;
				case SELECT_TRACKING_CATEGORY:
					lookup_settings.Title = SELECT_TRACKING_CATEGORY;
					lookup_settings.SearchMethod = WrapSearchDelegate<TrackingCategory>(client.GetTrackingCategoriesAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Name", "Name", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					break;
				case SELECT_TRACKING_CATEGORY_OPTION:
					lookup_settings.Title = "Select Tracking Category Option";
					lookup_settings.SearchMethod = WrapSearchDelegate<TrackingOption>(client.GetTrackingCategoryOptionsAsync, use_cache);
					lookup_settings.SearchColumns = new SearchFormColumnCollection();
					lookup_settings.SearchColumns.Add("Name", "Name", SearchFormColumnTypes.String);
					lookup_settings.DisplayColumns = lookup_settings.SearchColumns.Clone();
					break;
			}

			return lookup_settings;
		}

		/// <summary>
		/// Decides between returning existing values, primary query results, all items as a list,
		/// or a search form selection. For example, FirstItem with a query matching 3 contacts asks
		/// for at most 1 result and writes that one item.
		/// </summary>
		private static ActionResult PerformFieldBrowseOrLookup(IContext context, XeroClient client, LookupSettings lookup_parameters, List<string> display_values, List<string> hidden_values)
		{
			// Only a non-empty first display value counts as an existing value; an empty list or
			// empty first entry does not.
			var current_field_has_value = display_values.Any() && !string.IsNullOrEmpty(display_values[0]);
			if (current_field_has_value && lookup_parameters.ExistingValueAction == ExistingValueActions.KeepExisting)
			{
				return ActionResult.Success;
			}

			List<object> query_results = null;

			if (!string.IsNullOrEmpty(lookup_parameters.PrimaryQuery))
			{
				// With an existing value and ShowAvailableItems, the primary query is skipped and
				// control goes to the all-items path.
				if (!current_field_has_value || (lookup_parameters.ExistingValueAction != ExistingValueActions.ShowAvailableItems))
				{
					// FirstItem asks for 1 result; AllItems passes 0, the same limit the all-items
					// search below uses.
					var max_results = lookup_parameters.ResultType == PrimaryQueryResultTypes.FirstItem ? 1 : 0;
					context.LogDebugMessage(LogLevel.Info, "Executing primary query: " + lookup_parameters.PrimaryQuery);
					// Blocks the calling thread until the query completes.
					query_results = lookup_parameters.SearchMethod(lookup_parameters.PrimaryQuery, max_results).GetAwaiter().GetResult();

					context.LogDebugMessage(LogLevel.Info, $"{query_results.Count} results found");

					if (query_results.Count == 0 && lookup_parameters.FallbackAction == PrimaryQueryFallbackActions.Ignore)
					{
						context.LogDebugMessage(LogLevel.Info, "No items to return");
						// Passing an empty sequence clears the display values, and also the hidden
						// values when an output format is set, so the field ends up empty.
						ReplaceValuesWithSelectedItems(context, Enumerable.Empty<object>(), lookup_parameters, display_values, hidden_values);
						return ActionResult.Success;
					}

					if (query_results.Count > 0 && lookup_parameters.ResultType == PrimaryQueryResultTypes.FirstItem)
					{
						context.LogDebugMessage(LogLevel.Info, "Returning first item");
						ReplaceValuesWithSelectedItems(context, query_results.Take(1), lookup_parameters, display_values, hidden_values);
						return ActionResult.Success;
					}

					// A single AllItems match is written directly, without opening the form,
					// whether or not list display is on.
					if (query_results.Count == 1 && lookup_parameters.ResultType == PrimaryQueryResultTypes.AllItems)
					{
						context.LogDebugMessage(LogLevel.Info, "Returning only item");
						ReplaceValuesWithSelectedItems(context, query_results, lookup_parameters, display_values, hidden_values);
						return ActionResult.Success;
					}

					if (query_results.Count > 1 && lookup_parameters.ResultType == PrimaryQueryResultTypes.AllItems && lookup_parameters.DisplayAsList)
					{
						context.LogDebugMessage(LogLevel.Info, "Returning all items");
						ReplaceValuesWithSelectedItems(context, query_results, lookup_parameters, display_values, hidden_values);
						return ActionResult.Success;
					}
				}
			}

			// Reached with results still null or empty when there is no query, when the query is
			// skipped, or when it finds nothing under ShowAvailableItems. Several AllItems matches
			// without list display keep their non-empty results and skip this search.
			if ((query_results == null) || (query_results.Count == 0))
			{
				context.LogDebugMessage(LogLevel.Info, "Executing search for all items");
				// An empty where clause searches across all items of the mode's type.
				query_results = lookup_parameters.SearchMethod(string.Empty, 0).GetAwaiter().GetResult();
				context.LogDebugMessage(LogLevel.Info, $"{query_results.Count} results found");
			}

			// In list mode every result becomes a field value, so the user chooses from the
			// drop-down instead of a form.
			if (lookup_parameters.DisplayAsList)
			{
				context.LogDebugMessage(LogLevel.Info, "Returning all items");
				ReplaceValuesWithSelectedItems(context, query_results, lookup_parameters, display_values, hidden_values);
				return ActionResult.Success;
			}

			// The form gets the search columns, display columns and search delegate, and runs its
			// own searches; query_results are not handed to it.
			using (var form = new Search_Form())
			{
				form.SearchColumns.AddRange(lookup_parameters.SearchColumns);
				form.DisplayColumns.AddRange(lookup_parameters.DisplayColumns);
				form.SearchHandler += lookup_parameters.SearchMethod;
				form.AddItemHandler += lookup_parameters.AddItemMethod;

				// Only an OK result writes the selected item; any other result leaves both lists
				// unchanged and the method returns UserCancel.
				if (form.ShowDialog(context, lookup_parameters.SearchFormPosition, client, lookup_parameters.Title, lookup_parameters.AllowAddItem, false, context.OwnerWindow, out object selected_item) == DialogResult.OK)
				{
					context.LogDebugMessage(LogLevel.Info, "Returning user selection");
					ReplaceValuesWithSelectedItems(context, new[] { selected_item }, lookup_parameters, display_values, hidden_values);
					return ActionResult.Success;
				}
			}

			return ActionResult.UserCancel;
		}

		/// <summary>
		/// Opens the contact form at the stored position and, on OK, passes the new contact back
		/// through e.NewItem. It returns false when the form closes any other way.
		/// </summary>
		private static bool SearchFormAddContact(ISetting form_position, Search_Form.AddItemEventArgs e)
		{
			using (var frm = new Contact_Form())
			{
				if (frm.ShowDialog(e.Context, form_position, e.Owner, e.Client, out Contact new_contact) == DialogResult.OK)
				{
					e.NewItem = new_contact;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Writes one formatted display string per selected item, in order. Hidden values are
		/// replaced only when an output format is set; otherwise the existing hidden_values stay.
		/// </summary>
		private static void ReplaceValuesWithSelectedItems(IContext context, IEnumerable<object> selected_items, LookupSettings lookup_parameters, List<string> display_values, List<string> hidden_values)
		{
			display_values.Clear();
			display_values.AddRange(selected_items.Select(item => ReplaceValueFormatPlaceholders(context, lookup_parameters.DisplayValueFormat, item)));

			if (!string.IsNullOrEmpty(lookup_parameters.HiddenValueFormat))
			{
				hidden_values.Clear();
				hidden_values.AddRange(selected_items.Select(item => ReplaceValueFormatPlaceholders(context, lookup_parameters.HiddenValueFormat, item)));
			}
		}

		/// <summary>
		/// Replaces each {Name} with the string value of that property on the object and keeps all
		/// other text. For example, "AccountNo:{Code}" on an account whose Code is 200 gives
		/// "AccountNo:200".
		/// </summary>
		private static string ReplaceValueFormatPlaceholders(IContext context, string value_format, object query_object)
		{
			MatchEvaluator replace_placeholders = (match) =>
			{
				var property_name = match.Groups[1].Value;
				var actual_value = XeroUtility.GetObjectPropertyValueString(context, query_object, property_name);
				return actual_value;
			};

			// A null format becomes an empty string. The pattern captures everything between a {
			// and the next }, so a placeholder cannot contain a closing brace.
			string replaced_format = Regex.Replace(value_format ?? "", @"\{([^\}]+)\}", replace_placeholders, RegexOptions.IgnoreCase);
			return replaced_format;
		}
	}
}
