/*
 * Defines the invoice upload fields, fills them from live accounting API lookups, and turns a
 * completed field set into Xero invoice, attachment and payment calls. GetBuiltinUploadFields
 * describes a header level plus two repeatable groups, line items and payments, each built from a
 * named template. BrowseStaticFieldValue and UploadDocumentAsync each create their own XeroClient
 * through the connector. The parse methods then read the same field and template names back.
 * Upload either adds the document to an existing invoice, or creates an invoice and then attaches
 * the document and posts payments, which need the invoice ID the API returns.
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
    [ActionDescriptor("Invoice", "Invoice")]
    class InvoiceUploadProvider : IUploadDocument
    {
        /// <summary>
        /// Field type names offered to the field set definition. Field values stay strings and are
        /// converted with the ConvertTo helpers when parsed.
        /// </summary>
        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string GUID_FIELD_TYPE = "Guid";
        private const string STRING_FIELD_TYPE = "String";

        /// <summary>
        /// Single-entry arrays are passed as a field's allowed types, so each built-in field offers
        /// exactly one type. FIELD_TYPES is the full list, used for arbitrary fields and for field
        /// sets.
        /// </summary>
        private string[] BOOLEAN_FIELD_TYPES = { BOOLEAN_FIELD_TYPE };
        private string[] CURRENCY_FIELD_TYPES = { CURRENCY_FIELD_TYPE };
        private string[] DATE_FIELD_TYPES = { DATE_FIELD_TYPE };
        private string[] DECIMAL_FIELD_TYPES = { DECIMAL_FIELD_TYPE };
        private string[] GUID_FIELD_TYPES = { GUID_FIELD_TYPE };
        private string[] STRING_FIELD_TYPES = { STRING_FIELD_TYPE };
        private string[] FIELD_TYPES = { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, GUID_FIELD_TYPE };

        /// <summary>
        /// Connector used to build a new API client on every browse and upload call. No client is
        /// cached in this class.
        /// </summary>
        private Connector _connector;

        internal InvoiceUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        /// <summary>
        /// Registers the unit decimal places setting. BrowseStaticFieldValue reads it back to fetch
        /// items, and UploadDocumentAsync reads it to upload the invoice.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            UnitDecimalPlaces.AddSetting(setting_definitions);

            return true;
        }

        /// <summary>
        /// Builds the field layout the parse methods expect. Header fields sit on the root set, and
        /// Line Items and Payments are repeatable groups whose entries come from the Line Item and
        /// Payment templates.
        /// </summary>
        public ActionResult GetBuiltinUploadFields(IContext context, ISettings connection_settings, ISettings upload_settings, IFieldSetDefinition upload_field_set)
        {
            upload_field_set.AllowArbitraryFieldNameEntry = true;
            upload_field_set.AvailableFieldTypes = FIELD_TYPES;

            // The defaults here are ACCPAY and SUBMITTED. If a user clears these fields,
            // ParseInvoiceFields falls back to ACCPAY and DRAFT instead.
            upload_field_set.AddField(HeaderFields.InvoiceType, "ACCPAY", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.FormUserAndSystem, true);
            upload_field_set.AddField(HeaderFields.StatusCode, "SUBMITTED", true, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.FormUserAndSystem, true);
            upload_field_set.AddField(HeaderFields.ContactId, "", false, GUID_FIELD_TYPES, GUID_FIELD_TYPE, 0, 38, ValueRequiredTypes.Ignored, true);
            upload_field_set.AddField(HeaderFields.CurrencyCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            upload_field_set.AddField(HeaderFields.CurrencyRate, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            upload_field_set.AddField(HeaderFields.InvoiceNumber, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            upload_field_set.AddField(HeaderFields.Reference, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            upload_field_set.AddField(HeaderFields.InvoiceDate, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            upload_field_set.AddField(HeaderFields.DueDate, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            upload_field_set.AddField(HeaderFields.IsTaxInclusive, "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            // Defaults to "Yes". UploadDocumentAsync reads it with ConvertToBoolean to decide
            // whether a newly created invoice gets the document attached.
            upload_field_set.AddField(HeaderFields.AttachDocument, "Yes", true, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            // When this holds an invoice GUID, upload skips invoice creation completely and only
            // attaches the document to that invoice.
            upload_field_set.AddField(HeaderFields.AttachDocumentToInvoice, "", false, GUID_FIELD_TYPES, GUID_FIELD_TYPE, 0, 38, ValueRequiredTypes.Ignored);

            // Line Items
            var line_items = upload_field_set.AddFieldSet(HeaderFields.LineItems, FIELD_TYPES, true, ValueRequiredTypes.FormUserAndSystem);
            // Each line item entry is stamped from this template. ParseInvoiceFields skips any
            // entry whose TemplateName does not match Templates.LineItem.
            var line_item_template = line_items.Templates.AddFieldSet(Templates.LineItem, FIELD_TYPES, true);
            line_item_template.AddField(LineFields.AccountCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            line_item_template.AddField(LineFields.Description, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            line_item_template.AddField(LineFields.Total, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            line_item_template.AddField(LineFields.TaxAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            line_item_template.AddField(LineFields.TaxRate, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            line_item_template.AddField(LineFields.ItemCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            line_item_template.AddField(LineFields.Quantity, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            line_item_template.AddField(LineFields.UnitAmount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);

            // Line Item Tracking Categories
            line_item_template.AddFieldSet(LineFields.TrackingCategories, FIELD_TYPES, true);

            // Seeds one entry. Entries are later processed in the order NaturalComparer gives
            // their names, not the order they were added.
            line_items.AddFieldSet("Line Item 1", line_item_template);

            // Payments
            var payments = upload_field_set.AddFieldSet(HeaderFields.Payments, FIELD_TYPES, true);
            var payment_template = payments.Templates.AddFieldSet(Templates.Payment, FIELD_TYPES, true);
            payment_template.AddField(PaymentFields.AccountCode, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            payment_template.AddField(PaymentFields.AccountId, "", false, GUID_FIELD_TYPES, GUID_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            payment_template.AddField(PaymentFields.Amount, "", false, CURRENCY_FIELD_TYPES, CURRENCY_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            payment_template.AddField(PaymentFields.CurrencyRate, "", false, DECIMAL_FIELD_TYPES, DECIMAL_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            payment_template.AddField(PaymentFields.Date, "", false, DATE_FIELD_TYPES, DATE_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            payment_template.AddField(PaymentFields.IsReconciled, "", false, BOOLEAN_FIELD_TYPES, BOOLEAN_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored, true);
            payment_template.AddField(PaymentFields.Reference, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);
            payment_template.AddField(PaymentFields.Status, "", false, STRING_FIELD_TYPES, STRING_FIELD_TYPE, 0, 0, ValueRequiredTypes.Ignored);

            // Seeds one payment entry. ParsePaymentFields processes payment entries the same way
            // line entries are processed: sorted by name and filtered by template.
            payments.AddFieldSet("Payment 1", payment_template);

            return ActionResult.Success;
        }

        /// <summary>
        /// No custom fields are contributed, so the call always reports success.
        /// </summary>
        public ActionResult GetCustomUploadFields(
            IContext context,
            ISettings connection_settings, ISettings upload_settings,
            IFieldSet current_field_set, ICustomFields custom_fields)
        {
            // Optional, unused
            return ActionResult.Success;
        }

        /// <summary>
        /// Opens a picker for a field and writes the choice into field_value. The client is created
        /// before the field is checked, so even the fixed-list pickers fail with Error if no client
        /// can be built.
        /// </summary>
        public ActionResult BrowseStaticFieldValue(
            IContext context,
            ISettings connection_settings, ISettings upload_settings,
            IFieldSet current_field_set, string field_name, ref string field_value)
        {
            if (!_connector.CreateApiClient(context, connection_settings, out XeroClient api_client))
            {
                return ActionResult.Error;
            }

            // Header Fields
            if (current_field_set == current_field_set.Root)
            {
                // Header level: the current set is its own Root. Header fields not listed in this
                // switch fall out of it and reach the final Unsupported return.
                switch (field_name)
                {
                    // The list form gets the current value and returns the chosen string straight
                    // into field_value.
                    case HeaderFields.InvoiceType:
                        // 2 choices only
                        var invoice_types = new List<string>();
                        invoice_types.Add("ACCPAY");
                        invoice_types.Add("ACCREC");

                        return context.FormTools.ShowChooseFromListForm(
                            "Select Invoice Type", "",
                            invoice_types, field_value, out field_value,
                            null, context.OwnerWindow);

                    case HeaderFields.StatusCode:
                        // 3 choices only
                        var invoice_status_codes = new List<string>();
                        invoice_status_codes.Add("DRAFT");
                        invoice_status_codes.Add("SUBMITTED");
                        invoice_status_codes.Add("AUTHORISED");
                        
                        return context.FormTools.ShowChooseFromListForm(
                            "Select Status Code", "",
                            invoice_status_codes, field_value, out field_value,
                            null, context.OwnerWindow);

                    // Pickers backed by API data show display text but keep the chosen index. The
                    // index is mapped back into the same ordered sequence, so duplicate names
                    // still resolve to the right record.
                    case HeaderFields.ContactId:
                        var contacts = api_client.GetContactsAsync().GetAwaiter().GetResult().OrderBy(c => c.Name);
                        var contact_names = contacts.Select(c => c.Name);

                        var result = context.FormTools.ShowChooseFromListForm(
                            "Select Contact", "",
                            contact_names,
                            null, default, out IEnumerable<int> contact_indexes,
                            null, context.OwnerWindow);

                        if (result == ActionResult.Success)
                        {
                            var selected_contact = contacts.ElementAt(contact_indexes.First());
                            // Stored with the "B" format, the GUID in braces. ParseInvoiceFields
                            // turns it back into a Guid with ConvertToGuid.
                            field_value = selected_contact.ContactID.Value.ToString("B");
                        }

                        return result;
                    // The picker stores the code's string form. ParseInvoiceFields later runs it
                    // through Enum.Parse, so the text must match a CurrencyCode member name.
                    case HeaderFields.CurrencyCode:
                        var currency_codes = api_client.GetCurrenciesAsync().GetAwaiter().GetResult().OrderBy(c => c.Code).Select(c => c.Code.ToString());

                        return context.FormTools.ShowChooseFromListForm(
                            "Select Currency", "",
                            currency_codes, field_value, out field_value,
                            null, context.OwnerWindow);
                }
            }
            // Line Item Fields
            else if (current_field_set.Definition.TemplateName == Templates.LineItem)
            {
                switch (field_name)
                {
                    case LineFields.AccountCode:
                        // The list shows "Code - Name", for example "200 - Sales", but only the
                        // Code is stored in the field.
                        var accounts = api_client.GetAccountsAsync().GetAwaiter().GetResult().OrderBy(i => i.Code);
                        var account_code_and_names = accounts.Select(i => i.Code + " - " + i.Name);

                        var account_result = context.FormTools.ShowChooseFromListForm(
                            "Select Account", "",
                            account_code_and_names,
                            null, default, out IEnumerable<int> account_indexes,
                            null, context.OwnerWindow);

                        if (account_result == ActionResult.Success)
                        {
                            var selected_account = accounts.ElementAt(account_indexes.First());
                            field_value = selected_account.Code;
                        }

                        return account_result;
                    case LineFields.ItemCode:
                        // Uses the unit decimal places upload setting. Items are listed by
                        // Description, and the selected item's Code is stored.
                        var no_of_decimal_places = UnitDecimalPlaces.GetValue(upload_settings);
                        var items = api_client.GetItemsAsync("", 100, false, no_of_decimal_places).GetAwaiter().GetResult().OrderBy(i => i.Description);
                        var item_names = items.Select(i => i.Description);

                        var item_result = context.FormTools.ShowChooseFromListForm(
                            "Select Item", "",
                            item_names,
                            null, default, out IEnumerable<int> item_indexes,
                            null, context.OwnerWindow);

                        if (item_result == ActionResult.Success)
                        {
                            var selected_item = items.ElementAt(item_indexes.First());
                            field_value = selected_item.Code;
                        }

                        return item_result;
                    case LineFields.TaxRate:
                        // Tax rates are shown by Name, but TaxType is stored. ParseLineItemFields
                        // copies that value into LineItem.TaxType.
                        var tax_rates = api_client.GetTaxRatesAsync().GetAwaiter().GetResult().OrderBy(i => i.Name);
                        var tax_rate_names = tax_rates.Select(i => i.Name);

                        var tax_result = context.FormTools.ShowChooseFromListForm(
                            "Select Tax Rate", "",
                            tax_rate_names,
                            null, default, out IEnumerable<int> tax_indexes,
                            null, context.OwnerWindow);

                        if (tax_result == ActionResult.Success)
                        {
                            var selected_tax = tax_rates.ElementAt(tax_indexes.First());
                            field_value = selected_tax.TaxType;
                        }

                        return tax_result;
                }
            }
            else if (current_field_set.Definition.TemplateName == Templates.Payment && (field_name == PaymentFields.AccountCode || field_name == PaymentFields.AccountId))
            {
                // Both payment account fields share one picker. The filter limits the list to bank
                // accounts or accounts with EnablePaymentsToAccount set.
                var accounts = api_client.GetAccountsAsync("Type == \"BANK\" OR EnablePaymentsToAccount == true", 0, true).GetAwaiter().GetResult().OrderBy(i => i.Code);
                var account_code_and_names = accounts.Select(i => i.Code + " - " + i.Name);

                var account_result = context.FormTools.ShowChooseFromListForm(
                    "Select Account", "",
                    account_code_and_names,
                    null, default, out IEnumerable<int> account_indexes,
                    null, context.OwnerWindow);

                if (account_result == ActionResult.Success)
                {
                    var selected_account = accounts.ElementAt(account_indexes.First());
                    // Account Code receives the account code. Account Id receives the AccountID in
                    // "D" format, hyphenated without braces.
                    field_value = field_name == PaymentFields.AccountCode ? selected_account.Code : selected_account.AccountID.Value.ToString("D");
                }

                return account_result;
            }

            // Indicates when the field doesn't support a browse facility
            return ActionResult.Unsupported;
        }

        /// <summary>
        /// Synchronous entry point that blocks on the async upload. Any exception, whether from a
        /// conversion, Enum.Parse or an API call, is logged, shown to the user, and reported as
        /// Error.
        /// </summary>
        public ActionResult UploadDocument(
            IContext context,
            ISettings connection_settings, ISettings upload_settings,
            IFieldSet upload_field_set, string document_path, string index_file_path,
            IDocumentReferenceCollection document_references, IDocumentInfo document_info)
        {
            try
            {
                return UploadDocumentAsync(context, connection_settings, upload_settings, upload_field_set, document_path).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                context.LogException(LogLevel.Error, ex);
                context.LogUserErrorMessage(ex.Message);
                return ActionResult.Error;
            }
        }

        /// <summary>
        /// Chooses between attach-only mode and create mode, based on the Attach Document To
        /// Invoice value.
        /// </summary>
        private async Task<ActionResult> UploadDocumentAsync(
            IContext context,
            ISettings connection_settings, ISettings upload_settings,
            IFieldSet upload_field_set, string document_path)
        {
            if (!_connector.CreateApiClient(context, connection_settings, out XeroClient api_client))
            {
                return ActionResult.Error;
            }

            // Read from BuiltinFields, whereas Attach Document below is read from Fields.
            var attach_document_to_invoice_guid = upload_field_set.BuiltinFields[HeaderFields.AttachDocumentToInvoice].Value;

            // Add an attachment to existing invoice?
            if (!string.IsNullOrEmpty(attach_document_to_invoice_guid))
            {
                context.LogDebugMessage(LogLevel.Debug, "Uploading attachment to invoice: " + attach_document_to_invoice_guid);

                // In this mode no invoice, line item or payment fields are parsed or sent. Only
                // the document is uploaded against the given invoice.
                var invoice_guid = attach_document_to_invoice_guid.ConvertToGuid();
                var attachment_result = await api_client.UploadInvoiceAttachmentAsync(invoice_guid, document_path).ConfigureAwait(false);

                if (!attachment_result.Succeeded)
                {
                    context.LogUserErrorMessage(attachment_result.ErrorMessage);
                    return ActionResult.Error;
                }
            }
            // Create a new Invoice
            else
            {
                // Create mode. Both the invoice and the payments are parsed before anything is
                // sent, so a conversion error throws before the API is called.
                var attach_document = upload_field_set.Fields[HeaderFields.AttachDocument].Value.ConvertToBoolean();
                var no_of_decimal_places = UnitDecimalPlaces.GetValue(upload_settings);

                var invoice = ParseInvoiceFields(context, upload_field_set);
                var payments = ParsePaymentFields(context, upload_field_set);

                // The decimal places setting is passed through with the invoice.
                var invoice_result = await api_client.UploadInvoiceAsync(invoice, no_of_decimal_places).ConfigureAwait(false);
                if (!invoice_result.Succeeded)
                {
                    context.LogUserErrorMessage(invoice_result.ErrorMessage);
                    return ActionResult.Error;
                }

                // The created invoice's ID, returned by the API, is the link used for the
                // attachment and for every payment.
                var invoice_guid = invoice_result.Value.InvoiceID.Value;

                // Upload document to Xero if 'Attach Document' checkbox is ticked
                if (attach_document)
                {
                    // On failure the invoice already exists in the ledger, and the method returns
                    // Error without posting any payments.
                    var attachment_result = await api_client.UploadInvoiceAttachmentAsync(invoice_guid, document_path).ConfigureAwait(false);
                    if (!attachment_result.Succeeded)
                    {
                        context.LogUserErrorMessage(attachment_result.ErrorMessage);
                        return ActionResult.Error;
                    }
                }

                // Payments are posted one at a time, in the sorted entry order. The first failure
                // stops the loop, and payments posted before it stay in place.
                foreach (var payment in payments.NonNull())
                {
                    context.LogDebugMessage(LogLevel.Debug, string.Format("Setting payment invoice id = '{0}'", invoice_guid));

                    // Links the payment to the invoice created above by ID only. This is why
                    // payments can only be sent after the invoice upload succeeds.
                    payment.Invoice = new Invoice { InvoiceID = invoice_guid };

                    var payment_result = await api_client.UploadPaymentAsync(payment).ConfigureAwait(false);
                    if (!payment_result.Succeeded)
                    {
                        context.LogUserErrorMessage(payment_result.ErrorMessage);
                        return ActionResult.Error;
                    }
                }
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Starts from the defaults of tax-inclusive amounts, ACCPAY and DRAFT. Header fields with
        /// a value override them, and then line items are appended from the Line Items group.
        /// </summary>
        private static Invoice ParseInvoiceFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Debug, "Parsing header fields");

            var invoice = new Invoice();
            invoice.LineAmountTypes = LineAmountTypes.Inclusive;
            invoice.Type = Invoice.TypeEnum.ACCPAY;
            invoice.Status = Invoice.StatusEnum.DRAFT;
            invoice.LineItems = new List<LineItem>();

            foreach (var field in field_set.BuiltinFields)
            {
                // Empty values are skipped, so the defaults above survive any blank header field.
                if (string.IsNullOrEmpty(field.Value))
                    continue;

                switch (field.Name)
                {
                    case HeaderFields.InvoiceType:
                        invoice.Type = InvoiceTypeNames.ToEnum(field.Value);
                        break;
                    case HeaderFields.StatusCode:
                        invoice.Status = InvoiceStatusNames.ToEnum(field.Value);
                        break;
                    case HeaderFields.ContactId:
                        invoice.Contact = new Contact { ContactID = field.Value.ConvertToGuid() };
                        break;
                    case HeaderFields.CurrencyCode:
                        // Enum.Parse is case-sensitive and throws on an unknown code.
                        // UploadDocument catches the exception and reports it.
                        invoice.CurrencyCode = (CurrencyCode)Enum.Parse(typeof(CurrencyCode), field.Value);
                        break;
                    case HeaderFields.CurrencyRate:
                        invoice.CurrencyRate = field.Value.ConvertToDecimal();
                        break;
                    case HeaderFields.InvoiceNumber:
                        invoice.InvoiceNumber = field.Value;
                        break;
                    case HeaderFields.Reference:
                        invoice.Reference = field.Value;
                        break;
                    case HeaderFields.InvoiceDate:
                        invoice.Date = field.Value.ConvertToDate();
                        break;
                    case HeaderFields.DueDate:
                        invoice.DueDate = field.Value.ConvertToDate();
                        break;
                    case HeaderFields.IsTaxInclusive:
                        // Any value that converts to true gives Inclusive, and anything else gives
                        // Exclusive. If the field is blank, the Inclusive default stays.
                        invoice.LineAmountTypes = field.Value.ConvertToBoolean() ? LineAmountTypes.Inclusive : LineAmountTypes.Exclusive;
                        break;
                }
            }

            context.LogDebugMessage(LogLevel.Debug, "Parsing invoice lines");

            // Ensure we process the line items in the correct sequence
            foreach (var line_field_set in field_set.BuiltinFieldSets[HeaderFields.LineItems].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
            {
                // Entries marked ignored are left out of the invoice entirely. Their position in
                // the sorted order then has no effect on the lines that remain.
                if (line_field_set.IsIgnored)
                {
                    context.LogDebugMessage(LogLevel.Debug, "Skipping '" + line_field_set.Name + "', field set is ignored");
                    continue;
                }

                // Entries not built from the Line Item template are skipped with a warning,
                // whereas ignored entries only get a debug message.
                if (line_field_set.Definition.TemplateName != Templates.LineItem)
                {
                    context.LogDebugMessage(LogLevel.Warn, "Skipping '" + line_field_set.Name + "', field set should be derived from template '" + Templates.LineItem + "'");
                }
                else
                {
                    context.LogDebugMessage(LogLevel.Debug, "Processing '" + line_field_set.Name + "'");

                    var line_item = ParseLineItemFields(context, line_field_set);
                    invoice.LineItems.Add(line_item);
                }
            }

            return invoice;
        }

        /// <summary>
        /// Copies non-empty built-in line fields into a LineItem, then adds tracking entries from
        /// the nested Tracking Categories set.
        /// </summary>
        private static LineItem ParseLineItemFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Debug, "Parsing line item fields");

            var line_item = new LineItem();

            foreach (var field in field_set.BuiltinFields)
            {
                if (string.IsNullOrEmpty(field.Value))
                    continue;

                switch (field.Name)
                {
                    case LineFields.AccountCode:
                        line_item.AccountCode = field.Value;
                        break;
                    case LineFields.Description:
                        line_item.Description = field.Value;
                        break;
                    case LineFields.Total:
                        // The Total field maps to LineAmount. Tax Amount and Unit Amount map to
                        // their fields of the same name.
                        line_item.LineAmount = field.Value.ConvertToCurrency();
                        break;
                    case LineFields.TaxAmount:
                        line_item.TaxAmount = field.Value.ConvertToCurrency();
                        break;
                    case LineFields.TaxRate:
                        line_item.TaxType = field.Value;
                        break;
                    case LineFields.ItemCode:
                        line_item.ItemCode = field.Value;
                        break;
                    case LineFields.Quantity:
                        line_item.Quantity = field.Value.ConvertToDecimal();
                        break;
                    case LineFields.UnitAmount:
                        line_item.UnitAmount = field.Value.ConvertToCurrency();
                        break;
                }
            }

            // Parse Tracking Categories
            if (!field_set.FieldSets[LineFields.TrackingCategories].IsIgnored)
            {
                // Every field in the tracking set becomes one entry. Unlike built-in fields, empty
                // values are not skipped, so a blank option is still sent.
                foreach (var field in field_set.FieldSets[LineFields.TrackingCategories].Fields)
                {
                    var tracking_category = new LineItemTracking();
                    tracking_category.Name = field.Name;
                    tracking_category.Option = field.Value;

                    // Tracking stays null unless the set has at least one field. The list is
                    // created on first use.
                    if (line_item.Tracking == null)
                    {
                        line_item.Tracking = new List<LineItemTracking>();
                    }

                    context.LogDebugMessage(LogLevel.Debug, "Adding tracking category '" + tracking_category.Name + "' option '" + tracking_category.Option + "'");

                    line_item.Tracking.Add(tracking_category);
                }
            }

            return line_item;
        }

        /// <summary>
        /// Returns an empty list when the Payments group is ignored. The ignore check looks up the
        /// group in FieldSets, while the loop reads it from BuiltinFieldSets.
        /// </summary>
        private static IEnumerable<Payment> ParsePaymentFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Debug, "Parsing payment fields");

            var payments = new List<Payment>();

            if (!field_set.FieldSets[HeaderFields.Payments].IsIgnored)
            {
                context.LogDebugMessage(LogLevel.Debug, "Parsing payment lines");

                // Ensure we process the payment items in the correct sequence
                foreach (var item_set in field_set.BuiltinFieldSets[HeaderFields.Payments].FieldSets.OrderBy(i => i.Name, new NaturalComparer()))
                {
                    // The same filtering as for line items: ignored entries and entries from other
                    // templates are skipped and logged, and only Payment template entries are
                    // parsed.
                    if (item_set.IsIgnored)
                    {
                        context.LogDebugMessage(LogLevel.Debug, "Skipping '" + item_set.Name + "', field set is ignored");
                    }
                    else if (item_set.Definition.TemplateName != Templates.Payment)
                    {
                        context.LogDebugMessage(LogLevel.Warn, "Skipping '" + item_set.Name + "', field set should be derived from template '" + Templates.Payment + "'");
                    }
                    else
                    {
                        context.LogDebugMessage(LogLevel.Debug, "Processing '" + item_set.Name + "'");

                        var payment = ParsePaymentItemFields(context, item_set);
                        payments.Add(payment);
                    }
                }
            }
            
            return payments;
        }

        /// <summary>
        /// Builds one Payment from the non-empty built-in fields of a payment entry. The invoice
        /// link is added later in UploadDocumentAsync.
        /// </summary>
        private static Payment ParsePaymentItemFields(IContext context, IFieldSet field_set)
        {
            context.LogDebugMessage(LogLevel.Debug, "Parsing payment item fields");

            var payment = new Payment();

            foreach (var field in field_set.BuiltinFields)
            {
                if (string.IsNullOrEmpty(field.Value))
                    continue;

                switch (field.Name)
                {
                    case PaymentFields.AccountCode:
                        // Account is created on first use and shared by both account fields. If
                        // Account Code and Account Id are both filled, one Account carries both
                        // values.
                        payment.Account = payment.Account ?? new Account();
                        payment.Account.Code = field.Value;
                        break;
                    case PaymentFields.AccountId:
                        payment.Account = payment.Account ?? new Account();
                        payment.Account.AccountID = field.Value.ConvertToGuid();
                        break;
                    case PaymentFields.Amount:
                        payment.Amount = field.Value.ConvertToCurrency();
                        break;
                    case PaymentFields.CurrencyRate:
                        payment.CurrencyRate = field.Value.ConvertToDecimal();
                        break;
                    case PaymentFields.Date:
                        payment.Date = field.Value.ConvertToDate();
                        break;
                    case PaymentFields.IsReconciled:
                        payment.IsReconciled = field.Value.ConvertToBoolean();
                        break;
                    case PaymentFields.Reference:
                        payment.Reference = field.Value;
                        break;
                    case PaymentFields.Status:
                        // Matching is case-insensitive, so "authorised" sets AUTHORISED. Any value
                        // other than AUTHORISED or DELETED leaves Status unset.
                        switch (field.Value.ToUpperInvariant())
                        {
                            case "AUTHORISED":
                                payment.Status = Payment.StatusEnum.AUTHORISED;
                                break;
                            case "DELETED":
                                payment.Status = Payment.StatusEnum.DELETED;
                                break;
                        }
                        break;
                }
            }

            return payment;
        }

        #region Constants
        /// <summary>
        /// These display strings both define the fields and look them up during browse and parse,
        /// so the definition and every lookup must use the same constant. LineFields and
        /// PaymentFields both hold "Account Code", and BrowseStaticFieldValue tells them apart by
        /// template name.
        /// </summary>
        private static class HeaderFields
        {
            public const string AttachDocument = "Attach Document";
            public const string AttachDocumentToInvoice = "Attach Document To Invoice";
            public const string ContactId = "Contact ID";
            public const string CurrencyCode = "Currency Code";
            public const string CurrencyRate = "Currency Rate";
            public const string InvoiceNumber = "Invoice Number";
            public const string Reference = "Reference";
            public const string InvoiceDate = "Invoice Date";
            public const string DueDate = "Due Date";
            public const string IsTaxInclusive = "Is Tax Inclusive";
            public const string StatusCode = "Status Code";
            public const string InvoiceType = "Invoice Type";
            public const string LineItems = "Line Items";
            public const string Payments = "Payments";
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
            public const string TrackingCategories = "Tracking Categories";
        }

        private static class PaymentFields
        {
            public const string AccountCode = "Account Code";
            public const string AccountId = "Account Id";
            public const string Date = "Date";
            public const string CurrencyRate = "Currency Rate";
            public const string Amount = "Amount";
            public const string Reference = "Reference";
            public const string IsReconciled = "Is Reconciled";
            public const string Status = "Status";
        }

        /// <summary>
        /// Compared with Definition.TemplateName to route browse requests and to filter entries
        /// during parsing.
        /// </summary>
        private static class Templates
        {
            public const string LineItem = "Line Item";
            public const string Payment = "Payment";
        }
        #endregion
    }
}
