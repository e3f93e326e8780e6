/*
 * Builds accounts-payable or receivable invoices in Xero from a document's upload fields, uploads
 * them, and can attach the source document and record a payment against the new invoice.
 * GetBuiltinUploadFields declares the field names the user maps. BrowseStaticFieldValue fills some
 * of them by fetching lists from the Xero API and letting the user pick one. UploadDocument runs
 * UploadDocumentAsync, which reads the header fields and takes invoice lines either from numbered
 * "Line" fields or from a CSV index file. It then creates the invoice, attaches the document and
 * pays it, in that order. The private nested classes hold the shared field-name constants and
 * parse "Line[n]: Name" field names.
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
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PriraTor.Connectors.Xero.Client.Actions
{
    /// <summary>
    /// Upload action that creates an invoice (or only attaches a document to an existing one)
    /// through the Xero client that the owning connector creates for each call.
    /// </summary>
    [ActionDescriptor("InvoiceBasic", "Invoice (Basic)")]
    internal class BasicInvoiceUploadProvider : IUploadDocument
    {
        /// <summary>
        /// Boolean field; when it converts to false, the invoice is created without the document
        /// attached.
        /// </summary>
        private const string ATTACH_DOCUMENT = "Attach Document";
        /// <summary>
        /// Invoice GUID field; when it is non-empty, the upload skips invoice creation and only
        /// attaches the document to that existing invoice.
        /// </summary>
        private const string ATTACH_DOCUMENT_TO_INVOICE = "Attach Document To Invoice";
        private const string CONTACT_ID_FIELD_NAME = "Contact ID";
        private const string CURRENCY_CODE_FIELD_NAME = "Currency Code";
        private const string CURRENCY_RATE_FIELD_NAME = "Currency Rate";
        private const string INVOICE_NUMBER_FIELD_NAME = "Invoice Number";
        private const string REFERENCE_FIELD_NAME = "Reference";
        private const string INVOICE_DATE_FIELD_NAME = "Invoice Date";
        private const string DUE_DATE_FIELD_NAME = "Due Date";
        private const string IS_TAX_INCLUSIVE_FIELD_NAME = "Is Tax Inclusive";
        private const string STATUS_CODE_FIELD_NAME = "Status Code";
        private const string INVOICE_TYPE_FIELD_NAME = "Invoice Type";
        /// <summary>
        /// Path to a CSV file holding the invoice lines; when it is blank, lines come from the
        /// "Line:" upload fields instead.
        /// </summary>
        private const string LINE_ITEMS_INDEX_PATH_FIELD_NAME = "Line Items Index Path";
        /// <summary>
        /// Prefix of per-line field names; LineUploadField also accepts a bracketed line number, as
        /// in "Line[2]: Total".
        /// </summary>
        private const string LINE_FIELD_PREFIX = "Line: ";
        private const string PAY_INVOICE_FIELD_NAME = "Pay Invoice";
        /// <summary>
        /// Prefix of payment field names; GetPaymentFromUploadFields strips it and matches the rest
        /// against PaymentFieldNames.
        /// </summary>
        private const string PAYMENT_FIELD_PREFIX = "Payment: ";
        private const string BOOLEAN_FIELD_TYPE = "Boolean";
        private const string CURRENCY_FIELD_TYPE = "Currency";
        private const string DATE_FIELD_TYPE = "Date";
        private const string DECIMAL_FIELD_TYPE = "Decimal";
        private const string GUID_FIELD_TYPE = "Guid";
        private const string STRING_FIELD_TYPE = "String";

        /// <summary>
        /// Source of the API client; CreateApiClient is called at the start of each browse and each
        /// upload rather than the client being kept here.
        /// </summary>
        private Connector _connector;

        /// <summary>
        /// Single-type arrays passed as availableFieldTypes, so each built-in field offers only its
        /// own type.
        /// </summary>
        private string[] BOOLEAN_FIELD_TYPES = new[] { BOOLEAN_FIELD_TYPE };

        private string[] CURRENCY_FIELD_TYPES = new[] { CURRENCY_FIELD_TYPE };

        private string[] DATE_FIELD_TYPES = new[] { DATE_FIELD_TYPE };

        private string[] DECIMAL_FIELD_TYPES = new[] { DECIMAL_FIELD_TYPE };

        private string[] GUID_FIELD_TYPES = new[] { GUID_FIELD_TYPE };

        private string[] STRING_FIELD_TYPES = new[] { STRING_FIELD_TYPE };

        /// <summary>
        /// Every type a user may choose for an arbitrary field they add.
        /// </summary>
        private string[] FIELD_TYPES = new[] { STRING_FIELD_TYPE, BOOLEAN_FIELD_TYPE, CURRENCY_FIELD_TYPE, DATE_FIELD_TYPE, DECIMAL_FIELD_TYPE, GUID_FIELD_TYPE };

        internal BasicInvoiceUploadProvider(Connector connector)
        {
            _connector = connector;
        }

        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            // Registers the unit decimal places setting, which is read back when fetching items
            // for browsing and when uploading the invoice.
            UnitDecimalPlaces.AddSetting(setting_definitions);
            return true;
        }

        public ActionResult GetBuiltinUploadFields(
            IContext context,
            ISettings connection_settings,
            ISettings upload_settings,
            IFieldSetDefinition upload_field_set)
        {
            // Arbitrary names let users add fields that are not declared below, such as numbered
            // lines ("Line[2]: Total") or "Line: Tracking Category: Region".
            upload_field_set.AllowArbitraryFieldNameEntry = true;

            upload_field_set.AvailableFieldTypes = FIELD_TYPES;

            // The declared defaults here are ACCPAY and SUBMITTED, but if the field ends up empty
            // at upload time, UploadDocumentAsync falls back to ACCPAY and DRAFT.
            upload_field_set.AddField(INVOICE_TYPE_FIELD_NAME, defaultValue: "ACCPAY", required: true, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, requiredValueType: ValueRequiredTypes.OnUpload, readOnly: true);

            upload_field_set.AddField(STATUS_CODE_FIELD_NAME, defaultValue: "SUBMITTED", required: true, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, requiredValueType: ValueRequiredTypes.OnUpload, readOnly: true);

            // Max length 38 fits the braced GUID form ("B" format) that BrowseStaticFieldValue
            // writes for a chosen contact.
            upload_field_set.AddField(CONTACT_ID_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: GUID_FIELD_TYPES, fieldType: GUID_FIELD_TYPE, maxLength: 38, readOnly: true);

            upload_field_set.AddField(CURRENCY_CODE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(CURRENCY_RATE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: DECIMAL_FIELD_TYPES, fieldType: DECIMAL_FIELD_TYPE);

            upload_field_set.AddField(INVOICE_NUMBER_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE);

            upload_field_set.AddField(REFERENCE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE);

            upload_field_set.AddField(INVOICE_DATE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: DATE_FIELD_TYPES, fieldType: DATE_FIELD_TYPE);

            upload_field_set.AddField(DUE_DATE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: DATE_FIELD_TYPES, fieldType: DATE_FIELD_TYPE);

            upload_field_set.AddField(IS_TAX_INCLUSIVE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: BOOLEAN_FIELD_TYPES, fieldType: BOOLEAN_FIELD_TYPE);

            upload_field_set.AddField(ATTACH_DOCUMENT, defaultValue: "Yes", required: true, availableFieldTypes: BOOLEAN_FIELD_TYPES, fieldType: BOOLEAN_FIELD_TYPE);

            // Same 38-character limit as Contact ID, sized for a braced GUID.
            upload_field_set.AddField(ATTACH_DOCUMENT_TO_INVOICE, defaultValue: "", required: false, availableFieldTypes: GUID_FIELD_TYPES, fieldType: GUID_FIELD_TYPE, maxLength: 38);

            // The path may be relative; at upload it is resolved with the document's folder as the
            // base directory.
            upload_field_set.AddField(LINE_ITEMS_INDEX_PATH_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, maxLength: 255);

            // The built-in line fields carry no line number, so LineUploadField groups them all on
            // the default line number.
            upload_field_set.AddField(LINE_FIELD_PREFIX + "Skip Line", defaultValue: "", required: false, availableFieldTypes: BOOLEAN_FIELD_TYPES, fieldType: BOOLEAN_FIELD_TYPE);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Account Code", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Description", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Total", defaultValue: "", required: false, availableFieldTypes: CURRENCY_FIELD_TYPES, fieldType: CURRENCY_FIELD_TYPE);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Tax Amount", defaultValue: "", required: false, availableFieldTypes: CURRENCY_FIELD_TYPES, fieldType: CURRENCY_FIELD_TYPE);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Tax Rate", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Item Code", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Quantity", defaultValue: "", required: false, availableFieldTypes: DECIMAL_FIELD_TYPES, fieldType: DECIMAL_FIELD_TYPE);

            upload_field_set.AddField(LINE_FIELD_PREFIX + "Unit Amount", defaultValue: "", required: false, availableFieldTypes: CURRENCY_FIELD_TYPES, fieldType: CURRENCY_FIELD_TYPE);

            // Payment fields below are read only when this field converts to true.
            upload_field_set.AddField(PAY_INVOICE_FIELD_NAME, defaultValue: "", required: false, availableFieldTypes: BOOLEAN_FIELD_TYPES, fieldType: BOOLEAN_FIELD_TYPE);

            // The account can be given by code or by ID; browsing either field offers the same
            // filtered account list.
            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Account Code", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Account Id", defaultValue: "", required: false, availableFieldTypes: GUID_FIELD_TYPES, fieldType: GUID_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Amount", defaultValue: "", required: false, availableFieldTypes: CURRENCY_FIELD_TYPES, fieldType: CURRENCY_FIELD_TYPE);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Currency Rate", defaultValue: "", required: false, availableFieldTypes: DECIMAL_FIELD_TYPES, fieldType: DECIMAL_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Date", defaultValue: "", required: false, availableFieldTypes: DATE_FIELD_TYPES, fieldType: DATE_FIELD_TYPE);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Is Reconciled", defaultValue: "", required: false, availableFieldTypes: BOOLEAN_FIELD_TYPES, fieldType: BOOLEAN_FIELD_TYPE, readOnly: true);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Reference", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE);

            upload_field_set.AddField(PAYMENT_FIELD_PREFIX + "Status", defaultValue: "", required: false, availableFieldTypes: STRING_FIELD_TYPES, fieldType: STRING_FIELD_TYPE);

            return ActionResult.Succeeded;
        }

        /// <summary>
        /// Adds no custom fields; returns success with nothing added.
        /// </summary>
        public ActionResult GetCustomUploadFields(
            IContext context,
            ISettings connection_settings,
            ISettings upload_settings,
            IFieldSet current_field_set,
            ICustomFields custom_fields)
        {
            return ActionResult.Succeeded;
        }

        public ActionResult BrowseStaticFieldValue(
            IContext context,
            ISettings connection_settings,
            ISettings upload_settings,
            IFieldSet current_field_set,
            string field_name,
            ref string field_value)
        {
            // The client is created before the switch, so a failure to create it fails the browse
            // for every field, including the fixed lists of invoice types and statuses.
            if (!_connector.CreateApiClient(context, connection_settings, out var client))
            {
                return ActionResult.LogAndReturnFailure;
            }

            switch (field_name)
            {
                case INVOICE_TYPE_FIELD_NAME:
                    List<string> invoice_types = new List<string>();
                    invoice_types.Add("ACCPAY");
                    invoice_types.Add("ACCREC");
                    // Passing field_value both in and out preselects the current value and
                    // replaces it with the user's choice.
                    return context.FormTools.ShowChooseFromListForm("Select Invoice Type", "",
                               invoice_types, field_value, out field_value, owner: context.OwnerWindow);
                case STATUS_CODE_FIELD_NAME:
                    List<string> statuses = new List<string>();
                    statuses.Add("DRAFT");
                    statuses.Add("SUBMITTED");
                    statuses.Add("AUTHORISED");
                    return context.FormTools.ShowChooseFromListForm("Select Status Code", "",
                                   statuses, field_value, out field_value, owner: context.OwnerWindow);
                case CONTACT_ID_FIELD_NAME:
                    // Sorted by name so that the order shown to the user is the order ElementAt
                    // indexes into below.
                    var contacts = client.GetContactsAsync("").GetAwaiter().GetResult().OrderBy(c => c.Name);
                    var contact_name_list = contacts.Select((c) => c.Name);
                    var result = context.FormTools.ShowChooseFromListForm("Select Contact", "",
                                   contact_name_list, null, false, out IEnumerable<int> index, owner: context.OwnerWindow);
                    if (result == ActionResult.Succeeded)
                    {
                        // Only the first selected index is used; ElementAt re-enumerates the same
                        // stable ordering, so the index maps back to the contact that was
                        // displayed at that position.
                        var contact = contacts.ElementAt(index.First());
                        // "B" format is the braced 36-digit form, 38 characters in total, matching
                        // the field's maxLength.
                        field_value = contact.ContactID.Value.ToString("B");
                    }
                    return result;
                case CURRENCY_CODE_FIELD_NAME:
                    var currencies = client.GetCurrenciesAsync().GetAwaiter().GetResult().OrderBy(c => c.Code);
                    var currency_list = currencies.Select((c) => c.Code.ToString());

                    return context.FormTools.ShowChooseFromListForm("Select Currency", "",
                                   currency_list, field_value, out field_value, owner: context.OwnerWindow);
                // Case labels are the unnumbered built-in names, so a numbered field such as
                // "Line[2]: Account Code" falls through to NoAction.
                case LINE_FIELD_PREFIX + LineFieldNames.AccountCode:
                    var accounts = client.GetAccountsAsync().GetAwaiter().GetResult().OrderBy(i => i.Code);
                    // Display text is "code - name", but only the account code is stored as the
                    // field value.
                    var account_list = accounts.Select(i => $"{i.Code} - {i.Name}");

                    result = context.FormTools.ShowChooseFromListForm("Select Account", "",
                        account_list, null, false, out index, owner: context.OwnerWindow);
                    if (result == ActionResult.Succeeded)
                    {
                        var account = accounts.ElementAt(index.First());
                        field_value = account.Code;
                    }
                    return result;
                case PAYMENT_FIELD_PREFIX + PaymentFieldNames.AccountCode:
                case PAYMENT_FIELD_PREFIX + PaymentFieldNames.AccountId:
                    // The where expression limits the list to bank accounts or accounts that
                    // accept payments.
                    accounts = client.GetAccountsAsync("Type == \"BANK\" OR EnablePaymentsToAccount == true", 0, true).GetAwaiter().GetResult().OrderBy(i => i.Code);
                    account_list = accounts.Select(i => $"{i.Code} - {i.Name}");

                    result = context.FormTools.ShowChooseFromListForm("Select Account", "",
                        account_list, null, false, out index, owner: context.OwnerWindow);
                    if (result == ActionResult.Succeeded)
                    {
                        var account = accounts.ElementAt(index.First());
                        // The same selection fills either field: the account code for "Payment:
                        // Account Code", or the GUID in hyphenated "D" form (36 characters) for
                        // "Payment: Account Id".
                        field_value = field_name == PAYMENT_FIELD_PREFIX + PaymentFieldNames.AccountCode ? account.Code : account.AccountID.Value.ToString("D");
                    }
                    return result;
                case LINE_FIELD_PREFIX + LineFieldNames.ItemCode:
                    // Item prices are fetched with the configured unit decimal places so they
                    // match the precision used at upload.
                    int decimal_places = UnitDecimalPlaces.GetValue(upload_settings);
                    var items = client.GetItemsAsync(unit_decimal_places: decimal_places).GetAwaiter().GetResult().OrderBy(i => i.Description);
                    // Items are listed by description, but the stored value is the item code.
                    var item_list = items.Select(i => i.Description);

                    result = context.FormTools.ShowChooseFromListForm("Select Item", "",
                        item_list, null, false, out index, owner: context.OwnerWindow);
                    if (result == ActionResult.Succeeded)
                    {
                        var item = items.ElementAt(index.First());
                        field_value = item.Code;
                    }
                    return result;
                case LINE_FIELD_PREFIX + LineFieldNames.TaxRate:
                    // Tax rates are shown by name but stored by their TaxType, which is what
                    // LineItem.TaxType receives at upload.
                    var tax_rates = client.GetTaxRatesAsync().GetAwaiter().GetResult().OrderBy(i => i.Name);
                    var tax_rate_list = tax_rates.Select(i => i.Name);

                    result = context.FormTools.ShowChooseFromListForm("Select Tax Rate", "",
                        tax_rate_list, null, false, out index, owner: context.OwnerWindow);
                    if (result == ActionResult.Succeeded)
                    {
                        var item = tax_rates.ElementAt(index.First());
                        field_value = item.TaxType;
                    }
                    return result;
            }

            // Fields with no browse support, such as Description or Total, leave field_value
            // unchanged.
            return ActionResult.NoAction;
        }

        public ActionResult UploadDocument(
            IContext context,
            ISettings connection_settings,
            ISettings upload_settings,
            IFieldSet upload_field_set,
            string document_path,
            string index_file_path,
            IDocumentReferenceCollection document_references,
            IDocumentInfo document_info)
        {
            try
            {
                // Blocks on the async upload; any exception thrown inside it, such as a bad enum
                // or a CSV format error, is logged, shown to the user and turned into a failure
                // result.
                return UploadDocumentAsync(context, connection_settings, upload_settings, upload_field_set, document_path).GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                context.LogException(LogLevel.Error, e);
                context.LogUserErrorMessage(e.Message);
                return ActionResult.LogAndReturnFailure;
            }
        }

        private async Task<ActionResult> UploadDocumentAsync(
            IContext context,
            ISettings connection_settings,
            ISettings upload_settings,
            IFieldSet upload_field_set,
            string document_path)
        {
            // A failed client creation returns failure before any field is read.
            if (!_connector.CreateApiClient(context, connection_settings, out var client))
            {
                return ActionResult.LogAndReturnFailure;
            }

            // Read by name from the built-in fields rather than from the loop below, so this mode
            // is decided before any invoice field is parsed.
            string attach_document_to_invoice = upload_field_set.BuiltinFields[ATTACH_DOCUMENT_TO_INVOICE].Value;

            if (!string.IsNullOrEmpty(attach_document_to_invoice))
            {
                context.LogDebugMessage(LogLevel.Trace, "Uploading attachment to invoice: " + attach_document_to_invoice);

                // Attach-only mode: no invoice is created and no payment is made, whatever the
                // other fields hold.
                Guid invoice_guid = StringConverter.ConvertToGuid(attach_document_to_invoice);

                // ConfigureAwait(false) keeps continuations off the captured context that the
                // blocking caller in UploadDocument is holding.
                var attach_result = await client.UploadInvoiceAttachmentAsync(invoice_guid, document_path).ConfigureAwait(false);
                if (!attach_result.Succeeded)
                {
                    context.LogUserErrorMessage(attach_result.ErrorMessage);
                    return ActionResult.LogAndReturnFailure;
                }
            }
            else
            {

                var invoice = new Invoice();
                invoice.LineAmountTypes = LineAmountTypes.Inclusive;       // default to tax inclusive
                invoice.Type = Invoice.TypeEnum.ACCPAY;                    // default to ACCPAY
                invoice.Status = Invoice.StatusEnum.DRAFT;                 // default to draft

                // Attaching defaults to true, so an empty "Attach Document" field still attaches.
                bool attach_document = true;
                bool pay_invoice = false;

                string line_items_index_path = "";

                // Only header fields match the switch; line and payment fields pass through
                // untouched here and are read by the helper methods.
                foreach (ITargetField field in upload_field_set.Fields)
                {
                    context.LogDebugMessage(LogLevel.Trace, "Field '" + field.Name + "' = '" + field.Value + "'");
                    // Empty values are skipped, so the defaults set above and the locals stay as
                    // they are for any field left blank.
                    if (string.IsNullOrEmpty(field.Value))
                    {
                        continue;
                    }

                    // Matching is exact and case-sensitive against the built-in names.
                    switch (field.Name)
                    {
                        case INVOICE_TYPE_FIELD_NAME:
                            invoice.Type = InvoiceTypeNames.ToEnum(field.Value);
                            break;
                        case STATUS_CODE_FIELD_NAME:
                            invoice.Status = InvoiceStatusNames.ToEnum(field.Value);
                            break;
                        case CONTACT_ID_FIELD_NAME:
                            invoice.Contact = new Contact()
                            {
                                ContactID = StringConverter.ConvertToGuid(field.Value)
                            };
                            break;
                        case CURRENCY_CODE_FIELD_NAME:
                            // Enum.Parse is case-sensitive here; an unknown code throws, which
                            // UploadDocument catches and reports.
                            invoice.CurrencyCode = (CurrencyCode)Enum.Parse(typeof(CurrencyCode), field.Value);
                            break;
                        case CURRENCY_RATE_FIELD_NAME:
                            invoice.CurrencyRate = StringConverter.ConvertToDecimal(field.Value);
                            break;
                        case INVOICE_NUMBER_FIELD_NAME:
                            invoice.InvoiceNumber = field.Value;
                            break;
                        case REFERENCE_FIELD_NAME:
                            invoice.Reference = field.Value;
                            break;
                        case INVOICE_DATE_FIELD_NAME:
                            invoice.Date = StringConverter.ConvertToDate(field.Value);
                            break;
                        case DUE_DATE_FIELD_NAME:
                            invoice.DueDate = StringConverter.ConvertToDate(field.Value);
                            break;
                        case IS_TAX_INCLUSIVE_FIELD_NAME:
                            // True selects Inclusive and false selects Exclusive; an empty field
                            // keeps the Inclusive default.
                            invoice.LineAmountTypes = StringConverter.ConvertToBoolean(field.Value) ? LineAmountTypes.Inclusive : LineAmountTypes.Exclusive;
                            break;
                        case LINE_ITEMS_INDEX_PATH_FIELD_NAME:
                            line_items_index_path = field.Value;
                            break;
                        case ATTACH_DOCUMENT:
                            attach_document = StringConverter.ConvertToBoolean(field.Value);
                            break;
                        case PAY_INVOICE_FIELD_NAME:
                            pay_invoice = StringConverter.ConvertToBoolean(field.Value);
                            break;
                    }
                }

                // A blank or whitespace path selects field-based lines; anything else is treated
                // as a CSV path.
                if (string.IsNullOrWhiteSpace(line_items_index_path))
                {
                    // line items field set from recognised invoices
                    context.LogDebugMessage(LogLevel.Trace, "Extracting invoice line from upload fields");
                    invoice.LineItems = GetInvoiceLineFromUploadFields(context, upload_field_set.Fields);
                }
                else
                {
                    // Resolved with the document's folder as the base, so a bare file name refers
                    // to a file beside the document.
                    line_items_index_path = FileSystemUtil.GetFullPath(line_items_index_path, Path.GetDirectoryName(document_path));
                    context.LogDebugMessage(LogLevel.Trace, "Extracting invoice line(s) from line items index file");
                    invoice.LineItems = GetInvoiceLinesFromIndexFile(context, upload_field_set.Fields, line_items_index_path);
                }

                var decimal_places = UnitDecimalPlaces.GetValue(upload_settings);
                // The invoice is created first because both the attachment and the payment need
                // the InvoiceID it returns.
                var invoice_result = await client.UploadInvoiceAsync(invoice, decimal_places).ConfigureAwait(false);
                if (!invoice_result.Succeeded)
                {
                    context.LogUserErrorMessage(invoice_result.ErrorMessage);
                    return ActionResult.LogAndReturnFailure;
                }

                // The ID comes from the created invoice returned by the API, not from the local
                // object sent.
                Guid invoice_guid = invoice_result.Value.InvoiceID.Value;

                // A failure here or in the payment step returns failure, but the invoice created
                // above is not removed by this code.
                if (attach_document)
                {
                    var attach_result = await client.UploadInvoiceAttachmentAsync(invoice_guid, document_path).ConfigureAwait(false);
                    if (!attach_result.Succeeded)
                    {
                        context.LogUserErrorMessage(attach_result.ErrorMessage);
                        return ActionResult.LogAndReturnFailure;
                    }
                }

                if (pay_invoice)
                {
                    var payment = GetPaymentFromUploadFields(context, upload_field_set.Fields);
                    context.LogDebugMessage(LogLevel.Trace,
                        $"Setting payment invoice id = '{invoice_guid}'");
                    // The payment refers to the invoice through a new Invoice object that carries
                    // only its ID.
                    payment.Invoice = new Invoice() { InvoiceID = invoice_guid };

                    var payment_result = await client.UploadPaymentAsync(payment).ConfigureAwait(false);
                    if (!payment_result.Succeeded)
                    {
                        context.LogUserErrorMessage(payment_result.ErrorMessage);
                        return ActionResult.LogAndReturnFailure;
                    }
                }
            }

            return ActionResult.Succeeded;
        }

        /// <summary>
        /// Builds one LineItem for each distinct line number among the "Line" fields, in ascending
        /// line-number order, and drops lines whose Skip Line value converts to true.
        /// </summary>
        private List<LineItem> GetInvoiceLineFromUploadFields(IContext context, IFieldsView<ITargetField> upload_fields)
        {
            var line_items = new List<LineItem>();

            var grouped_fields = upload_fields
                .Where(field => LineUploadField.IsLineField(field))
                .Select(field => new LineUploadField(field))
                .GroupBy(field => field.LineNo)
                .OrderBy(group => group.Key)
                .ToList();

            int row = 0;
            foreach (var group in grouped_fields)
            {
                row++;

                // The skip flag is taken from the first "Skip Line" field in this group; an empty
                // value means the line is not skipped.
                var skip_line_value = group.FirstOrDefault(field => field.Name == LineFieldNames.SkipLine)?.Value;
                if (!string.IsNullOrEmpty(skip_line_value) && StringConverter.ConvertToBoolean(skip_line_value))
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Skipping line #{row}");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Trace, $"Processing line #{row}");

                var line_item = new LineItem();

                foreach (var line_field in group)
                {
                    // Empty values leave the matching LineItem property unset, so blank mapped
                    // fields do not send zeros or empty strings.
                    if (string.IsNullOrEmpty(line_field.Value))
                        continue;

                    context.LogDebugMessage(LogLevel.Trace, "Setting '" + line_field.Name + "' = '" + line_field.Value + "'");

                    // Skip Line is not matched here; it reaches the default branch and is ignored
                    // because it lacks the tracking prefix.
                    switch (line_field.Name)
                    {
                        case LineFieldNames.AccountCode:
                            line_item.AccountCode = line_field.Value;
                            break;
                        case LineFieldNames.Description:
                            line_item.Description = line_field.Value;
                            break;
                        case LineFieldNames.Total:
                            line_item.LineAmount = StringConverter.ConvertToCurrency(line_field.Value);
                            break;
                        case LineFieldNames.TaxAmount:
                            line_item.TaxAmount = StringConverter.ConvertToCurrency(line_field.Value);
                            break;
                        case LineFieldNames.TaxRate:
                            line_item.TaxType = line_field.Value;
                            break;
                        case LineFieldNames.ItemCode:
                            line_item.ItemCode = line_field.Value;
                            break;
                        case LineFieldNames.Quantity:
                            line_item.Quantity = StringConverter.ConvertToDecimal(line_field.Value);
                            break;
                        case LineFieldNames.UnitAmount:
                            line_item.UnitAmount = StringConverter.ConvertToCurrency(line_field.Value);
                            break;
                        // Any other name is ignored unless it starts with the tracking prefix
                        // (case-insensitive).
                        default:
                            // Added tracking category to invoice item, otherwise PO won't be created
                            // refer to https://github.com/XeroAPI/net-standard-oauth2-sdk/issues/24
                            if (line_field.Name.StartsWith(LineFieldNames.TrackingCategoryPrefix, StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Example: "Line: Tracking Category: Region" with value "North"
                                // gives Name "Tracking Category: Region". Dropping the
                                // 18-character prefix and trimming leaves category "Region", with
                                // option "North".
                                var trackingCategory = new LineItemTracking
                                {
                                    Name = line_field.Name.Substring(LineFieldNames.TrackingCategoryPrefix.Length).Trim(),
                                    Option = line_field.Value
                                };
                                if (line_item.Tracking == null)
                                {
                                    line_item.Tracking = new List<LineItemTracking>();
                                }
                                context.LogDebugMessage(LogLevel.Trace, "Adding tracking category '{0}' option '{1}'",
                                    trackingCategory.Name, trackingCategory.Option);

                                line_item.Tracking.Add(trackingCategory);
                            }
                            break;
                    }
                }

                // The line is added even if every field in it was empty, giving a LineItem with no
                // values set.
                line_items.Add(line_item);
            }

            return line_items;
        }

        /// <summary>
        /// Builds one LineItem per CSV data row; here each line field's value names a CSV column
        /// rather than holding the data itself.
        /// </summary>
        private List<LineItem> GetInvoiceLinesFromIndexFile(IContext context, IFieldsView<ITargetField> upload_fields, string index_file_path)
        {
            var line_items = new List<LineItem>();

            // The first line is the header, so column references in field values can be resolved
            // by header name.
            var csv_file = CsvReader.Open(index_file_path, isFirstLineHeader: true, contentHasHeaders: true, enableCSVProcessing: true, logger: context);
            // LineCount includes the header, so at least 2 lines are needed: the header plus one
            // data row.
            if (csv_file.LineCount <= 1)
            {
                throw new Exception("CSV processing requires a header row and at least 1 line data row");
            }
            // Line numbers parsed from field names are ignored in this mode; every non-empty line
            // field applies to every row.
            var fields = upload_fields
                .Where(field => LineUploadField.IsLineField(field) && !string.IsNullOrEmpty(field.Value))
                .Select(field => new LineUploadField(field));

            int lines_total = csv_file.LineCount;
            // Row 0 is the header row, so data starts at row 1; log messages use this CSV row
            // index.
            for (int row = 1; row < lines_total; row++)
            {
                var file_line_values = csv_file[row];

                // The Skip Line field names a column; the row is skipped when that column's cell
                // converts to true.
                var skip_line_value = fields.FirstOrDefault(field => field.Name == LineFieldNames.SkipLine)?.Value;
                if (!string.IsNullOrEmpty(skip_line_value) && StringConverter.ConvertToBoolean(file_line_values.GetColumnValue(skip_line_value)))
                {
                    context.LogDebugMessage(LogLevel.Trace, $"Skipping line #{row}");
                    continue;
                }

                context.LogDebugMessage(LogLevel.Trace, $"Processing line #{row}");

                var line_item = new LineItem();

                foreach (var line_field in fields)
                {
                    // Looks up this row's cell in the column that the field's value refers to; an
                    // empty cell leaves the property unset.
                    string value = file_line_values.GetColumnValue(line_field.Value);

                    if (string.IsNullOrEmpty(value))
                        continue;

                    context.LogDebugMessage(LogLevel.Trace, "Setting '" + line_field.Name + "' = '" + value + "'");

                    switch (line_field.Name)
                    {
                        case LineFieldNames.AccountCode:
                            line_item.AccountCode = value;
                            break;
                        case LineFieldNames.Description:
                            line_item.Description = value;
                            break;
                        case LineFieldNames.Total:
                            line_item.LineAmount = StringConverter.ConvertToCurrency(value);
                            break;
                        case LineFieldNames.TaxAmount:
                            line_item.TaxAmount = StringConverter.ConvertToCurrency(value);
                            break;
                        case LineFieldNames.TaxRate:
                            line_item.TaxType = value;
                            break;
                        case LineFieldNames.ItemCode:
                            line_item.ItemCode = value;
                            break;
                        case LineFieldNames.Quantity:
                            line_item.Quantity = StringConverter.ConvertToDecimal(value);
                            break;
                        case LineFieldNames.UnitAmount:
                            line_item.UnitAmount = StringConverter.ConvertToCurrency(value);
                            break;
                        default:
                            // Added tracking category to invoice item, otherwise PO won't be created
                            // refer to https://github.com/XeroAPI/net-standard-oauth2-sdk/issues/24
                            if (line_field.Name.StartsWith(LineFieldNames.TrackingCategoryPrefix, StringComparison.CurrentCultureIgnoreCase))
                            {
                                var trackingCategory = new LineItemTracking
                                {
                                    Name = line_field.Name.Substring(LineFieldNames.TrackingCategoryPrefix.Length).Trim(),
                                    Option = value
                                };
                                if (line_item.Tracking == null)
                                {
                                    line_item.Tracking = new List<LineItemTracking>();
                                }
                                context.LogDebugMessage(LogLevel.Trace, "Adding tracking category '{0}' option '{1}'",
                                    trackingCategory.Name, trackingCategory.Option);

                                line_item.Tracking.Add(trackingCategory);
                            }
                            break;
                    }
                }

                line_items.Add(line_item);
            }

            return line_items;
        }

        /// <summary>
        /// Builds a Payment from every non-empty field whose name starts with "Payment: ", matching
        /// the remaining text to PaymentFieldNames.
        /// </summary>
        private Payment GetPaymentFromUploadFields(IContext context, IFieldsView<ITargetField> upload_fields)
        {
            var payment = new Payment();
            // Account is created up front so that either the code or the ID can be set on it.
            payment.Account = new Account();

            context.LogDebugMessage(LogLevel.Trace, "Reading payment details from upload fields");

            foreach (ITargetField field in upload_fields)
            {
                // The prefix check ignores case but the switch below is exact, so "payment:
                // Amount" passes the check and matches, while "Payment: amount" does not match any
                // case.
                if (string.IsNullOrEmpty(field.Value) || !field.Name.StartsWith(PAYMENT_FIELD_PREFIX, StringComparison.CurrentCultureIgnoreCase))
                    continue;

                // Example: "Payment: Amount" becomes "Amount" after removing the 9-character
                // prefix.
                var payment_field_name = field.Name.Substring(PAYMENT_FIELD_PREFIX.Length);
                context.LogDebugMessage(LogLevel.Trace, "Setting '" + payment_field_name + "' = '" + field.Value + "'");

                switch (payment_field_name)
                {
                    case PaymentFieldNames.AccountCode:
                        payment.Account.Code = field.Value;
                        break;
                    case PaymentFieldNames.AccountId:
                        payment.Account.AccountID = StringConverter.ConvertToGuid(field.Value);
                        break;
                    case PaymentFieldNames.Amount:
                        payment.Amount = StringConverter.ConvertToCurrency(field.Value);
                        break;
                    case PaymentFieldNames.CurrencyRate:
                        payment.CurrencyRate = StringConverter.ConvertToDecimal(field.Value);
                        break;
                    case PaymentFieldNames.Date:
                        payment.Date = StringConverter.ConvertToDate(field.Value);
                        break;
                    case PaymentFieldNames.IsReconciled:
                        payment.IsReconciled = StringConverter.ConvertToBoolean(field.Value);
                        break;
                    case PaymentFieldNames.Reference:
                        payment.Reference = field.Value;
                        break;
                    case PaymentFieldNames.Status:
                        // Only AUTHORISED and DELETED, in any letter case, set a status; any other
                        // text leaves Status unset.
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

        /// <summary>
        /// Names that follow the "Line:" or "Line[n]:" prefix; they must equal the suffixes used
        /// when the built-in line fields are declared, or the switches will not match.
        /// </summary>
        private static class LineFieldNames
        {
            public const string SkipLine = "Skip Line";
            public const string AccountCode = "Account Code";
            public const string Description = "Description";
            public const string Total = "Total";
            public const string TaxAmount = "Tax Amount";
            public const string TaxRate = "Tax Rate";
            public const string ItemCode = "Item Code";
            public const string Quantity = "Quantity";
            public const string UnitAmount = "Unit Amount";
            /// <summary>
            /// Case-insensitive prefix, inside the line field's name, that marks a tracking
            /// category; the text after it is the category name.
            /// </summary>
            public const string TrackingCategoryPrefix = "Tracking Category:";
        }

        /// <summary>
        /// Names that follow "Payment: "; they must equal the suffixes used when the built-in
        /// payment fields are declared.
        /// </summary>
        private static class PaymentFieldNames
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
        /// Parsed form of a "Line" upload field: the line number, the field name after the colon,
        /// and the raw value.
        /// </summary>
        private class LineUploadField
        {
            /// <summary>
            /// Matches "Line", an optional bracketed digit run, a colon, optional spaces and a
            /// name, ignoring case; "Line[12]:  Quantity" gives line "12" and name "Quantity".
            /// </summary>
            private static readonly Regex _lineFieldNameRegex = new Regex(@"^Line(\[(?<line>[0-9]+)\])?: *(?<name>.+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

            public LineUploadField(ITargetField field)
            {
                var match = _lineFieldNameRegex.Match(field.Name);
                // When there is no bracket, the line group does not take part in the match and its
                // Value is empty; that is passed to ForceConvertToInteger together with 1.
                var line_no_string = match.Groups["line"]?.Value;
                LineNo = StringConverter.ForceConvertToInteger(line_no_string, 1);
                // Assumes the name matched; callers filter with IsLineField first, otherwise Name
                // would be empty.
                Name = match.Groups["name"].Value;
                Value = field.Value;
            }

            public int LineNo { get; }
            public string Name { get; }
            public string Value { get; }

            /// <summary>
            /// Uses the same regex as the constructor, so every field it accepts can be parsed
            /// there, including "Line: Skip Line".
            /// </summary>
            public static bool IsLineField(ITargetField field)
            {
                return _lineFieldNameRegex.IsMatch(field.Name);
            }
        }
    }
}
