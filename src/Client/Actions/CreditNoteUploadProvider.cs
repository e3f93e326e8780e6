/*
 * Turns a filled-in upload field set into an accounting credit note, uploads it, and can then
 * attach the document file to it. GetBuiltinUploadFields declares the header fields and a line
 * item template. ParseCreditNoteFields and ParseLineItemFields later match those same name
 * constants to fill CreditNote and LineItem objects. BrowseStaticFieldValue offers pick lists for
 * some fields, some fixed and some read from the API. Each API call goes through a client built
 * from the connection settings by the Connector given to the constructor. The synchronous entry
 * points block on the async client calls.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Client.Actions
{
	[ActionDescriptor("CreditNote", "Credit Note")]
	internal class CreditNoteUploadProvider : IUploadDocument
	{
		#region Static Fields

		/// <summary>
		/// Each name here is both the label a field is declared under and the key the parser
		/// switches on, so a rename must stay the same in both places.
		/// </summary>
		private static class HeaderFields
		{
			public const string AttachDocument = "Attach Document";
			public const string Type = "Credit Note Type";
			public const string ContactId = "Contact ID";
			public const string Date = "Date";
			public const string StatusCode = "Status Code";
			public const string IsTaxInclusive = "Is Tax Inclusive";
			public const string CurrencyCode = "Currency Code";
			public const string CurrencyRate = "Currency Rate";
			public const string Number = "Credit Note Number";
			public const string Reference = "Reference";

			/// <summary>
			/// Names a nested field set, not a single value: the parser looks it up in
			/// BuiltinFieldSets and reads each child set as one line item.
			/// </summary>
			public const string LineItems = "Line Items";
		}

		private static class LineFields
		{
			public const string AccountCode = "Account Code";
			public const string Description = "Description";
			public const string Total = "Total";
			public const string TaxAmount = "Tax Amount";
			public const string TaxRate = "Tax Rate";
			public const string ItemCode = "Item Code";
			public const string Quantity = "Quantity";
			public const string UnitAmount = "Unit Amount";

			/// <summary>
			/// Names a nested set whose child fields each become one tracking entry: the field name
			/// is the category and the field value is the option.
			/// </summary>
			public const string TrackingCategories = "Tracking Categories";
		}

		/// <summary>
		/// Template name that both BrowseStaticFieldValue and ParseCreditNoteFields compare against
		/// to tell line item sets from other field sets.
		/// </summary>
		private static class Templates
		{
			public const string LineItem = "Line Item";
		}

		#endregion Static Fields

		#region Field Types

		private const string BOOLEAN_FIELD_TYPE = "Boolean";
		private const string CURRENCY_FIELD_TYPE = "Currency";
		private const string DATE_FIELD_TYPE = "Date";
		private const string DECIMAL_FIELD_TYPE = "Decimal";
		private const string GUID_FIELD_TYPE = "Guid";
		private const string STRING_FIELD_TYPE = "String";

		/// <summary>
		/// Each single-element array is passed to AddField to restrict a field to one type, while
		/// FIELD_TYPES lists all six for the nested sets and the field set as a whole.
		/// </summary>
		private string[] BOOLEAN_FIELD_TYPES = new[] { BOOLEAN_FIELD_TYPE };
		private string[] CURRENCY_FIELD_TYPES = new[] { CURRENCY_FIELD_TYPE };
		private string[] DATE_FIELD_TYPES = new[] { DATE_FIELD_TYPE };
		private string[] DECIMAL_FIELD_TYPES = new[] { DECIMAL_FIELD_TYPE };
		private string[] GUID_FIELD_TYPES = new[] { GUID_FIELD_TYPE };
		private string[] STRING_FIELD_TYPES = new[] { STRING_FIELD_TYPE };
		private string[] FIELD_TYPES = new[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, GUID_FIELD_TYPE };

		#endregion Field Types

		#region Data Members

		/// <summary>
		/// Used on every browse and upload call to build a fresh API client from the connection
		/// settings.
		/// </summary>
		private Connector _connector;

		#endregion Data Members

		internal CreditNoteUploadProvider(Connector connector)
		{
			_connector = connector;
		}

		/// <summary>
		/// Registers the unit decimal places setting, which both the item browse and the upload
		/// read back with UnitDecimalPlaces.GetValue.
		/// </summary>
		public bool SettingDefinitions(IContext context, ISettings setting_definitions)
		{
			UnitDecimalPlaces.AddSetting(setting_definitions);

			return true;
		}

		public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
		{
			upload_field_set.AllowArbitraryFieldNameEntry = false;
			upload_field_set.AvailableFieldTypes = FIELD_TYPES;

			// definition

			upload_field_set.AddField(HeaderFields.Type, "ACCPAYCREDIT", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required, true);
			// If a user clears Type or Status Code, the parser does not use these defaults: it
			// falls back to ACCPAYCREDIT and DRAFT, set before its field loop.
			upload_field_set.AddField(HeaderFields.StatusCode, "SUBMITTED", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Required, true);
			// The browse handler writes the contact ID as a braced "B" GUID, which is 38
			// characters long (32 hex digits, four hyphens, two braces), and the parser reads it
			// back with Guid.Parse.
			upload_field_set.AddField(HeaderFields.ContactId, "", false, GUID_FIELD_TYPES, GUID_FIELD_TYPE, 0, 38, ValueRequiredTypes.None, true);

			// The value must be the exact name of a CurrencyCode enum member, because the parser
			// converts it with Enum.Parse.
			upload_field_set.AddField(HeaderFields.CurrencyCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
			upload_field_set.AddField(HeaderFields.CurrencyRate, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

			upload_field_set.AddField(HeaderFields.Number, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
			upload_field_set.AddField(HeaderFields.Reference, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
			upload_field_set.AddField(HeaderFields.Date, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

			upload_field_set.AddField(HeaderFields.IsTaxInclusive, "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

			// UploadDocumentAsync reads this field by indexing Fields directly, so the field has
			// to exist in every field set passed to an upload.
			upload_field_set.AddField(HeaderFields.AttachDocument, "Yes", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

			// Every line item set built from the template gets the account, amount, tax and item
			// fields below, plus its own tracking sub-set.
			var line_items_set = upload_field_set.AddFieldSet(HeaderFields.LineItems, FIELD_TYPES, true, ValueRequiredTypes.Required);
			var line_item_template = line_items_set.Templates.AddFieldSet(Templates.LineItem, FIELD_TYPES, true, ValueRequiredTypes.None);

			line_item_template.AddField(LineFields.AccountCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
			line_item_template.AddField(LineFields.Description, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
			line_item_template.AddField(LineFields.Total, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
			line_item_template.AddField(LineFields.TaxAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
			line_item_template.AddField(LineFields.TaxRate, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
			line_item_template.AddField(LineFields.ItemCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, true);
			line_item_template.AddField(LineFields.Quantity, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);
			line_item_template.AddField(LineFields.UnitAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.None, false);

			line_item_template.AddFieldSet(LineFields.TrackingCategories, FIELD_TYPES, true, ValueRequiredTypes.None);

			// trim default by creating a single default line item

			line_items_set.AddFieldSet("Line Item 1", line_item_template, ValueRequiredTypes.None);

			return ActionResult.Success;
		}

		/// <summary>
		/// Adds no custom fields and still reports success.
		/// </summary>
		public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
		{
			return ActionResult.Success;
		}

		/// <summary>
		/// Builds the API client first, so even the fixed Type and Status lists fail when no client
		/// can be created. Root-level names get header pickers, names inside line item sets get
		/// line pickers, and anything else returns NotImplemented.
		/// </summary>
		public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
		{
			if (!_connector.CreateApiClient(context, connection_settings, out var client))
				return ActionResult.Failed;

			// Equality with Root means this is the top-level header set rather than a nested line
			// item set.
			if (current_field_set == current_field_set.Root)
			{
				switch (field_name)
				{
					case HeaderFields.Type:
						{
							var items = new System.Collections.Generic.List<string>();
							items.Add("ACCPAYCREDIT");
							items.Add("ACCRECCREDIT");

							// These strings must match CreditNote.TypeEnum names exactly, because
							// ParseCreditNoteFields converts the chosen value with Enum.Parse.
							return context.FormTools.ShowChooseFromListForm("Select Invoice Type", "", items, field_value, out field_value, null, context.OwnerWindow);
						}

					case HeaderFields.StatusCode:
						{
							var items = new System.Collections.Generic.List<string>();
							items.Add("DRAFT");
							items.Add("SUBMITTED");
							items.Add("AUTHORISED");

							// Same rule as above: each choice must be a CreditNote.StatusEnum
							// name, or Enum.Parse throws at upload.
							return context.FormTools.ShowChooseFromListForm("Select Status Code", "", items, field_value, out field_value, null, context.OwnerWindow);
						}

					case HeaderFields.ContactId:
						{
							// The index the user picks refers to this sorted order. ElementAt
							// re-runs the same OrderBy over the contacts already fetched, so the
							// index maps back to the right contact.
							var items = client.GetContactsAsync().GetAwaiter().GetResult()
								.OrderBy(c => c.Name);

							var strings = items.Select(c => c.Name);

							var result = context.FormTools.ShowChooseFromListForm("Select Contact", "", strings, null, false, out System.Collections.Generic.IEnumerable<int> selected_index, null, context.OwnerWindow);

							if (result == ActionResult.Success)
							{
								var contact = items.ElementAt(selected_index.First());

								// Stores the ID rather than the displayed name, so two contacts
								// with the same name still resolve to different values.
								field_value = contact.ContactID.Value.ToString("B");
							}

							return result;
						}

					case HeaderFields.CurrencyCode:
						{
							var items = client.GetCurrenciesAsync()
								.GetAwaiter().GetResult()
								.OrderBy(c => c.Code);

							// The chosen text has to parse back into CurrencyCode with Enum.Parse
							// in ParseCreditNoteFields.
							var strings = items.Select(c => c.Code.ToString());

							return context.FormTools.ShowChooseFromListForm("Select Currency", "", strings, field_value, out field_value, null, context.OwnerWindow);
						}
				}
			}
			else if (current_field_set.Definition.TemplateName == Templates.LineItem)
			{
				switch (field_name)
				{
					case LineFields.AccountCode:
						{
							var items = client.GetAccountsAsync()
								.GetAwaiter().GetResult()
								.OrderBy(i => i.Code);

							// Shows "Code - Name" but stores only the code: picking "200 - Sales"
							// writes "200", which ParseLineItemFields copies to
							// LineItem.AccountCode.
							var strings = items.Select(i => i.Code + " - " + i.Name);

							var result = context.FormTools.ShowChooseFromListForm("Select Account", "", strings, null, false, out System.Collections.Generic.IEnumerable<int> selected_index, null, context.OwnerWindow);

							if (result == ActionResult.Success)
							{
								var account = items.ElementAt(selected_index.First());

								field_value = account.Code;
							}

							return result;
						}

					case LineFields.ItemCode:
						{
							// Uses the same decimal places setting that the upload passes to
							// UploadCreditNoteAsync.
							int unit_decimal_places = UnitDecimalPlaces.GetValue(upload_settings);

							var items = client.GetItemsAsync(unit_decimal_places: unit_decimal_places)
								.GetAwaiter().GetResult()
								.OrderBy(i => i.Description);

							var strings = items.Select(i => i.Description);

							var result = context.FormTools.ShowChooseFromListForm("Select Item", "", strings, null, false, out System.Collections.Generic.IEnumerable<int> selected_index, null, context.OwnerWindow);

							if (result == ActionResult.Success)
							{
								var item = items.ElementAt(selected_index.First());

								field_value = item.Code;
							}

							return result;
						}

					case LineFields.TaxRate:
						{
							var items = client.GetTaxRatesAsync()
								.GetAwaiter().GetResult()
								.OrderBy(i => i.Name);

							var strings = items.Select(i => i.Name);

							var result = context.FormTools.ShowChooseFromListForm("Select Tax Rate", "", strings, null, false, out System.Collections.Generic.IEnumerable<int> selected_index, null, context.OwnerWindow);

							if (result == ActionResult.Success)
							{
								var tax_rate = items.ElementAt(selected_index.First());

								// The list shows tax rate names, but the stored value is the
								// rate's TaxType, which the parser copies straight into
								// LineItem.TaxType.
								field_value = tax_rate.TaxType;
							}

							return result;
						}
				}
			}

			// Reached for any field with no picker, and for field sets that are neither the root
			// nor built from the line item template.
			return ActionResult.NotImplemented;
		}

		/// <summary>
		/// Any exception, including Enum.Parse, Guid.Parse or conversion errors while parsing
		/// fields, is logged in full and shown to the user by its message, then reported as Failed.
		/// </summary>
		public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
		{
			try
			{
				return UploadDocumentAsync(context, connection_settings, upload_settings, upload_field_set, document_path)
					.GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				context.LogException(LogLevel.Error, ex);
				context.LogUserErrorMessage(ex.Message);
				return ActionResult.Failed;
			}
		}

		/// <summary>
		/// The steps run in order: create the client, read the attach flag and settings, build the
		/// credit note, upload it, then attach the file. The attachment step needs the CreditNoteID
		/// returned by the upload. If attaching fails, the credit note has already been created,
		/// yet the result is Failed.
		/// </summary>
		private async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path)
		{
			if (!_connector.CreateApiClient(context, connection_settings, out var client))
				return ActionResult.Failed;

			var attach_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[HeaderFields.AttachDocument].Value);

			int unit_decimal_places = UnitDecimalPlaces.GetValue(upload_settings);

			var credit_note = ParseCreditNoteFields(context, upload_field_set);

			// ConfigureAwait(false) keeps the continuation off any captured synchronization
			// context, which matters because UploadDocument blocks on this task with GetResult.
			var upload = await client.UploadCreditNoteAsync(credit_note, unit_decimal_places).ConfigureAwait(false);

			if (!upload.Succeeded)
			{
				context.LogUserErrorMessage(upload.ErrorMessage);
				return ActionResult.Failed;
			}

			if (attach_document)
			{
				// Reads the nullable ID with Value, so an upload result without an ID throws here,
				// and UploadDocument turns that into a failure.
				var id = upload.Value.CreditNoteID.Value;

				var attach = await client.UploadCreditNoteAttachmentAsync(id, document_path).ConfigureAwait(false);

				if (!attach.Succeeded)
				{
					context.LogUserErrorMessage(attach.ErrorMessage);
					return ActionResult.Failed;
				}
			}

			return ActionResult.Success;
		}

		/// <summary>
		/// Defaults are set before the loop, and empty field values are skipped. A blank header
		/// field therefore keeps its default (type and status) or stays unset (contact, date,
		/// currency and the rest).
		/// </summary>
		private static CreditNote ParseCreditNoteFields(IContext context, IFieldSet field_set)
		{
			context.LogDebugMessage(LogLevel.Trace, "Parsing header fields");

			var credit_note = new CreditNote();
			credit_note.Type = CreditNote.TypeEnum.ACCPAYCREDIT;
			credit_note.Status = CreditNote.StatusEnum.DRAFT;
			credit_note.LineItems = new System.Collections.Generic.List<LineItem>();

			foreach (var field in field_set.BuiltinFields)
			{
				if (String.IsNullOrEmpty(field.Value))
					continue;

				switch (field.Name)
				{
					// Enum.Parse here is case-sensitive and throws on any name that is not a
					// member, for example "accpaycredit".
					case HeaderFields.Type: credit_note.Type = (CreditNote.TypeEnum)Enum.Parse(typeof(CreditNote.TypeEnum), field.Value); break;
					case HeaderFields.StatusCode: credit_note.Status = (CreditNote.StatusEnum)Enum.Parse(typeof(CreditNote.StatusEnum), field.Value); break;
					case HeaderFields.ContactId: credit_note.Contact = new Contact() { ContactID = Guid.Parse(field.Value) }; break;
					case HeaderFields.Reference: credit_note.Reference = field.Value; break;
					case HeaderFields.Date: credit_note.Date = StringConverter.ConvertToDate(field.Value); break;
					case HeaderFields.CurrencyCode: credit_note.CurrencyCode = (CurrencyCode)Enum.Parse(typeof(CurrencyCode), field.Value); break;
					case HeaderFields.CurrencyRate: credit_note.CurrencyRate = StringConverter.ConvertToDecimal(field.Value); break;
					case HeaderFields.Number: credit_note.CreditNoteNumber = field.Value; break;
					// "Yes" maps to Inclusive and a false value to Exclusive. A blank field is
					// skipped, so LineAmountTypes is left unset.
					case HeaderFields.IsTaxInclusive: credit_note.LineAmountTypes = (StringConverter.ConvertToBoolean(field.Value)) ? LineAmountTypes.Inclusive : LineAmountTypes.Exclusive; break;
				}
			}

			context.LogDebugMessage(LogLevel.Trace, "Parsing invoice lines");

			// The order of the child sets, compared by name with NaturalComparer, becomes the
			// order of the lines in the credit note.
			var line_items_sets = field_set.BuiltinFieldSets[HeaderFields.LineItems].FieldSets.OrderBy(i => i.Name, new NaturalComparer());

			foreach (var line_item_set in line_items_sets)
			{
				if (line_item_set.IsIgnored)
				{
					context.LogDebugMessage(LogLevel.Trace, $"Skipping '{line_item_set.Name}', field set is ignored");
					continue;
				}

				// Skips sets not built from the line item template, with a warning, because their
				// fields would not match the LineFields names.
				if (line_item_set.Definition.TemplateName != Templates.LineItem)
				{
					context.LogDebugMessage(LogLevel.Warning, $"Skipping '{line_item_set.Name}', field set should be derived from template '{Templates.LineItem}'");
					continue;
				}

				context.LogDebugMessage(LogLevel.Trace, $"Processing '{line_item_set.Name}'");

				var line_item = ParseLineItemFields(context, line_item_set);

				credit_note.LineItems.Add(line_item);
			}

			return credit_note;
		}

		/// <summary>
		/// Copies each non-empty built-in field onto a new LineItem, then adds a tracking entry for
		/// each field in the tracking sub-set unless that sub-set is ignored.
		/// </summary>
		private static LineItem ParseLineItemFields(IContext context, IFieldSet field_set)
		{
			var line_item = new LineItem();

			foreach (var field in field_set.BuiltinFields)
			{
				if (String.IsNullOrEmpty(field.Value))
					continue;

				switch (field.Name)
				{
					case LineFields.AccountCode: line_item.AccountCode = field.Value; break;
					case LineFields.Description: line_item.Description = field.Value; break;
					// Total maps to LineAmount, and all three currency fields are converted with
					// ConvertToCurrency, while Quantity uses ConvertToDecimal.
					case LineFields.Total: line_item.LineAmount = StringConverter.ConvertToCurrency(field.Value); break;
					case LineFields.TaxAmount: line_item.TaxAmount = StringConverter.ConvertToCurrency(field.Value); break;
					case LineFields.TaxRate: line_item.TaxType = field.Value; break;
					case LineFields.ItemCode: line_item.ItemCode = field.Value; break;
					case LineFields.Quantity: line_item.Quantity = StringConverter.ConvertToDecimal(field.Value); break;
					case LineFields.UnitAmount: line_item.UnitAmount = StringConverter.ConvertToCurrency(field.Value); break;
				}
			}

			// Unlike the scalar fields, tracking fields are not checked for empty values, so a
			// blank field still adds an entry with an empty option.
			if (!field_set[LineFields.TrackingCategories].IsIgnored)
			{
				foreach (var extra_field in field_set.FieldSets[LineFields.TrackingCategories].Fields)
				{
					var extra_tracking = new LineItemTracking();

					extra_tracking.Name = extra_field.Name;
					extra_tracking.Option = extra_field.Value;

					// The list is created only when the first tracking entry arrives, so a line
					// with no tracking fields keeps Tracking as null.
					if (line_item.Tracking == null)
						line_item.Tracking = new System.Collections.Generic.List<LineItemTracking>();

					context.LogDebugMessage(LogLevel.Trace, $"Adding tracking category '{extra_tracking.Name}' option '{extra_tracking.Option}'");

					line_item.Tracking.Add(extra_tracking);
				}
			}

			return line_item;
		}
	}
}
