/*
 * Defines a bank transaction upload action that turns mapped upload field values into a bank
 * transaction in the Xero accounting API, optionally attaching the uploaded document to it.
 * GetBuiltinUploadFields declares the fields a user can map, BrowseStaticFieldValue fills in some
 * of them from live API lists, and UploadDocument builds and sends the transaction. Header fields
 * are read once from the field set. Line items come either from the `Line:` fields directly,
 * giving one line, or from a CSV index file whose columns those fields name, giving one line per
 * data row. The unit decimal places setting registered in SettingDefinitions is read back when
 * loading items and when uploading.
 */
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Sdk.Common;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.Data;
using PriraTor.Connectors.Xero.Library;
using PriraTor.Connectors.Xero.Library.Model;
using Xero.NetStandard.OAuth2.Model.Accounting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PriraTor.Connectors.Xero.Client.Actions
{
    /// <summary>
    /// Registers this provider under the action identifier and display name given here. The class
    /// holds no per-upload state, so each upload builds its transaction from scratch.
    /// </summary>
    [ActionDescriptor("BankTransactionBasic", "Bank Transaction (Basic)")]
    class BasicBankTransactionUploadProvider : IUploadDocument
    {
        /// <summary>
        /// Supplied by the constructor and used only to create an API client at the start of each
        /// browse or upload call.
        /// </summary>
        private Connector _connector = null;

        /// <summary>
        /// Boolean field defaulting to "Yes" that decides whether the source document is attached
        /// after the transaction is created.
        /// </summary>
        private const string ATTACH_DOCUMENT = "Attach Document";

        /// <summary>
        /// Header-level field names. The upload loop matches each one exactly, including case, in
        /// its switch.
        /// </summary>
        private const string TYPE_FIELD_NAME = "Transaction Type";
        private const string CONTACT_ID_FIELD_NAME = "Contact ID";
        private const string BANK_ACCOUNT_FIELD_NAME = "Bank Account";
        private const string IS_RECONCILED_FIELD_NAME = "Is Reconciled";
        private const string DATE_FIELD_NAME = "Date";
        private const string REFERENCE_FIELD_NAME = "Reference";
        private const string CURRENCY_CODE_FIELD_NAME = "Currency Code";
        private const string CURRENCY_RATE_FIELD_NAME = "Currency Rate";
        private const string URL_FIELD_NAME = "URL";
        private const string STATUS_CODE_FIELD_NAME = "Status Code";
        private const string IS_TAX_INCLUSIVE_FIELD_NAME = "Is Tax Inclusive";
        private const string NET_TOTAL_FIELD_NAME = "Net Total";
        private const string TAX_TOTAL_FIELD_NAME = "Tax Total";
        private const string GROSS_TOTAL_FIELD_NAME = "Gross Total";

        /// <summary>
        /// Names the CSV file that switches line extraction to multi-line mode. It starts with
        /// "Line " rather than "Line:", so the `Line:` filter in index mode never treats it as a
        /// column mapping.
        /// </summary>
        private const string LINE_ITEMS_INDEX_PATH_FIELD_NAME = "Line Items Index Path";
        /// <summary>
        /// Any field whose name begins with this prefix, ignoring case, becomes a tracking category
        /// on the line item. The text after the prefix is used as the category name.
        /// </summary>
        private const string LINE_TRACKING_CATEGORY_FIELD_PREFIX = "Line: Tracking Category:";
        private const string LINE_DESCRIPTION_FIELD_NAME = "Line: Description";
        private const string LINE_QUANTITY_FIELD_NAME = "Line: Quantity";
        private const string LINE_UNIT_AMOUNT_FIELD_NAME = "Line: Unit Amount";
        private const string LINE_ACCOUNT_CODE_FIELD_NAME = "Line: Account Code";
        private const string LINE_ITEM_CODE_FIELD_NAME = "Line: Item Code";
        private const string LINE_TAX_RATE_FIELD_NAME = "Line: Tax Rate";
        private const string LINE_TOTAL_FIELD_NAME = "Line: Total";

        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string GUID_FIELD_TYPE = "Guid";
        private const string STRING_FIELD_TYPE = "String";
        /// <summary>
        /// Single-type arrays passed as the allowed types of each built-in field. FIELD_TYPES is
        /// the full set offered for user-entered fields.
        /// </summary>
        private string[] BOOLEAN_FIELD_TYPES = new string[] { BOOLEAN_FIELD_TYPE };
        private string[] CURRENCY_FIELD_TYPES = new string[] { CURRENCY_FIELD_TYPE };
        private string[] DATE_FIELD_TYPES = new string[] { DATE_FIELD_TYPE };
        private string[] DECIMAL_FIELD_TYPES = new string[] { DECIMAL_FIELD_TYPE };
        private string[] GUID_FIELD_TYPES = new string[] { GUID_FIELD_TYPE };
        private string[] STRING_FIELD_TYPES = new string[] { STRING_FIELD_TYPE };
        private string[] FIELD_TYPES = new string[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, GUID_FIELD_TYPE };

        /// <summary>
        /// Internal, so only code inside this assembly can create the provider with its connector.
        /// </summary>
        internal BasicBankTransactionUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        //====================================

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // Add global settings
            UnitDecimalPlaces.AddSetting(setting_definitions);

            // Unit decimal places is the only setting registered. UploadDocumentAsync and the item
            // browser read it back from the upload settings.
            return true;
        }

        //====================================

        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            // Arbitrary names are allowed so users can add fields such as "Line: Tracking
            // Category: Region", which no built-in field declares but the line builders recognise
            // by prefix.
            upload_field_set.AllowArbitraryFieldNameEntry = true;
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;

            // Transaction Type and Status Code default to RECEIVE and AUTHORISED, the same values
            // UploadDocumentAsync assigns before reading fields. An empty mapping therefore still
            // produces a valid type and status.
            upload_field_set.AddField(TYPE_FIELD_NAME, "RECEIVE", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Always, true);
            // Contact ID values chosen through the browser are written in braced GUID form, which
            // is 38 characters long.
            upload_field_set.AddField(CONTACT_ID_FIELD_NAME, "", false, GUID_FIELD_TYPES, GUID_FIELD_TYPE, 0, 38, ValueRequiredTypes.IfKeyFieldEmpty, true);
            upload_field_set.AddField(BANK_ACCOUNT_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, true);
            upload_field_set.AddField(IS_RECONCILED_FIELD_NAME, "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(DATE_FIELD_NAME, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(REFERENCE_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(CURRENCY_CODE_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, true);
            upload_field_set.AddField(CURRENCY_RATE_FIELD_NAME, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(URL_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(STATUS_CODE_FIELD_NAME, "AUTHORISED", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Always, true);
            upload_field_set.AddField(IS_TAX_INCLUSIVE_FIELD_NAME, "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(NET_TOTAL_FIELD_NAME, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(TAX_TOTAL_FIELD_NAME, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(GROSS_TOTAL_FIELD_NAME, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);

            // Defaults to "Yes", and UploadDocumentAsync reads this field by name unconditionally,
            // so it must stay in the built-in set.
            upload_field_set.AddField(ATTACH_DOCUMENT, "Yes", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            // Leaving this empty makes the `Line:` fields act as literal values for a single line.
            // Filling it makes them act as CSV column names.
            upload_field_set.AddField(LINE_ITEMS_INDEX_PATH_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 255, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(LINE_DESCRIPTION_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(LINE_QUANTITY_FIELD_NAME, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(LINE_UNIT_AMOUNT_FIELD_NAME, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);
            upload_field_set.AddField(LINE_ACCOUNT_CODE_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, true);
            upload_field_set.AddField(LINE_ITEM_CODE_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, true);
            upload_field_set.AddField(LINE_TAX_RATE_FIELD_NAME, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, true);
            upload_field_set.AddField(LINE_TOTAL_FIELD_NAME, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.IfKeyFieldEmpty, false);

            return ActionResult.Success;
        }

        //====================================

        public ActionResult GetCustomUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, ICustomFields custom_fields)
        {
            // No custom fields are added beyond the built-in and user-entered ones.
            return ActionResult.Success;
        }

        //====================================

        public ActionResult BrowseStaticFieldValue(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet current_field_set, string field_name, ref string field_value)
        {
            // The client is created before the switch, so an unreachable connection fails every
            // browse with Error, even for the fixed-list fields.
            XeroClient client = null;

            if (!_connector.CreateApiClient(context, connection_settings, out client))
                return ActionResult.Error;

            // Only fields with a case below can be browsed. Every other field name falls through
            // to Cancel.
            switch (field_name)
            {
                case TYPE_FIELD_NAME:
                    {
                        // Fixed choices matching what TransactionTypeNames converts at upload
                        // time. The current value is passed in as the preselection and the chosen
                        // string is written straight back.
                        List<string> types = new List<string> { "RECEIVE", "SPEND" };

                        return context.FormTools.ShowChooseFromListForm("Select Transaction Type", "", types, field_value, out field_value, null, context.OwnerWindow);
                    }

                case STATUS_CODE_FIELD_NAME:
                    {
                        List<string> statuses = new List<string> { "AUTHORISED", "DELETED" };

                        return context.FormTools.ShowChooseFromListForm("Select Transaction Status Code", "", statuses, field_value, out field_value, null, context.OwnerWindow);
                    }

                case CONTACT_ID_FIELD_NAME:
                    {
                        // The sorted sequence is reused by ElementAt below, so the chosen index
                        // refers to the same ordering as the names that were displayed.
                        var contacts = client.GetContactsAsync("", 100, false).GetAwaiter().GetResult().OrderBy(c => c.Name);
                        var contact_names = contacts.Select(c => c.Name);

                        ActionResult result = context.FormTools.ShowChooseFromListForm("Select Contact", "", contact_names, null, false, out IEnumerable<int> chosen_indexes, null, context.OwnerWindow);

                        if (result == ActionResult.Success)
                        {
                            var contact = contacts.ElementAt(chosen_indexes.First());

                            // Stores the ID in braced "B" format, which
                            // StringConverter.ConvertToGuid receives at upload time when building
                            // the Contact.
                            field_value = contact.ContactID.Value.ToString("B");
                        }

                        return result;
                    }

                case CURRENCY_CODE_FIELD_NAME:
                    {
                        // Currency codes are converted to strings here. At upload they are parsed
                        // back with Enum.Parse, which is case-sensitive, so picked values
                        // round-trip exactly.
                        var currencies = client.GetCurrenciesAsync("", 100, false).GetAwaiter().GetResult().OrderBy(c => c.Code).Select(c => c.Code.ToString());

                        return context.FormTools.ShowChooseFromListForm("Select Currency", "", currencies, field_value, out field_value, null, context.OwnerWindow);
                    }

                case BANK_ACCOUNT_FIELD_NAME:
                    {
                        var accounts = client.GetAccountsAsync("", 100, false).GetAwaiter().GetResult().OrderBy(i => i.Code);
                        var account_names = accounts.Select(i => i.Code + " - " + i.Name);

                        ActionResult result = context.FormTools.ShowChooseFromListForm("Select Account", "", account_names, null, false, out IEnumerable<int> chosen_indexes, null, context.OwnerWindow);

                        if (result == ActionResult.Success)
                        {
                            var account = accounts.ElementAt(chosen_indexes.First());

                            // Falls back to the account ID in "D" format when the account has no
                            // code. AccountLinkFromFieldValue recognises that GUID and sets
                            // AccountID instead of Code.
                            field_value = account.Code ?? account.AccountID.Value.ToString("D");
                        }

                        return result;
                    }

                case LINE_ACCOUNT_CODE_FIELD_NAME:
                    {
                        var accounts = client.GetAccountsAsync("", 100, false).GetAwaiter().GetResult().OrderBy(i => i.Code);
                        var account_names = accounts.Select(i => i.Code + " - " + i.Name);

                        ActionResult result = context.FormTools.ShowChooseFromListForm("Select Account", "", account_names, null, false, out IEnumerable<int> chosen_indexes, null, context.OwnerWindow);

                        if (result == ActionResult.Success)
                        {
                            var account = accounts.ElementAt(chosen_indexes.First());

                            // Unlike the bank account case, only the code is stored, because
                            // LineItem.AccountCode takes a code and has no ID fallback.
                            field_value = account.Code;
                        }

                        return result;
                    }

                case LINE_ITEM_CODE_FIELD_NAME:
                    {
                        // The configured decimal places are passed to the item lookup so unit
                        // prices are retrieved with the same precision used at upload.
                        int decimal_places = UnitDecimalPlaces.GetValue(upload_settings);
                        var items = client.GetItemsAsync("", 100, false, decimal_places).GetAwaiter().GetResult().OrderBy(i => i.Description);
                        var item_names = items.Select(i => i.Description);

                        ActionResult result = context.FormTools.ShowChooseFromListForm("Select Item", "", item_names, null, false, out IEnumerable<int> chosen_indexes, null, context.OwnerWindow);

                        if (result == ActionResult.Success)
                        {
                            var item = items.ElementAt(chosen_indexes.First());

                            // Items are listed and sorted by description, but the field receives
                            // the item code that LineItem.ItemCode expects.
                            field_value = item.Code;
                        }

                        return result;
                    }

                case LINE_TAX_RATE_FIELD_NAME:
                    {
                        var tax_rates = client.GetTaxRatesAsync("", 100, false).GetAwaiter().GetResult().OrderBy(i => i.Name);
                        var tax_rate_names = tax_rates.Select(i => i.Name);

                        ActionResult result = context.FormTools.ShowChooseFromListForm("Select Tax Rate", "", tax_rate_names, null, false, out IEnumerable<int> chosen_indexes, null, context.OwnerWindow);

                        if (result == ActionResult.Success)
                        {
                            var tax_rate = tax_rates.ElementAt(chosen_indexes.First());

                            // The list shows tax rate names, but the field stores the TaxType
                            // value, which is what LineItem.TaxType is set to at upload.
                            field_value = tax_rate.TaxType;
                        }

                        return result;
                    }
            }

            // Reached only for field names without a browse handler, so the caller sees a
            // cancelled browse and no value change.
            return ActionResult.Cancel;
        }

        //====================================

        public ActionResult UploadDocument(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path, string index_file_path, IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                // GetAwaiter().GetResult() blocks synchronously and rethrows the original
                // exception rather than an AggregateException. ex.Message below is therefore the
                // underlying error text, such as an Enum.Parse failure on an unknown currency
                // code.
                return UploadDocumentAsync(context, connection_settings, upload_settings, upload_field_set, document_path).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                context.LogException(ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Builds the transaction in three stages: defaults, then header fields, then line items.
        /// It then uploads the transaction and optionally attaches the document. It returns Error
        /// without throwing when the client or either API call fails.
        /// </summary>
        private async Task<ActionResult> UploadDocumentAsync(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSet upload_field_set, string document_path)
        {
            XeroClient api_client = null;

            if (!_connector.CreateApiClient(context, connection_settings, out api_client))
                return ActionResult.Error;

            BankTransaction transaction = new BankTransaction();

            // Defaults that stay in effect unless the matching field has a non-empty value,
            // because the loop skips empty values before the switch.
            transaction.LineAmountTypes = LineAmountTypes.Inclusive;

            transaction.Type = BankTransaction.TypeEnum.RECEIVE;
            transaction.Status = BankTransaction.StatusEnum.AUTHORISED;

            // Stays empty unless the index path field has a value, and that decides which
            // line-extraction branch runs below.
            string line_index_path = "";

            // Convert specified fields to transaction properties
            foreach (var field in upload_field_set.Fields)
            {
                context.LogDebugMessage("Field '" + field.Name + "' = '" + field.Value + "'");

                // Skipping empty values means an unmapped or blank field never overwrites a
                // default or an earlier setting.
                if (string.IsNullOrEmpty(field.Value))
                    continue;

                // Fields not matched here, including `Line:` fields and Attach Document, are
                // handled after the loop. Unknown names are ignored.
                switch (field.Name)
                {
                    case TYPE_FIELD_NAME:
                        transaction.Type = TransactionTypeNames.ToEnum(field.Value);
                        break;

                    case STATUS_CODE_FIELD_NAME:
                        transaction.Status = TransactionStatusNames.ToEnum(field.Value);
                        break;

                    case CONTACT_ID_FIELD_NAME:
                        transaction.Contact = new Contact { ContactID = StringConverter.ConvertToGuid(field.Value) };
                        break;

                    case CURRENCY_CODE_FIELD_NAME:
                        // Enum.Parse throws for a code not in CurrencyCode. The exception
                        // propagates to UploadDocument, which logs it and returns Error.
                        transaction.CurrencyCode = (CurrencyCode)Enum.Parse(typeof(CurrencyCode), field.Value);
                        break;

                    case CURRENCY_RATE_FIELD_NAME:
                        transaction.CurrencyRate = StringConverter.ConvertToDecimal(field.Value);
                        break;

                    case BANK_ACCOUNT_FIELD_NAME:
                        // Accepts either an account GUID or an account code, matching the two
                        // forms the bank account browser can produce.
                        transaction.BankAccount = AccountLinkFromFieldValue(field.Value);
                        break;

                    case IS_RECONCILED_FIELD_NAME:
                        transaction.IsReconciled = StringConverter.ConvertToBoolean(field.Value);
                        break;

                    case URL_FIELD_NAME:
                        transaction.Url = field.Value;
                        break;

                    case REFERENCE_FIELD_NAME:
                        transaction.Reference = field.Value;
                        break;

                    case DATE_FIELD_NAME:
                        transaction.Date = StringConverter.ConvertToDate(field.Value);
                        break;

                    case NET_TOTAL_FIELD_NAME:
                        transaction.SubTotal = StringConverter.ConvertToCurrency(field.Value);
                        break;

                    case TAX_TOTAL_FIELD_NAME:
                        transaction.TotalTax = StringConverter.ConvertToCurrency(field.Value);
                        break;

                    case GROSS_TOTAL_FIELD_NAME:
                        transaction.Total = StringConverter.ConvertToCurrency(field.Value);
                        break;

                    case IS_TAX_INCLUSIVE_FIELD_NAME:
                        // Overrides the Inclusive default only when the field is non-empty. A
                        // false conversion selects Exclusive line amounts.
                        transaction.LineAmountTypes = StringConverter.ConvertToBoolean(field.Value) ? LineAmountTypes.Inclusive : LineAmountTypes.Exclusive;
                        break;

                    case LINE_ITEMS_INDEX_PATH_FIELD_NAME:
                        line_index_path = field.Value;
                        break;
                }
            }

            // Uses IsNullOrWhiteSpace, so a path containing only spaces, which the loop above does
            // store, still selects the single-line branch.
            if (string.IsNullOrWhiteSpace(line_index_path))
            {
                context.LogDebugMessage("Extracting transaction line from upload fields");

                transaction.LineItems = GetTransactionLineFromUploadFields(context, upload_field_set.Fields);
            }
            else
            {
                // The document's directory is passed as the base for resolving the index path. For
                // example, "lines.csv" with a document at C:\in\doc.pdf is resolved using C:\in as
                // the base.
                line_index_path = FileSystemUtil.GetFullPath(line_index_path, System.IO.Path.GetDirectoryName(document_path));

                context.LogDebugMessage("Extracting transaction line(s) from line items index file");

                transaction.LineItems = GetTransactionLinesFromIndexFile(context, upload_field_set.Fields, line_index_path);
            }

            // The indexer assumes the field exists, which holds because GetBuiltinUploadFields
            // always declares it.
            bool attach_document = StringConverter.ConvertToBoolean(upload_field_set.Fields[ATTACH_DOCUMENT].Value);

            int decimal_places = UnitDecimalPlaces.GetValue(upload_settings);

            // ConfigureAwait(false) lets the continuation run without the calling context, which
            // UploadDocument is blocking on with GetResult.
            var api_result = await api_client.UploadTransactionAsync(transaction, decimal_places).ConfigureAwait(false);

            if (!api_result.Succeeded)
            {
                context.LogUserErrorMessage(api_result.ErrorMessage);
                return ActionResult.Error;
            }

            // The transaction has already been created by this point, so an attachment failure
            // returns Error while the transaction remains on the API side.
            if (attach_document)
            {
                // The attachment is keyed by the ID returned from the upload, not by anything in
                // the field set.
                Guid transaction_id = api_result.Value.BankTransactionID.Value;

                var api_attachment_result = await api_client.UploadBankTransactionAttachmentAsync(transaction_id, document_path).ConfigureAwait(false);

                if (!api_attachment_result.Succeeded)
                {
                    context.LogUserErrorMessage(api_attachment_result.ErrorMessage);
                    return ActionResult.Error;
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Converts a field value into an account object
        /// </summary>
        private Account AccountLinkFromFieldValue(string field_value)
        {
            Account account = new Account();

            Guid id = Guid.Empty;

            // Guid.TryParse accepts both the "D" form written by the bank account browser and the
            // braced form. Any other text, such as "090", is treated as an account code.
            if (Guid.TryParse(field_value, out id))
                account.AccountID = id;
            else
                account.Code = field_value;

            return account;
        }

        /// <summary>
        /// Builds exactly one line item from the literal values of the `Line:` fields. It returns a
        /// one-element list even when none of those fields has a value.
        /// </summary>
        private List<LineItem> GetTransactionLineFromUploadFields(IContext context, IFieldsView<ITargetField> upload_fields)
        {
            LineItem line = new LineItem();

            foreach (var field in upload_fields)
            {
                if (string.IsNullOrEmpty(field.Value))
                    continue;

                switch (field.Name)
                {
                    case LINE_ACCOUNT_CODE_FIELD_NAME:
                        line.AccountCode = field.Value;
                        break;

                    case LINE_DESCRIPTION_FIELD_NAME:
                        line.Description = field.Value;
                        break;

                    case LINE_TOTAL_FIELD_NAME:
                        line.LineAmount = StringConverter.ConvertToCurrency(field.Value);
                        break;

                    case LINE_TAX_RATE_FIELD_NAME:
                        line.TaxType = field.Value;
                        break;

                    case LINE_ITEM_CODE_FIELD_NAME:
                        line.ItemCode = field.Value;
                        break;

                    case LINE_QUANTITY_FIELD_NAME:
                        line.Quantity = StringConverter.ConvertToDecimal(field.Value);
                        break;

                    case LINE_UNIT_AMOUNT_FIELD_NAME:
                        line.UnitAmount = StringConverter.ConvertToCurrency(field.Value);
                        break;

                    default:
                        // Tracking fields are matched by prefix ignoring case, so "line: tracking
                        // category: Region" set to "North" adds a tracking entry with Name
                        // "Region" and Option "North".
                        if (field.Name.StartsWith(LINE_TRACKING_CATEGORY_FIELD_PREFIX, StringComparison.CurrentCultureIgnoreCase))
                        {
                            LineItemTracking tracking = new LineItemTracking();

                            // Trim removes the space after the colon, so the category name does
                            // not depend on spacing after the prefix.
                            tracking.Name = field.Name.Substring(LINE_TRACKING_CATEGORY_FIELD_PREFIX.Length).Trim();
                            tracking.Option = field.Value;

                            // The tracking list is created only when the first tracking field is
                            // found, so a line without tracking keeps Tracking as null.
                            if (line.Tracking == null)
                                line.Tracking = new List<LineItemTracking>();

                            context.LogDebugMessage("Adding tracking category '" + tracking.Name + "' option '" + tracking.Option + "'");

                            line.Tracking.Add(tracking);
                        }
                        break;
                }
            }

            return new List<LineItem> { line };
        }

        /// <summary>
        /// In this mode each `Line:` field's value is a CSV column name. Every data row yields one
        /// line item whose properties are read from those columns.
        /// </summary>
        private List<LineItem> GetTransactionLinesFromIndexFile(IContext context, IFieldsView<ITargetField> upload_fields, string index_file_path)
        {
            List<LineItem> lines = new List<LineItem>();

            var data = CsvReader.Open(index_file_path, true, true, true, context);

            // Row 0 is treated as the header, so a file with only a header, or an empty file, is
            // rejected. The exception reaches UploadDocument and becomes an Error result.
            if (data.LineCount <= 1)
                throw new Exception("CSV processing requires a header row and at least 1 line data row");

            // Only `Line:` fields with a column name set are kept, computed once and reused for
            // every row. This excludes the index path field and includes tracking-category fields.
            var fields = upload_fields.Where(i => i.Name.StartsWith("Line:") && !string.IsNullOrEmpty(i.Value)).ToArray();

            // Starts at 1 to skip the header. A file with a header and three data rows has
            // LineCount 4, so i runs from 1 to 3 and three lines are produced.
            for (int i = 1; i < data.LineCount; i++)
            {
                LineItem line = new LineItem();

                var row = data[i];

                context.LogDebugMessage("Processing CSV line {0}", i);

                foreach (var field in fields)
                {
                    // Looks up the column named by the field's value in this row. A blank cell
                    // leaves that property unset for this line only.
                    var field_value = row.GetColumnValue(field.Value);

                    if (string.IsNullOrEmpty(field_value))
                        continue;

                    switch (field.Name)
                    {
                        case LINE_ACCOUNT_CODE_FIELD_NAME:
                            line.AccountCode = field_value;
                            break;

                        case LINE_DESCRIPTION_FIELD_NAME:
                            line.Description = field_value;
                            break;

                        case LINE_TOTAL_FIELD_NAME:
                            line.LineAmount = StringConverter.ConvertToCurrency(field_value);
                            break;

                        case LINE_TAX_RATE_FIELD_NAME:
                            line.TaxType = field_value;
                            break;

                        case LINE_ITEM_CODE_FIELD_NAME:
                            line.ItemCode = field_value;
                            break;

                        case LINE_QUANTITY_FIELD_NAME:
                            line.Quantity = StringConverter.ConvertToDecimal(field_value);
                            break;

                        case LINE_UNIT_AMOUNT_FIELD_NAME:
                            line.UnitAmount = StringConverter.ConvertToCurrency(field_value);
                            break;

                        default:
                            // Same prefix rule as the single-line builder, but the option comes
                            // from this row's cell. Each row can therefore carry a different
                            // option for the same category.
                            if (field.Name.StartsWith(LINE_TRACKING_CATEGORY_FIELD_PREFIX, StringComparison.CurrentCultureIgnoreCase))
                            {
                                LineItemTracking tracking = new LineItemTracking();

                                tracking.Name = field.Name.Substring(LINE_TRACKING_CATEGORY_FIELD_PREFIX.Length).Trim();
                                tracking.Option = field_value;

                                if (line.Tracking == null)
                                    line.Tracking = new List<LineItemTracking>();

                                context.LogDebugMessage("Adding tracking category '" + tracking.Name + "' option '" + tracking.Option + "'");

                                line.Tracking.Add(tracking);
                            }
                            break;
                    }
                }

                // Every data row adds a line, even if all its mapped cells are empty.
                lines.Add(line);
            }

            return lines;
        }
    }
}
