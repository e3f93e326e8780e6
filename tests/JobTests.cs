/*
 * Exercises the connector's jobs end to end against the shared test Xero server: signing in and
 * choosing a tenant, KFI lookups and browse dialogs, validation, the document uploads and the
 * browses on upload fields. xUnit makes a new JobTests for each test, so each gets a fresh
 * ConnectorHost whose connection points at that server. The server and its tenant data are shared
 * by the whole collection and keep whatever earlier tests created. Upload tests therefore find
 * their record with Last and a reference or number from their input, then check totals, lines,
 * tracking and attachments on the stored object. Input comes as inline "Key=Value" strings or as
 * sample files from the samples folder beside the test binaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Xero.Example;
using Xunit;

namespace PriraTor.Connectors.Xero.Tests
{
    /// <summary>Each job of the connector, run as the host runs it, on the example's sample input.</summary>
    [Collection("server")]
    public class JobTests
    {
        /// <summary>
        /// A "Key=Value" pair for KfiSettings whose query strips spaces from a contact's TaxNumber
        /// before comparing it with the F1 placeholder, so a number stored with spaces still
        /// matches the unspaced value put in F1; the validation cases below expect the plain
        /// comparison without Replace to find nothing for the same input.
        /// </summary>
        private const string TAX_NUMBER_QUERY = "PrimaryQuery=TaxNumber != NULL and TaxNumber.Replace(\" \",\"\") = \"<<F1>>\"";

        /// <summary>
        /// Resolved against the application base directory, so the sample files must sit in the
        /// test output folder at run time.
        /// </summary>
        private static readonly string SAMPLES = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples");

        private static readonly string DOCUMENT = Path.Combine(SAMPLES, "document.pdf");

        private readonly ServerFixture _server;

        private readonly ConnectorHost _host;

        public JobTests(ServerFixture server)
        {
            // xUnit passes the collection's shared ServerFixture; the host built next is new for
            // each test.
            _server = server;
            _host = new ConnectorHost(server);
        }

        private static string[] Sample(string name)
        {
            return File.ReadAllLines(Path.Combine(SAMPLES, name));
        }

        private HostSettings KfiSettings(params string[] values)
        {
            // Creates the browse action only to read its SettingDefinitions; the returned settings
            // hold those definitions plus the given pairs.
            return _host.Settings(_host.Actions.Create<IKfiBrowse>("").SettingDefinitions, values);
        }

        [Fact]
        public void Connection_SignInStoresATokenAndTheChosenTenant()
        {
            // Clearing Tenant and queuing "Demo Company (AU)" as the list answer makes the Tenant
            // browse choose that tenant; the token browse runs first and must succeed, and the
            // token check looks only for the text AccessToken in the stored value, not for a
            // particular token.
            _host.Connection["Tenant"].Value = "";
            _host.Context.ListAnswers.Enqueue("Demo Company (AU)");

            Assert.True(_host.Connection.Browse("AuthorisationToken", _host.Connection, _host.Context));
            Assert.True(_host.Connection.Browse("Tenant", _host.Connection, _host.Context));

            Assert.Contains("AccessToken", _host.Connection["AuthorisationToken"].Value);
            Assert.Equal("Demo Company (AU) || dd530390-0355-484f-a7a2-894bd120fa23", _host.Connection["Tenant"].Value);
        }

        [Fact]
        public void KfiLookup_FindsTheSupplierByTheTaxNumberInAPlaceholder()
        {
            // F1 fills the <<F1>> placeholder in the query; "old value", seeded as the current
            // display value, is replaced because of Replace Existing, and the hidden format adds
            // the contact's ID after its display value.
            _host.Context.FieldValues["F1"] = "12345678901";
            var settings = KfiSettings("BrowseMode=Select Contact", TAX_NUMBER_QUERY, "DisplayValueFormat=Supplier: {Name}", "HiddenValueFormat={ContactID}",
                "ExistingValueAction=Replace Existing");

            Assert.Equal(new[] { "Supplier: ABC Furniture", "b1cb1816-7d85-457c-9f32-2a1422d00e17" }, _host.Lookup("", settings, "old value"));
        }

        [Theory]
        [InlineData("Select Account", "Code = \"090\"", "{Name}", "true", "Business Bank Account")]
        [InlineData("Select Contact", "Name.StartsWith(\"Bay\")", "{Name}", "false", "Bayside Club")]
        [InlineData("Select Currency", "Code == \"AUD\"", "{Code} {Description}", "true", "AUD Australian Dollar")]
        [InlineData("Select Inventory Item", "Code = \"DESK\"", "{Description}", "false", "Oak office desk, 1600 mm")]
        [InlineData("Select Invoice", "InvoiceNumber = \"INV-0001\"", "{Contact.Name} {LineItems[0].Description}", "true", "Bayside Club Annual membership")]
        [InlineData("Select Purchase Order", "Reference = \"Paper\"", "{PurchaseOrderNumber}", "true", "PO-0002")]
        [InlineData("Select Purchase Order", "Reference = \"Paper\"", "{PurchaseOrderNumber}", "false", "PO-0002")]
        [InlineData("Select Tax Rate", "TaxType = \"INPUT\"", "{Name}", "false", "GST on Expenses")]
        [InlineData("Select Tracking Category", "Name = \"Region\"", "{Name}: {Options[1].Name}", "false", "Region: South")]
        [InlineData("Select Tracking Category Options", "Name = \"Department\"", "{Name}", "true", "Sales")]
        public void KfiLookup_EachBrowseModeFindsItsItem(string browse_mode, string query, string display_format, string use_caching, string expected)
        {
            // Without a HiddenValueFormat the lookup gives just the display value. The cases cover
            // both = and == in queries, nested paths and indexes in formats such as
            // {LineItems[0].Description} and {Options[1].Name}, and the purchase order query once
            // with caching and once without.
            var settings = KfiSettings("BrowseMode=" + browse_mode, "PrimaryQuery=" + query, "DisplayValueFormat=" + display_format, "UseCaching=" + use_caching);

            Assert.Equal(new[] { expected }, _host.Lookup("", settings));
        }

        [Theory]
        [InlineData("Keep Existing", "First Item", "Ignore", "Name = \"Bayside Club\"", "kept")]
        [InlineData("Replace Existing", "First Item", "Ignore", "Name = \"Bayside Club\"", "Bayside Club")]
        [InlineData("Replace Existing", "First Item", "Ignore", "Name = \"Nobody\"", "")]
        [InlineData("Replace Existing", "First Item", "Show Available Items", "Name = \"Nobody\"", "ABC Furniture|Bayside Club|City Agency|Office Supplies Ltd")]
        [InlineData("Replace Existing", "All Items", "Ignore", "Name.StartsWith(\"A\") or Name.StartsWith(\"B\")", "ABC Furniture|Bayside Club")]
        [InlineData("Show Available Items", "First Item", "Ignore", "Name = \"Bayside Club\"", "ABC Furniture|Bayside Club|City Agency|Office Supplies Ltd")]
        public void KfiLookup_ExistingValueResultTypeAndFallbackDecideWhatIsReturned(string existing_value_action, string result_type, string fallback, string query, string expected)
        {
            var settings = KfiSettings("BrowseMode=Select Contact", "PrimaryQuery=" + query, "DisplayValueFormat={Name}", "DisplayAsList=true",
                "ExistingValueAction=" + existing_value_action, "PrimaryQueryResultType=" + result_type, "PrimaryQueryFallbackAction=" + fallback);

            // Every case starts with "kept" as the current value. Keep Existing leaves it; Replace
            // Existing gives the match, an empty result when nothing matches under the Ignore
            // fallback, and the contact list under the Show Available Items fallback. All Items
            // returns each contact the "or" query matches, and Show Available Items as the
            // existing value action lists contacts even though the query matches one. Only the
            // first four entries are compared, joined with '|'.
            Assert.Equal(expected, string.Join("|", _host.Lookup("", settings, "kept").Take(4)));
        }

        [Theory]
        [InlineData("Select Invoice", "{InvoiceNumber}", "{InvoiceID}", "bayside", "INV-0001", "344e7650-5394-4be7-8b41-ab84f95bf027")]
        [InlineData("Select Currency", "{Code}", "{Description}", "us", "USD", "United States Dollar")]
        public void KfiBrowseDialog_SearchesAndReturnsTheChosenItem(string browse_mode, string display_format, string hidden_format, string search_text, string expected_display, string expected_hidden)
        {
            // Caching is off so the search goes to the server; the FormDriver steps are played on
            // the dialog in order while the using block is open, and the chosen row gives exactly
            // one display and one hidden value, e.g. INV-0001 and its InvoiceID for the search
            // text "bayside".
            var settings = KfiSettings("BrowseMode=" + browse_mode, "DisplayValueFormat=" + display_format, "HiddenValueFormat=" + hidden_format, "UseCaching=false");
            var display = new List<string>();
            var hidden = new List<string>();

            using (new FormDriver(new[] { "search_text_box=" + search_text, "search_button", "results_grid=" + expected_display, "ok_button" }))
            {
                Assert.Equal(ActionResult.Success, _host.Actions.Create<IKfiBrowse>("").ShowBrowseDialog(_host.Context, _host.Connection, settings, display, hidden));
            }

            Assert.Equal(new[] { expected_display }, display);
            Assert.Equal(new[] { expected_hidden }, hidden);
        }

        [Fact]
        public void KfiBrowseDialog_AddButtonCreatesTheContactInXero()
        {
            var settings = KfiSettings("BrowseMode=Select Contact", "DisplayValueFormat={Name}", "HiddenValueFormat={ContactID}");
            var display = new List<string>();
            var hidden = new List<string>();

            using (new FormDriver(new[] { "add_button", "name_text_box=Harbour Lights Ltd", "tax_number_text_box=11 222 333 444", "ok_button", "ok_button" }))
            {
                Assert.Equal(ActionResult.Success, _host.Actions.Create<IKfiBrowse>("").ShowBrowseDialog(_host.Context, _host.Connection, settings, display, hidden));
            }

            // The new contact is found on the shared server by name, so it stays there for later
            // tests in the run; its TaxNumber keeps the spaces typed into the form, and its
            // ContactID is the hidden value the dialog returned.
            var created = _server.Tenant.Contacts.Single(c => c.Name == "Harbour Lights Ltd");
            Assert.Equal("11 222 333 444", created.TaxNumber);
            Assert.Equal(new[] { created.ContactID.ToString() }, hidden);
        }

        [Fact]
        public void KfiBrowseDialog_CancelWhileTheContactIsBeingCreatedStillReturnsIt()
        {
            const string CONTACT_ID = "5d2c4c1e-9c3b-4a47-8d53-0f7e1c8a6b21";
            // The scripted server answers three requests in turn: an empty contact list, a 429
            // with body "{}", then a list holding the new contact; counting three requests shows
            // the 429 led to a further request, and the ID still comes back although cancel was
            // pressed while the contact was being created.
            using (var api = new XeroClientTests.ScriptedServer((200, "{\"Contacts\":[]}", null), (429, "{}", "1"), (200, "{\"Contacts\":[{\"ContactID\":\"" + CONTACT_ID + "\",\"Name\":\"Slow Lane Ltd\"}]}", null)))
            using (new FormDriver(new[] { "add_button", "name_text_box=Slow Lane Ltd", "ok_button", "cancel_button", "ok_button" }))
            {
                // Only this host is sent to the scripted server; the shared fixture server and
                // other tests' hosts are untouched, and both using blocks end the scripted server
                // and the form script when the test finishes.
                _host.Connection["ApiAddress"].Value = api.Address;
                var settings = KfiSettings("BrowseMode=Select Contact", "DisplayValueFormat={Name}", "HiddenValueFormat={ContactID}");
                var hidden = new List<string>();

                Assert.Equal(ActionResult.Success, _host.Actions.Create<IKfiBrowse>("").ShowBrowseDialog(_host.Context, _host.Connection, settings, new List<string>(), hidden));
                Assert.Equal(new[] { CONTACT_ID }, hidden);
                Assert.Equal(3, api.Requests.Count);
            }
        }

        [Theory]
        [InlineData("", "Select Contact", "DisplayValueFormat", "{Name}|{EmailAddress}", "{Code}{Name}{EmailAddress}")]
        [InlineData("", "Select Tax Rate", "HiddenValueFormat", "{ContactID}", null)]
        [InlineData("LookupTrackingCategoryOptions", "", "HiddenValueFormat", "{TrackingOptionID}", "{TrackingOptionID}")]
        public void KfiSetup_FormatBrowseAddsTheChosenPropertiesOfTheLookupType(string action_id, string browse_mode, string setting, string answer, string expected)
        {
            // BrowseMode is set only when the case names a mode.
            var settings = _host.Settings(_host.Actions.Create<IKfiBrowse>(action_id).SettingDefinitions);
            if (browse_mode != "")
            {
                settings["BrowseMode"].Value = browse_mode;
            }
            // The queued answer is the list choice for the format browse, with several properties
            // joined by '|'.
            _host.Context.ListAnswers.Enqueue(answer);

            // A null expected means the browse must return false and leave the setting empty, as
            // with {ContactID} under Select Tax Rate; in the first case the two chosen properties
            // end up after {Code} in the stored format.
            Assert.Equal(expected != null, settings.Browse(setting, _host.Connection, _host.Context));
            Assert.Equal(expected ?? "", settings[setting].Value);
        }

        [Theory]
        [InlineData("Name.StartsWith(\"<<F1>>\")", "North|6c1868f0-d431-472d-b951-cfa7f6ec15bd")]
        [InlineData("", "North|South|6c1868f0-d431-472d-b951-cfa7f6ec15bd|8b2fce6d-f5dc-4f05-a167-23208c00f1ff")]
        public void TrackingOptions_ListsTheCategorysOptionsFilteredByTheClause(string filter, string expected)
        {
            // F1 is "N", so the filter Name.StartsWith("<<F1>>") keeps North only, while no filter
            // returns both options; Lookup lists display values before hidden ones, hence
            // North|South followed by their two TrackingOptionIDs.
            _host.Context.FieldValues["F1"] = "N";
            var settings = _host.Settings(_host.Actions.Create<IKfiBrowse>("LookupTrackingCategoryOptions").SettingDefinitions,
                "Tracking Category=Region", "Filter=" + filter, "HiddenValueFormat={TrackingOptionID}");

            Assert.Equal(expected, string.Join("|", _host.Lookup("LookupTrackingCategoryOptions", settings)));
        }

        [Fact]
        public void TrackingOptions_AnUnknownCategoryFails()
        {
            // Called directly instead of through Lookup, which would assert success; an unknown
            // category name fails the action and adds the quoted message to the context's user
            // errors.
            var lookup = _host.Actions.Create<IKfiBrowse>("LookupTrackingCategoryOptions");
            var settings = _host.Settings(lookup.SettingDefinitions, "Tracking Category=Colour");

            Assert.Equal(ActionResult.Failure, lookup.GetFieldValues(_host.Context, _host.Connection, settings, new List<string>(), new List<string>()));
            Assert.Contains("Could not find Tracking Category 'Colour'.", _host.Context.UserErrors);
        }

        [Theory]
        [InlineData("Success When Exists", "Contact", "TaxNumber != NULL and TaxNumber.Replace(\" \",\"\") = \"<<F1>>\"", true)]
        [InlineData("Success When Exists", "Contact", "TaxNumber = \"<<F1>>\"", false)]
        [InlineData("Fail When Exists", "Contact", "TaxNumber != NULL and TaxNumber.Replace(\" \",\"\") = \"<<F1>>\"", false)]
        [InlineData("Success When Exists", "Tracking Category Option", "Name = \"Region\"", true)]
        public void Validation_IsValidWhenTheLookupFindsItemsOrNoneAsTheModeSays(string mode, string lookup_type, string query, bool expected)
        {
            // ValidateValues succeeds as an action in every case and the verdict is in is_valid:
            // Fail When Exists with a query that finds the contact gives false, and the plain
            // TaxNumber comparison without Replace finds nothing, so Success When Exists gives
            // false there too.
            _host.Context.FieldValues["F1"] = "12345678901";
            var validation = _host.Actions.Create<IValidation>("");
            var settings = _host.Settings(validation.SettingDefinitions, "ValidationMode=" + mode, "LookupType=" + lookup_type, "LookupQuery=" + query);

            Assert.Equal(ActionResult.Success, validation.ValidateValues(_host.Context, _host.Connection, settings, new[] { "12345678901" }, new List<string>(), out bool is_valid));
            Assert.Equal(expected, is_valid);
        }

        [Fact]
        public void Validation_ABlankLookupQueryIsRefused()
        {
            var validation = _host.Actions.Create<IValidation>("");
            var settings = _host.Settings(validation.SettingDefinitions, "LookupType=Contact", "LookupQuery=<<F1>>");
            // F1 is set empty after the settings are built, so the placeholder is resolved when
            // validation runs: the LookupQuery <<F1>> becomes blank, and the action fails with
            // exactly one error and is_valid false.
            _host.Context.FieldValues["F1"] = "";
            var errors = new List<string>();

            Assert.Equal(ActionResult.Failure, validation.ValidateValues(_host.Context, _host.Connection, settings, new[] { "" }, errors, out bool is_valid));
            Assert.False(is_valid);
            Assert.Equal(new[] { "Validation lookup must not be blank" }, errors);
        }

        [Fact]
        public void InvoiceUpload_CreatesTheInvoiceWithItsLinesAttachmentAndPayment()
        {
            Assert.Equal(ActionResult.Success, _host.Upload("Invoice", DOCUMENT, Sample("invoice.txt")));

            // The server keeps invoices from earlier uploads, so Last picks the newest with this
            // reference. The two lines come to 900 + 60 = 960, the total of 1104 adds 144 tax (15%
            // of 960), and an AmountDue of 604 shows 500 was paid.
            var invoice = _server.Tenant.Invoices.Last(i => i.Reference == "Office fit-out");
            Assert.Equal("SUP-1001", invoice.InvoiceNumber);
            Assert.Equal(new[] { 900m, 60m }, invoice.LineItems.Select(l => l.LineAmount.Value));
            Assert.Equal("Region=North", string.Join(",", invoice.LineItems[0].Tracking.Select(t => t.Name + "=" + t.Option)));
            Assert.Equal(1104m, invoice.Total);
            Assert.Equal(604m, invoice.AmountDue);
            Assert.True(invoice.HasAttachments);
        }

        [Fact]
        public void InvoiceUpload_AttachesTheDocumentToAnExistingInvoice()
        {
            // The invoice object is taken from the server before the upload; HasAttachments on
            // that same instance and an unchanged invoice count show the document was added to it
            // and no invoice was created.
            var invoice = _server.Tenant.Invoices.Single(i => i.InvoiceNumber == "INV-0002");
            int count = _server.Tenant.Invoices.Count;

            Assert.Equal(ActionResult.Success, _host.Upload("Invoice", DOCUMENT, "Attach Document To Invoice=" + invoice.InvoiceID));

            Assert.True(invoice.HasAttachments);
            Assert.Equal(count, _server.Tenant.Invoices.Count);
        }

        [Fact]
        public void BankTransactionUpload_CreatesTheTransactionWithTrackedLines()
        {
            Assert.Equal(ActionResult.Success, _host.Upload("BankTransaction", DOCUMENT, Sample("bank-transaction.txt")));

            // A total of 103.5 with 13.5 tax leaves 90 before tax, and the single line carries
            // Admin in its Department tracking.
            var transaction = _server.Tenant.BankTransactions.Last(t => t.Reference == "Stationery");
            Assert.Equal(103.5m, transaction.Total);
            Assert.Equal(13.5m, transaction.TotalTax);
            Assert.Equal("Admin", transaction.LineItems.Single().Tracking.Single(t => t.Name == "Department").Option);
            Assert.True(transaction.HasAttachments);
        }

        [Fact]
        public void CreditNoteUpload_CreatesTheCreditNote()
        {
            Assert.Equal(ActionResult.Success, _host.Upload("CreditNote", DOCUMENT, Sample("credit-note.txt")));

            // A total of 230 less 30 tax leaves 200 on the one line, which is tracked to South.
            var credit_note = _server.Tenant.CreditNotes.Last(c => c.CreditNoteNumber == "SC-77");
            Assert.Equal(230m, credit_note.Total);
            Assert.Equal(30m, credit_note.TotalTax);
            Assert.Equal("South", credit_note.LineItems.Single().Tracking.Single().Option);
            Assert.True(credit_note.HasAttachments);
        }

        [Fact]
        public void BasicInvoiceUpload_SkipsMarkedLinesAndPaysTheInvoice()
        {
            Assert.Equal(ActionResult.Success, _host.Upload("InvoiceBasic", DOCUMENT, Sample("invoice-basic.txt")));

            // Only one line item remains after the marked lines are skipped; an AmountDue of 0 and
            // the PAID status show the payment covered the whole invoice.
            var invoice = _server.Tenant.Invoices.Last(i => i.Reference == "Hall hire");
            Assert.Equal("Hall hire, Saturday", invoice.LineItems.Single().Description);
            Assert.Equal("Region", invoice.LineItems.Single().Tracking.Single().Name);
            Assert.Equal(0m, invoice.AmountDue);
            Assert.Equal("PAID", invoice.Status.ToString());
        }

        [Fact]
        public void BasicInvoiceUpload_GroupsNumberedLineFieldsInLineOrder()
        {
            // Line fields are grouped by their number and ordered by it as a number: the
            // unnumbered "Line" fields and "Line[1]" form the first line (First with account code
            // 400), then Line[2], then Line[10], while text order would put "10" before "2". Lines
            // given no Account Code show nothing after the space, hence "Second " and "Third ".
            Assert.Equal(ActionResult.Success, _host.Upload("InvoiceBasic", DOCUMENT, "Reference=Grouped lines", "Contact ID=ce9c02e4-aafb-4062-97ff-bbaaeca05990", "Attach Document=No",
                "Line[10]: Description=Third", "Line[10]: Unit Amount=3", "Line[2]: Description=Second", "Line[2]: Unit Amount=2",
                "Line: Description=First", "Line: Unit Amount=1", "Line[1]: Account Code=400"));

            var lines = _server.Tenant.Invoices.Last(i => i.Reference == "Grouped lines").LineItems;
            Assert.Equal("First 400|Second |Third ", string.Join("|", lines.Select(l => l.Description + " " + l.AccountCode)));
        }

        [Fact]
        public void BasicInvoiceUpload_ReadsItsLinesFromTheIndexCsv()
        {
            // The two lines come from the CSV that the sample names, and they total 150.5.
            Assert.Equal(ActionResult.Success, _host.Upload("InvoiceBasic", DOCUMENT, Sample("invoice-basic-csv.txt")));

            var invoice = _server.Tenant.Invoices.Last(i => i.Reference == "Stationery order");
            Assert.Equal(new[] { "Copy paper, A4", "Staples" }, invoice.LineItems.Select(l => l.Description));
            Assert.Equal(150.5m, invoice.Total);
        }

        [Theory]
        [InlineData("bank-transaction-basic.txt", "Bar takings", "Bar takings", 115)]
        [InlineData("lines.csv", "Stock purchase", "Copy paper, A4|Staples|Old stock, not ordered", 249.5)]
        public void BasicBankTransactionUpload_TakesItsLinesFromTheFieldsOrTheIndexCsv(string sample, string reference, string descriptions, decimal total)
        {
            // In the CSV case the fields are built inline: Line Items Index Path names the CSV,
            // and each Line field holds a column name (Description, Qty, Price, Account, Tax)
            // rather than a value, giving three lines that total 249.5. The other case reads all
            // its fields from the sample file.
            var lines = sample.EndsWith(".csv")
                ? new[] { "Transaction Type=SPEND", "Contact ID=0583542f-4cd5-413d-8c6e-3438c63be5a9", "Bank Account=090", "Reference=" + reference, "Line Items Index Path=" + sample,
                    "Line: Description=Description", "Line: Quantity=Qty", "Line: Unit Amount=Price", "Line: Account Code=Account", "Line: Tax Rate=Tax" }
                : Sample(sample);

            Assert.Equal(ActionResult.Success, _host.Upload("BankTransactionBasic", DOCUMENT, lines));

            var transaction = _server.Tenant.BankTransactions.Last(t => t.Reference == reference);
            Assert.Equal(descriptions, string.Join("|", transaction.LineItems.Select(l => l.Description)));
            Assert.Equal(total, transaction.Total);
        }

        [Theory]
        [InlineData("Invoice", "", "Invoice Type", "ACCREC", "ACCREC")]
        [InlineData("Invoice", "", "Contact ID", "City Agency", "{ce9c02e4-aafb-4062-97ff-bbaaeca05990}")]
        [InlineData("Invoice", "Payments/Payment 1", "Account Id", "880 - Owner A Drawings", "db4b4019-d184-4f29-8669-d2723a604f08")]
        [InlineData("Invoice", "Payments/Payment 1", "Account Code", "090 - Business Bank Account", "090")]
        [InlineData("Invoice", "Payments/Payment 1", "Account Code", "400 - Advertising", null)]
        [InlineData("CreditNote", "", "Currency Code", "AUD", "AUD")]
        [InlineData("CreditNote", "Line Items/Line Item 1", "Item Code", "Oak office desk, 1600 mm", "DESK")]
        [InlineData("BankTransaction", "", "Bank Account", "090 - Business Bank Account", "090")]
        [InlineData("BankTransaction", "Line Items/Line Item 1", "Tax Rate", "GST on Expenses", "INPUT")]
        [InlineData("InvoiceBasic", "", "Payment: Account Id", "090 - Business Bank Account", "2e432cd4-4edb-4a59-89e3-2949b3995201")]
        [InlineData("InvoiceBasic", "", "Payment: Account Code", "090 - Business Bank Account", "090")]
        [InlineData("BankTransactionBasic", "", "Line: Account Code", "200 - Sales", "200")]
        public void UploadFieldBrowse_ListsTheFieldsChoicesAndStoresTheChosenValue(string action_id, string set_path, string field_name, string answer, string expected)
        {
            // The answer names the list entry picked, and the expected value is what the field
            // then stores: "090 - Business Bank Account" stores 090 in an Account Code field and
            // the account's ID in an Account Id field, and a contact name stores its ContactID in
            // braces. A null expected means the browse did not succeed, as for account 400 as a
            // payment account. An empty set_path browses root fields such as "Payment: Account Id"
            // of the basic actions.
            Assert.Equal(expected, _host.Browse(action_id, set_path, field_name, answer));
        }
    }
}
