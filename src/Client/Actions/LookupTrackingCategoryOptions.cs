/*
 * Provides a lookup field that lists the options of one Xero tracking category. The host calls
 * SettingDefinitions to register four text settings and to hook a browse handler that lets the
 * user insert TrackingOption property placeholders into the two format settings. When values are
 * needed, GetFieldValues creates an API client, fetches the category by name and optionally
 * filters its options with a dynamic LINQ Where string. ReplaceValuesWithSelectedItems then
 * renders each option through the display and hidden formats by substituting its {Property}
 * placeholders. Hidden values are only produced when a hidden format is set, which matches what
 * FieldReturnsHiddenData reports.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Xero.Library;
using Xero.NetStandard.OAuth2.Model.Accounting;
using Xero.NetStandard.OAuth2.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using PriraTor.Connectors.Sdk.Client.Actions;
using System.Linq.Dynamic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Xero.Client.Actions
{
    [ActionDescriptor("LookupTrackingCategoryOptions", "Lookup Tracking Category Options")]
    internal class LookupTrackingCategoryOptions : IKfiBrowse
    {
        /// <summary>
        /// These constants are the setting ids used both when registering and when reading
        /// kfi_field_settings; the first two also serve as the visible labels.
        /// </summary>
        private const string TRACKING_CATEGORY = "Tracking Category";
        private const string FILTER = "Filter";
        private const string DISPLAY_VALUE_FORMAT = "DisplayValueFormat";
        private const string HIDDEN_VALUE_FORMAT = "HiddenValueFormat";

        private readonly Connector _connector;

        /// <summary>
        /// Initializes a new instance of the <see cref="LookupTrackingCategoryOptions"/> class.
        /// </summary>
        ///
        /// <param name="connector">The xero connector.</param>
        internal LookupTrackingCategoryOptions(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            setting_definitions.AddTextSetting(
                TRACKING_CATEGORY,
                TRACKING_CATEGORY,
                $"The Tracking Category to query for available options.",
                ConnectorTextBoxValidations.Placeholders);
            setting_definitions.AddTextSetting(
                FILTER,
                FILTER,
                $"Optional LINQ Where clause to filter options (e.g. Name.StartsWith(\"A\")).",
                ConnectorTextBoxValidations.Placeholders);
            setting_definitions.AddTextSetting(
                DISPLAY_VALUE_FORMAT,
                "Display Value Format",
                "Specify the format to use for the display value returned from the selected item (e.g. \"{Name}\")",
                ConnectorTextBoxValidations.Placeholders,
                "{Name}");
            // This setting has no default value, so left empty it turns off hidden values
            // entirely.
            setting_definitions.AddTextSetting(
                HIDDEN_VALUE_FORMAT,
                "Output Value Format",
                "Specify the format to use for the output value returned from the selected item (e.g. \"{Status}\")");

            setting_definitions.SettingBrowsing += OnBrowseSetting;

            return true;
        }

        /// <summary>
        /// For the two format settings, offers every public instance property declared directly on
        /// TrackingOption, wrapped in braces, so a property Name is listed as "{Name}". The chosen
        /// entries are joined with no separator and appended to the current value, so picking
        /// {Name} when the value is "Code: " gives "Code: {Name}". Dismissing the list, or any
        /// exception, cancels the browse.
        /// </summary>
        private void OnBrowseSetting(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                if (e.CurrentSetting.Id == DISPLAY_VALUE_FORMAT
                    || e.CurrentSetting.Id == HIDDEN_VALUE_FORMAT)
                {
                    e.Context.LogDebugMessage(LogLevel.Spam, "Getting object type properties using reflection");

                    // DeclaredOnly leaves out inherited properties, so only TrackingOption's own
                    // members appear as placeholders.
                    var properties = typeof(TrackingOption)
                        .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Select(x => $"{{{x.Name}}}");
                    if (e.Context.FormTools.ShowChooseFromListForm(
                        "Object Properties",
                        $"Tracking Category Option Placeholders",
                        properties,
                        null,
                        true,
                        out IEnumerable<string> property,
                        null,
                        e.Context.OwnerWindow) == ActionResult.Success)
                    {
                        e.NewValue += string.Join("", property);
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);

                e.Context.LogUserErrorMessage(ex.Message);

                e.Cancel = true;
            }
        }

        /// <summary>
        /// Hidden data is reported exactly when the hidden format is non-empty, the same test that
        /// decides whether hidden_values is filled.
        /// </summary>
        public ActionResult FieldReturnsHiddenData(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out bool returns_hidden_data)
        {
            returns_hidden_data = !string.IsNullOrEmpty(kfi_field_settings[HIDDEN_VALUE_FORMAT].Value);
            return ActionResult.Success;
        }

        public ActionResult GetKfiFieldType(IContext context, ISettings connection_settings, ISettings kfi_field_settings, out KfiFieldTypes field_type)
        {
            // An open list box takes its entries from GetFieldValues, so the browse dialog path is
            // never implemented here.
            field_type = KfiFieldTypes.OpenListBox;
            return ActionResult.Success;
        }

        public ActionResult ShowBrowseDialog(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            throw new NotSupportedException();
        }

        public ActionResult GetFieldValues(IContext context, ISettings connection_settings, ISettings kfi_field_settings, List<string> display_values, List<string> hidden_values)
        {
            try
            {
                // If no client can be created the lookup fails without touching the value lists.
                if (!_connector.CreateApiClient(context, connection_settings, out var client))
                {
                    return ActionResult.Failure;
                }

                // Placeholders in the category name are resolved first, and the result is embedded
                // in a Xero where clause such as Name = "Region".
                var tracking_category_name = context.ReplacePlaceholders(kfi_field_settings[TRACKING_CATEGORY].Value);

                // Task.Run moves the async call onto the thread pool and the caller blocks for its
                // result; FirstOrDefault yields null when no category matches.
                var tracking_category = Task.Run(() => client.GetTrackingCategoriesAsync($"Name = \"{tracking_category_name}\"", 1, true)).GetAwaiter().GetResult().FirstOrDefault();

                if (tracking_category == null)
                {
                    context.LogDebugMessage(LogLevel.Warn, $"Could not find Tracking Category '{tracking_category_name}'");
                    context.LogUserErrorMessage($"Could not find Tracking Category '{tracking_category_name}'.");
                    return ActionResult.Failure;
                }

                // A category with no options is treated as an empty list, which renders as zero
                // values rather than an error.
                var options = tracking_category.Options ?? new List<TrackingOption>();

                var filter = context.ReplacePlaceholders(kfi_field_settings[FILTER].Value);
                if (!string.IsNullOrEmpty(filter))
                {
                    context.LogDebugMessage(LogLevel.Debug, "Filtering Tracking Category Options: Where='{0}'"
                        , filter);
                    // Dynamic LINQ parses the filter text as a predicate over TrackingOption; a
                    // malformed expression throws and is reported by the catch below as a failure.
                    options = options.AsQueryable().Where(XeroUtility.FindMembers, filter).ToList();
                }

                context.LogDebugMessage(LogLevel.Debug, $"{options.Count} results found");

                var display_value_format = kfi_field_settings[DISPLAY_VALUE_FORMAT].Value;
                var hidden_value_format = kfi_field_settings[HIDDEN_VALUE_FORMAT].Value;

                ReplaceValuesWithSelectedItems(context, options, display_value_format, hidden_value_format, display_values, hidden_values);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);

                context.LogUserErrorMessage("GetFieldValues Ex: " + ex.Message);

                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// display_values is always cleared and refilled, even with an empty result. hidden_values
        /// is only replaced when a hidden format is given; otherwise it is left exactly as the
        /// caller passed it.
        /// </summary>
        private static void ReplaceValuesWithSelectedItems(IContext context, IEnumerable<TrackingOption> selected_items, string display_value_format, string hidden_value_format, List<string> display_values, List<string> hidden_values)
        {
            display_values.Clear();
            display_values.AddRange(selected_items.Select(item => ReplaceValueFormatPlaceholders(context, display_value_format, item)));

            if (!string.IsNullOrEmpty(hidden_value_format))
            {
                hidden_values.Clear();
                hidden_values.AddRange(selected_items.Select(item => ReplaceValueFormatPlaceholders(context, hidden_value_format, item)));
            }
        }

        /// <summary>
        /// Each {…} run of non-brace characters is replaced by the named property's text from
        /// GetObjectPropertyValueString, and text outside braces is kept. For example, "{Name}
        /// ({Status})" gives "North (ACTIVE)" if the helper returns those two strings. A null
        /// format yields an empty string.
        /// </summary>
        private static string ReplaceValueFormatPlaceholders(IContext context, string value_format, TrackingOption query_object)
        {
            return Regex.Replace(value_format ?? "", @"\{([^\}]+)\}", match =>
                {
                    return XeroUtility.GetObjectPropertyValueString(context, query_object, match.Groups[1].Value);
                },
                RegexOptions.IgnoreCase);
        }
    }
}
