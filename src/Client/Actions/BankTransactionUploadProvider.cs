/*
 * Uploads a bank transaction, with optional attachment, through the XeroClient obtained from the
 * injected Connector. GetBuiltinUploadFields declares the header fields and a "Line Items" field
 * set whose children come from a "Line Item" template. BrowseStaticFieldValue fills some of those
 * fields by fetching contacts, currencies, accounts, items or tax rates and letting the user pick
 * one. UploadDocument runs the async upload synchronously: it creates a client, turns the field
 * values into a BankTransaction, uploads it and then attaches the document. The field and template
 * names declared in GetBuiltinUploadFields must match the constants that browsing and parsing
 * switch on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Xero.Library;
using PriraTor.Connectors.Xero.Library.Model;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace PriraTor.Connectors.Xero.Client.Actions
{
    [ActionDescriptor("BankTransaction", "Bank Transaction")]
    internal class BankTransactionUploadProvider : IUploadDocument
    {
        /// <summary>
        /// Must equal the template name passed to AddFieldSet in GetBuiltinUploadFields, because
        /// both browsing and parsing recognise line-item field sets only by
        /// Definition.TemplateName.
        /// </summary>
        private static class Templates
        {
            public const string LineItem = "Line Item";
        }

		/// <summary>
		/// These names are the keys that BrowseStaticFieldValue and ParseBankTransactionFields
		/// switch on. They must stay identical to the literal names passed to AddField, or a
		/// declared field is silently never read. AttachDocument is read by indexer in
		/// UploadDocumentAsync, so that field must always be declared.
		/// </summary>
		private static class HeaderFields
		{
			public const string AttachDocument = "Attach Document";
			public const string Type = "Transaction Type";
			public const string ContactId = "Contact ID";
			public const string BankAccount = "Bank Account";
			public const string IsReconciled = "Is Reconciled";
			public const string Date = "Date";
			public const string Reference = "Reference";
			public const string CurrencyCode = "Currency Code";
			public const string CurrencyRate = "Currency Rate";
			public const string Url = "URL";
			public const string StatusCode = "Status Code";
			public const string IsTaxInclusive = "Is Tax Inclusive";
			public const string NetTotal = "Net Total";
			public const string TaxTotal = "Tax Total";
			public const string GrossTotal = "Gross Total";
			public const string LineItems = "Line Items";
		}

		/// <summary>
		/// Shared by the template declaration and ParseLineItemFields, so renaming one of these
		/// renames both sides together.
		/// </summary>
		private static class LineFields
		{
			public const string Description = "Description";
			public const string Quantity = "Quantity";
			public const string UnitAmount = "Unit Amount";
			public const string AccountCode = "Account Code";
			public const string ItemCode = "Item Code";
			public const string TaxRate = "Tax Rate";
			public const string Total = "Total";
			public const string TrackingCategories = "Tracking Categories";
		}

		/// <summary>
		/// Each single-element array below limits a field to exactly one type, while FIELD_TYPES
		/// lists all six for the field set itself and for the nested field sets.
		/// </summary>
		private const string CURRENCY_FIELD_TYPE = "Currency";
		private const string BOOLEAN_FIELD_TYPE = "Boolean";
		private const string DATE_FIELD_TYPE = "Date";
		private const string DECIMAL_FIELD_TYPE = "Decimal";
		private const string GUID_FIELD_TYPE = "Guid";
		private const string STRING_FIELD_TYPE = "String";

		private string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };
		private string[] CURRENCY_FIELD_TYPES = new string[] { CURRENCY_FIELD_TYPE };
		private string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };
		private string[] DECIMAL_FIELD_TYPES = new string[] { DECIMAL_FIELD_TYPE };
		private string[] GUID_FIELD_TYPES = new string[] { GUID_FIELD_TYPE };
		private string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };

		private string[] FIELD_TYPES = new string[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, GUID_FIELD_TYPE };

        /// <summary>
        /// Every browse and upload call asks this connector for a fresh client built from the
        /// connection settings passed in.
        /// </summary>
        private Connector _connector;

        internal BankTransactionUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Registers the unit decimal places setting; the value is read back with
        /// UnitDecimalPlaces.GetValue when browsing items and when uploading, and is passed to the
        /// client both times.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            UnitDecimalPlaces.AddSetting(setting_definitions);
            return true;
        }

        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // With free entry disabled, only the fields declared below can exist, so the parsers'
            // switch statements cover every possible header and line name.
            upload_field_set.AllowArbitraryFieldNameEntry = false;

            upload_field_set.AvailableFieldTypes = FIELD_TYPES;
			
            // The RECEIVE default here and the AUTHORISED default for Status Code match the values
            // ParseBankTransactionFields sets before reading fields, so a blank value produces the
            // same result as the default.
            upload_field_set.AddField("Transaction Type", "RECEIVE", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE,
                                                                           browseable: true, required_type: ValueRequiredTypes.RequiredForUploadActions);
            // A length of 38 leaves room for a GUID in braces, although the browse writes the
            // 36-character hyphenated D form.
            upload_field_set.AddField("Contact ID", "", false, GUID_FIELD_TYPES, GUID_FIELD_TYPE,
                                                               length: 38, browseable: true);
            upload_field_set.AddField("Bank Account", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE,
                                                                 browseable: true);
            upload_field_set.AddField("Is Reconciled", "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE);
                                                                               
            upload_field_set.AddField("Date", "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE);
            upload_field_set.AddField("Reference", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE);
            upload_field_set.AddField("Currency Code", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE,
                                                                 browseable: true);
            upload_field_set.AddField("Currency Rate", "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE);
            upload_field_set.AddField("URL", "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE);
            upload_field_set.AddField("Status Code", "AUTHORISED", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE,
                                                                     browseable: true, required_type: ValueRequiredTypes.RequiredForUploadActions);
            
            upload_field_set.AddField("Is Tax Inclusive", "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE);
            upload_field_set.AddField("Net Total", "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE);
            upload_field_set.AddField("Tax Total", "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE);
            upload_field_set.AddField("Gross Total", "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE);
            // Defaults to Yes, so the source document is attached unless the user changes this
            // value.
            upload_field_set.AddField("Attach Document", "Yes", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE);

            // A container field set: each child is built from the template declared next and
            // becomes one LineItem when parsing.
            var lineItems                                              = upload_field_set.AddFieldSet("Line Items", FIELD_TYPES, visible: true, required_type: ValueRequiredTypes.RequiredForUploadActions);
            var lineItemTemplate                                       = lineItems.Templates.AddFieldSet("Line Item", FIELD_TYPES, visible: true);
            lineItemTemplate.AddField(LineFields.Description, "",  false, STRING_FIELD_TYPES,  STRING_FIELD_TYPE);
            lineItemTemplate.AddField(LineFields.Quantity, "",     false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE);
            lineItemTemplate.AddField(LineFields.UnitAmount, "",   false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE);
            lineItemTemplate.AddField(LineFields.AccountCode, "",  false, STRING_FIELD_TYPES,  STRING_FIELD_TYPE, browseable: true);
            lineItemTemplate.AddField(LineFields.ItemCode, "",     false, STRING_FIELD_TYPES,  STRING_FIELD_TYPE, browseable: true);
            lineItemTemplate.AddField(LineFields.TaxRate, "",      false, STRING_FIELD_TYPES,  STRING_FIELD_TYPE, browseable: true);
            lineItemTemplate.AddField(LineFields.Total, "",        false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE);
            // Starts empty; each field the user adds here becomes one tracking Name/Option pair in
            // ParseLineItemFields.
            lineItemTemplate.AddFieldSet(LineFields.TrackingCategories, FIELD_TYPES, visible: true);

            // Seeds one child from the template. Children are sorted with NaturalComparer at parse
            // time, so "Line Item 10" follows "Line Item 9" rather than "Line Item 1".
            lineItems.AddFieldSet("Line Item 1", lineItemTemplate);

            return ActionResult.Success;
        }

        /// <summary>
        /// Nothing is added here; all upload fields come from GetBuiltinUploadFields.
        /// </summary>
        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            return ActionResult.Success;
        }

        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            // The client is created before the field name is checked, so a connection failure
            // returns Error even for fields that would otherwise fall through to Unhandled.
            if (!_connector.CreateApiClient(context, connection_settings, out XeroClient client))
            {
                return ActionResult.Error;
            }

            // The root field set holds the header fields. Line-item sets are recognised by their
            // template name, and any other nested set falls through to Unhandled.
            if (current_field_set == current_field_set.Root)
            {
                switch (field_name)
                {
                    case HeaderFields.Type:
                    {
                        var items = new List<string>();
                        items.Add("RECEIVE");
                        items.Add("SPEND");
                        // The chosen string is later mapped to the enum by
                        // TransactionTypeNames.ToEnum during parsing.
                        return context.FormTools.ShowChooseFromListForm("Select Transaction Type", "", items, field_value, out field_value, null, context.OwnerWindow);
                    }
					case HeaderFields.StatusCode:
					{
						var items = new List<string>();
						items.Add("AUTHORISED");
						items.Add("DELETED");
						return context.FormTools.ShowChooseFromListForm("Select Transaction Status Code", "", items, field_value, out field_value, null, context.OwnerWindow);
					}
					case HeaderFields.ContactId:
					{
						IEnumerable<int> indexes;
						// The async call is blocked on, because this browse method is synchronous.
						var contacts = client.GetContactsAsync().GetAwaiter().GetResult();
						var sorted_contacts = contacts.OrderBy(c => c.Name);
						var sorted_contact_names = sorted_contacts.Select(c => c.Name);
						// This overload returns selected positions rather than a string. Only the
						// first index is used, and it indexes into sorted_contacts, which
						// re-enumerates the same ordering over the already fetched list.
						var res = context.FormTools.ShowChooseFromListForm("Select Contact", "", sorted_contact_names, null, false, out indexes, null, context.OwnerWindow);
						if (res == ActionResult.Success)
						{
							var contact = sorted_contacts.ElementAt(indexes.First());
							// Stores the contact's GUID in hyphenated D form, which
							// ParseBankTransactionFields turns back into a Guid with
							// ConvertToGuid.
							field_value = contact.ContactID.Value.ToString("D");
						}
						return res;
					}
					case HeaderFields.CurrencyCode:
					{
						var currencies = client.GetCurrenciesAsync().GetAwaiter().GetResult();
						// Codes are offered as their string names, so Enum.Parse in
						// ParseBankTransactionFields can turn the chosen value back into a
						// CurrencyCode.
						var sorted_currencies = currencies.OrderBy(c => c.Code).Select(c => c.Code.ToString());
						return context.FormTools.ShowChooseFromListForm("Select Currency", "", sorted_currencies, field_value, out field_value, null, context.OwnerWindow);
					}
					case HeaderFields.BankAccount:
					{
						var accounts = client.GetAccountsAsync().GetAwaiter().GetResult();
						var sorted_accounts = accounts.OrderBy(i => i.Code);
						// Entries are displayed as "Code - Name", but only the code or ID is
						// stored.
						var sorted_account_names = sorted_accounts.Select(i => i.Code + " - " + i.Name);
						IEnumerable<int> indexes;
						var res = context.FormTools.ShowChooseFromListForm("Select Account", "", sorted_account_names, null, false, out indexes, null, context.OwnerWindow);
						if (res == ActionResult.Success)
						{
							Account item = sorted_accounts.ElementAt(indexes.First());
							// Falls back to the account's GUID when it has no code.
							// AccountLinkFromFieldValue tells the two apart on upload: "090" stays
							// a code, while a GUID string sets AccountID.
							field_value = item.Code ?? item.AccountID.Value.ToString("D");
						}
						return res;
					}
				}
            }
            else if (current_field_set.Definition.TemplateName == Templates.LineItem)
            {
                switch (field_name)
                {
                    case LineFields.AccountCode:
                        {
							var accounts = client.GetAccountsAsync().GetAwaiter().GetResult();
							var sorted_accounts = accounts.OrderBy(i => i.Code);
							var sorted_account_names = sorted_accounts.Select(i => i.Code + " - " + i.Name);
							IEnumerable<int> indexes;
							var res = context.FormTools.ShowChooseFromListForm("Select Account", "", sorted_account_names, null, false, out indexes, null, context.OwnerWindow);
							if (res == ActionResult.Success)
							{
								Account item = sorted_accounts.ElementAt(indexes.First());
								// Unlike the header bank account, this has no GUID fallback,
								// because the value goes directly into LineItem.AccountCode.
								field_value = item.Code;
							}
							return res;
						}
					case LineFields.ItemCode:
                        {
							// Uses the same decimal-places setting as the upload, so item amounts
							// are fetched at the precision used when sending.
							var no_of_decimal_places = UnitDecimalPlaces.GetValue(upload_settings);
							var items = client.GetItemsAsync(unit_decimal_places: no_of_decimal_places).GetAwaiter().GetResult();
							var sorted_items = items.OrderBy(i => i.Description);
							var sorted_item_names = sorted_items.Select(i => i.Description);
							IEnumerable<int> indexes;
							var res = context.FormTools.ShowChooseFromListForm("Select Item", "", sorted_item_names, null, false, out indexes, null, context.OwnerWindow);
							if (res == ActionResult.Success)
							{
								Item item = sorted_items.ElementAt(indexes.First());
								field_value = item.Code;
							}
							return res;
						}
					case LineFields.TaxRate:
                        {
							var tax_rates = client.GetTaxRatesAsync().GetAwaiter().GetResult();
							var sorted_tax_rates = tax_rates.OrderBy(i => i.Name);
							var sorted_tax_rate_names = sorted_tax_rates.Select(i => i.Name);
							IEnumerable<int> indexes;
							var res = context.FormTools.ShowChooseFromListForm("Select Tax Rate", "", sorted_tax_rate_names, null, false, out indexes, null, context.OwnerWindow);
							if (res == ActionResult.Success)
							{
								TaxRate item = sorted_tax_rates.ElementAt(indexes.First());
								// The list shows tax rate names, but the stored value is TaxType,
								// which ParseLineItemFields copies into LineItem.TaxType.
								field_value = item.TaxType;
							}
							return res;
						}
				}
            }

            // Unhandled (eg not a static field)
            return ActionResult.Unhandled;
        }

        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                // Blocks on the async path. Any exception, including parse failures such as an
                // unknown currency code, is logged both as an exception and as a user message, and
                // the method returns Error.
                return UploadDocumentAsync(context, connection_settings, upload_settings, upload_field_set, document_path).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }

        private async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path)
        {
            if (!_connector.CreateApiClient(context, connection_settings, out XeroClient client))
            {
                return ActionResult.Error;
            }

            // Read by indexer before anything is uploaded, so this field must exist in the
            // built-in set.
            var attach_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[HeaderFields.AttachDocument].Value);
			var no_of_decimal_places = UnitDecimalPlaces.GetValue(upload_settings);
            var item = ParseBankTransactionFields(context, upload_field_set);
            // The transaction must be created first, because the attachment call needs the
            // BankTransactionID it returns.
            var transaction_result = await client.UploadTransactionAsync(item, unit_decimal_places: no_of_decimal_places).ConfigureAwait(false);
            if (!transaction_result.Succeeded)
            {
                context.LogUserErrorMessage(transaction_result.ErrorMessage);
                return ActionResult.Error;
            }
            if (attach_document)
            {
				// If the attachment fails, the transaction already created stays in place and
				// Error is still returned.
				var attachment_result = await client.UploadBankTransactionAttachmentAsync(transaction_result.Value.BankTransactionID.Value, document_path).ConfigureAwait(false);
				if (!attachment_result.Succeeded)
				{
					context.LogUserErrorMessage(attachment_result.ErrorMessage);
					return ActionResult.Error;
				}
            }
            return ActionResult.Success;
        }
        
		/// <summary>
		/// Defaults are set first: tax-inclusive lines, RECEIVE and AUTHORISED. Only non-empty
		/// field values override them, so blank fields keep the defaults. Names with no case here,
		/// such as Attach Document, are skipped.
		/// </summary>
		private static BankTransaction ParseBankTransactionFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Trace, "Parsing header fields");
            var item = new BankTransaction();
            item.LineAmountTypes = LineAmountTypes.Inclusive;
            item.Type            = BankTransaction.TypeEnum.RECEIVE;
            item.Status          = BankTransaction.StatusEnum.AUTHORISED;
            item.LineItems = new List<LineItem>();
			foreach (var f in field_set.BuiltinFields)
			{
				if (!string.IsNullOrEmpty(f.Value))
				{
					switch (f.Name)
					{
						case HeaderFields.Type:
							item.Type = TransactionTypeNames.ToEnum(f.Value);
							break;
						case HeaderFields.StatusCode:
							item.Status = TransactionStatusNames.ToEnum(f.Value);
							break;
						case HeaderFields.ContactId:
							item.Contact = new Contact { ContactID = StringConverter.ConvertToGuid(f.Value) };
							break;
						case HeaderFields.CurrencyCode:
							// Enum.Parse is case-sensitive and throws on an unknown name; the
							// exception reaches the catch in UploadDocument.
							item.CurrencyCode = (CurrencyCode)Enum.Parse(typeof(CurrencyCode), f.Value);
							break;
						case HeaderFields.CurrencyRate:
							item.CurrencyRate = StringConverter.ConvertToDecimal(f.Value);
							break;
						case HeaderFields.BankAccount:
							item.BankAccount = AccountLinkFromFieldValue(f.Value);
							break;
						case HeaderFields.IsReconciled:
							item.IsReconciled = StringConverter.ConvertToBoolean(f.Value);
							break;
						case HeaderFields.Url:
							item.Url = f.Value;
							break;
						case HeaderFields.Reference:
							item.Reference = f.Value;
							break;
						case HeaderFields.Date:
							item.Date = StringConverter.ConvertToDate(f.Value);
							break;
						case HeaderFields.IsTaxInclusive:
							// "Yes"/true selects Inclusive and false selects Exclusive. A blank
							// value leaves the Inclusive default set above.
							item.LineAmountTypes = StringConverter.ConvertToBoolean(f.Value) ? LineAmountTypes.Inclusive : LineAmountTypes.Exclusive;
							break;
						case HeaderFields.NetTotal:
							item.SubTotal = StringConverter.ConvertToCurrency(f.Value);
							break;
						case HeaderFields.TaxTotal:
							item.TotalTax = StringConverter.ConvertToCurrency(f.Value);
							break;
						case HeaderFields.GrossTotal:
							item.Total = StringConverter.ConvertToCurrency(f.Value);
							break;
					}
				}
			}

            context.LogDebugMessage(LogLevel.Trace, "Parsing line items");
            // Children are processed in natural name order, so the resulting line order follows
            // the numbering in their names. Ignored sets and sets not built from the line-item
            // template are skipped, not reported as errors.
            foreach (var fs in field_set.BuiltinFieldSets[HeaderFields.LineItems].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                if (fs.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Skipping '{fs.Name}', field set is ignored");
                    continue;
				}
                if (fs.Definition.TemplateName != Templates.LineItem)
                {
                    context.LogDebugMessage(LogLevel.Debug, $"Skipping '{fs.Name}', field set should be derived from template '{Templates.LineItem}'");
                    continue;
                }
                context.LogDebugMessage(LogLevel.Trace, $"Processing '{fs.Name}'");
                var line_item = ParseLineItemFields(context, fs);
                item.LineItems.Add(line_item);
            }

            return item;
        }

        /// <summary>
        /// Applies the same rule as the header: empty values are skipped, so the LineItem property
        /// stays unset. Total maps to LineAmount; any rounding of quantity or amount happens
        /// outside this method.
        /// </summary>
        private static LineItem ParseLineItemFields(IContext context, IFieldSet field_set)
        {
            var line_item = new LineItem();
            foreach (var f in field_set.BuiltinFields)
            {
                if (!string.IsNullOrEmpty(f.Value))
                {
                    switch (f.Name)
                    {
                        case LineFields.AccountCode:
                            line_item.AccountCode = f.Value;
                            break;
                        case LineFields.Description:
                            line_item.Description = f.Value;
                            break;
                        case LineFields.Total:
                            line_item.LineAmount = StringConverter.ConvertToCurrency(f.Value);
                            break;
                        case LineFields.TaxRate:
                            line_item.TaxType = f.Value;
                            break;
                        case LineFields.ItemCode:
                            line_item.ItemCode = f.Value;
                            break;
                        case LineFields.Quantity:
                            line_item.Quantity = StringConverter.ConvertToDecimal(f.Value);
                            break;
                        case LineFields.UnitAmount:
                            line_item.UnitAmount = StringConverter.ConvertToCurrency(f.Value);
                            break;
                    }
                }
            }

            // Unlike the fields above, tracking entries are added even when their value is empty,
            // as long as the Tracking Categories set itself is not ignored.
            if (!field_set[LineFields.TrackingCategories].IsIgnored)
            {
                foreach (var f in field_set.FieldSets[LineFields.TrackingCategories].Fields)
                {
                    var tracking = new LineItemTracking();
                    tracking.Name = f.Name;
                    tracking.Option = f.Value;

                    // The list is created on first use, so a line with no tracking fields keeps
                    // Tracking null rather than an empty list.
                    if (line_item.Tracking == null)
                    {
                        line_item.Tracking = new List<LineItemTracking>();
                    }
                    context.LogDebugMessage(LogLevel.Trace, $@"Adding tracking category '{tracking.Name}' option '{tracking.Option}'");

                    line_item.Tracking.Add(tracking);
                }
            }
            
            return line_item;
        }

        /// <summary>
        /// Returns an Account that carries either an AccountID or a Code, never both. Guid.TryParse
        /// accepts the D form written by the browse, so a value like "200" becomes a Code, while a
        /// GUID string becomes the ID.
        /// </summary>
        private static Account AccountLinkFromFieldValue(string field_value)
		{
			var item = new Account();
            var guid = Guid.Empty;
            if (Guid.TryParse(field_value, out guid))
            {
                item.AccountID = guid;
            }
            else
            {
                item.Code = field_value;
            }
            return item;
        }
    }
}
