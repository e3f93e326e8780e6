/*
 * Tests the rules the Xero connector relies on, each against small fixed data. Filter runs a where
 * clause through dynamic LINQ over three sample invoices, and XeroUtility.FindMembers resolves the
 * member names. Other tests read values out of the same invoices by property path, parse tenant
 * strings of the form name, "||", id, and map Xero's type and status names to SDK enums. Invoice
 * order in the list matters: expected results are invoice numbers joined in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Xero.Forms;
using PriraTor.Connectors.Xero.Library;
using PriraTor.Connectors.Xero.Library.Model;
using PriraTor.Connectors.Xero.Shared;
using Xero.NetStandard.OAuth2.Model.Accounting;
using Xunit;

namespace PriraTor.Connectors.Xero.Tests
{
    /// <summary>Rules the connector's jobs rest on: where clauses, property paths, tenant names, Xero's type names and the search form's columns.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Tenant id shared by the tenant tests; each valid tenant string ends with it.
        /// </summary>
        private const string GUID = "dde53f64-b9a5-4b5f-b3c1-8c1b55270a2c";

        /// <summary>
        /// Totals of 5, 10.5 and 200 let the comparison cases split the invoices apart. INV-2 has
        /// no Reference, and INV-3 leaves HasAttachments and Contact.IsSupplier unset, so the null
        /// cases can be told from the false ones.
        /// </summary>
        private static readonly List<Invoice> INVOICES = new List<Invoice>
        {
            new Invoice
            {
                // Only INV-1 has line items. Its first item has two tracking entries and its
                // second has none, which gives the path tests both filled and empty lists.
                InvoiceNumber = "INV-1", Type = Invoice.TypeEnum.ACCPAY, Status = Invoice.StatusEnum.DRAFT, Reference = "AB-12",
                Total = 5m, HasAttachments = true, Contact = new Contact { Name = "Bayside Club", IsSupplier = true },
                LineItems = new List<LineItem>
                {
                    new LineItem
                    {
                        Description = "Paper",
                        Tracking = new List<LineItemTracking>
                        {
                            new LineItemTracking { Name = "Region", Option = "North" },
                            new LineItemTracking { Name = "Team", Option = "Sales" }
                        }
                    },
                    new LineItem { Description = "Toner" }
                }
            },
            new Invoice
            {
                InvoiceNumber = "INV-2", Type = Invoice.TypeEnum.ACCREC, Status = Invoice.StatusEnum.AUTHORISED,
                Total = 10.5m, HasAttachments = false, Contact = new Contact { Name = "City Agency", IsSupplier = false }
            },
            new Invoice
            {
                InvoiceNumber = "INV-3", Type = Invoice.TypeEnum.ACCPAY, Status = Invoice.StatusEnum.PAID, Reference = "INV-X",
                Total = 200m, Contact = new Contact { Name = "Dune Traders" }
            }
        };

        /// <summary>
        /// Host context whose output goes to TextWriter.Null, so whatever the path helpers write is
        /// thrown away.
        /// </summary>
        private static readonly HostContext CONTEXT = new HostContext(TextWriter.Null);

        private static List<Invoice> Filter(string clause)
        {
            // Uses the Where overload that takes XeroUtility.FindMembers, so member names in the
            // clause go through the connector's lookup and not the default one. ToList keeps
            // source order, so results read INV-1, INV-2, INV-3.
            return INVOICES.AsQueryable().Where(XeroUtility.FindMembers, clause).ToList();
        }

        /// <summary>
        /// The cases show that "=" and "==" mean the same, as do "!=" and "&lt;&gt;". "and" binds
        /// tighter than "or": ACCREC, or ACCPAY with Total &gt; 100, gives INV-2 and INV-3, while
        /// the bracketed form gives only INV-3. Keywords and member names ignore case. A null
        /// HasAttachments counts as "!= true" but not as "== false".
        /// </summary>
        [Theory]
        [InlineData("Total = 5", "INV-1")]
        [InlineData("Total == 10.5", "INV-2")]
        [InlineData("Total != 5", "INV-2,INV-3")]
        [InlineData("Total <> 10.5", "INV-1,INV-3")]
        [InlineData("Total < 10.5", "INV-1")]
        [InlineData("Total <= 10.5", "INV-1,INV-2")]
        [InlineData("Total > 10.5", "INV-3")]
        [InlineData("Total >= 10.5", "INV-2,INV-3")]
        [InlineData("Contact.Name >= \"City Agency\"", "INV-2,INV-3")]
        [InlineData("Type == \"ACCREC\" or Type == \"ACCPAY\" and Total > 100", "INV-2,INV-3")]
        [InlineData("(Type == \"ACCREC\" || Type == \"ACCPAY\") && Total > 100", "INV-3")]
        [InlineData("Type == \"ACCPAY\" AND Total < 100 Or Status = \"AUTHORISED\"", "INV-1,INV-2")]
        [InlineData("not (Total > 10.5)", "INV-1,INV-2")]
        [InlineData("!(Type == \"ACCPAY\") and NOT false", "INV-2")]
        [InlineData("Status != \"PAID\"", "INV-1,INV-2")]
        [InlineData("Reference == null", "INV-2")]
        [InlineData("Reference != NULL", "INV-1,INV-3")]
        [InlineData("HasAttachments == true", "INV-1")]
        [InlineData("HasAttachments != true", "INV-2,INV-3")]
        [InlineData("Contact.IsSupplier == false", "INV-2")]
        [InlineData("contact.NAME == \"City Agency\" or TOTAL > 100", "INV-2,INV-3")]
        [InlineData("Reference != null and Reference.Replace(\"-\", \"\") == \"AB12\"", "INV-1")]
        [InlineData("Contact.Name.StartsWith(\"Du\")", "INV-3")]
        [InlineData("Contact.Name.ToLower().Contains(\"agency\")", "INV-2")]
        [InlineData("Reference == \"say \\\"hi\\\"\" or Reference == \"AB-12\"", "INV-1")]
        public void WhereClauseSelects(string clause, string expected)
        {
            // An empty result joins to "", so a case that matches nothing compares against an
            // empty string.
            Assert.Equal(expected, string.Join(",", Filter(clause).Select(invoice => invoice.InvoiceNumber)));
        }

        /// <summary>
        /// Positions count from zero: "Contact." is 8 characters, so "Nmae" starts at position 8.
        /// "not" binds before "==", so it applies to the nullable HasAttachments and the clause is
        /// refused.
        /// </summary>
        [Theory]
        [InlineData("Totl > 5", "Unknown member 'Totl' of type 'Invoice' at position 0")]
        [InlineData("Contact.Nmae == \"x\"", "Unknown member 'Nmae' of type 'Contact' at position 8")]
        [InlineData("Total >", "Syntax error: expression expected")]
        [InlineData("(Total > 5", "Syntax error: ')' expected")]
        [InlineData("Total > 5 Total", "Syntax error: unexpected 'Total'")]
        [InlineData("Total # 5", "Syntax error: unexpected character '#'")]
        [InlineData("Reference == \"AB", "Unterminated string literal")]
        [InlineData("Total", "Expression of type 'Boolean' expected, found 'Decimal?'")]
        [InlineData("not HasAttachments == true", "Expression of type 'Boolean' expected, found 'Boolean?'")]
        [InlineData("Total > \"abc\"", "Operator '>' incompatible with operand types 'Decimal?' and 'String'")]
        [InlineData("Contact.Name.Foo()", "No method 'Foo' of type 'String' accepts these 0 argument(s)")]
        public void BadWhereClauseFailsWithMessage(string clause, string message)
        {
            // Assert.Contains lets the exception message carry text beyond the part being checked.
            Assert.Contains(message, Assert.Throws<ParseException>(() => Filter(clause)).Message);
        }

        [Fact]
        public void MembersResolveByDataMemberName()
        {
            // The wrapper's list property is _Contacts, yet both "contacts" in a clause and
            // "Contacts" in a path reach it, so lookups go by the data member name. The second
            // wrapper's list stays null, which is why only one wrapper matches.
            var lists = new List<Contacts>
            {
                new Contacts { _Contacts = new List<Contact> { new Contact { Name = "Bayside Club" } } },
                new Contacts()
            };
            Assert.Single(lists.AsQueryable().Where(XeroUtility.FindMembers, "contacts != null"));
            Assert.Equal("Bayside Club", XeroUtility.GetPropertyValue(CONTEXT, lists[0], "Contacts[0].Name"));
        }

        /// <summary>
        /// Paths ignore case. An index past the end, a member that doesn't exist, and an index on
        /// something that isn't a list all give null rather than throwing.
        /// </summary>
        [Theory]
        [InlineData("Contact.Name", "Bayside Club")]
        [InlineData("contact.name", "Bayside Club")]
        [InlineData("LineItems[1].Description", "Toner")]
        [InlineData("LineItems[0].Tracking[1].Option", "Sales")]
        [InlineData("LineItems[1].Tracking[0].Option", null)]
        [InlineData("LineItems[2].Description", null)]
        [InlineData("Contact.Missing", null)]
        [InlineData("Contact[0].Name", null)]
        public void PropertyPathGivesValue(string path, string expected)
        {
            Assert.Equal(expected, XeroUtility.GetPropertyValue(CONTEXT, INVOICES[0], path));
            // The string variant gives "" wherever GetPropertyValue gives null.
            Assert.Equal(expected ?? "", XeroUtility.GetObjectPropertyValueString(CONTEXT, INVOICES[0], path));
        }

        /// <summary>
        /// The split happens at the last "||", so "A || B || id" keeps "A || B" as the name. A bare
        /// id parses with a null name.
        /// </summary>
        [Theory]
        [InlineData("Demo Company (NZ) || " + GUID, "Demo Company (NZ)")]
        [InlineData("A || B || " + GUID, "A || B")]
        [InlineData(GUID, null)]
        public void TenantParsesFromLastDelimiter(string input, string name)
        {
            var tenant = TenantNameAndId.ParseOrNull(input);
            Assert.Equal(new Guid(GUID), tenant.Id);
            Assert.Equal(name, tenant.Name);
            // ToString gives back the input only when a name was present, so the bare-id case
            // skips that check.
            if (name != null)
            {
                Assert.Equal(input, tenant.ToString());
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData(null)]
        public void EmptyTenantIsNull(string input)
        {
            // Empty or null input gives null instead of an exception.
            Assert.Null(TenantNameAndId.ParseOrNull(input));
        }

        [Theory]
        [InlineData("Demo Company (NZ) || not-a-guid")]
        [InlineData("Demo Company (NZ)")]
        public void TenantWithBadIdThrows(string input)
        {
            // A bad id after the delimiter, and a string with no delimiter, both throw
            // FormatException; in the second case the whole string is taken as the id.
            Assert.Throws<FormatException>(() => TenantNameAndId.ParseOrNull(input));
        }

        /// <summary>
        /// Maps each names class to its ToEnum, so one theory can cover all five with a Type
        /// argument.
        /// </summary>
        private static readonly Dictionary<Type, Func<string, object>> TO_ENUM = new Dictionary<Type, Func<string, object>>
        {
            { typeof(InvoiceTypeNames), value => InvoiceTypeNames.ToEnum(value) },
            { typeof(InvoiceStatusNames), value => InvoiceStatusNames.ToEnum(value) },
            { typeof(CreditNoteTypeNames), value => CreditNoteTypeNames.ToEnum(value) },
            { typeof(TransactionTypeNames), value => TransactionTypeNames.ToEnum(value) },
            { typeof(TransactionStatusNames), value => TransactionStatusNames.ToEnum(value) }
        };

        /// <summary>
        /// Matching ignores case, and a hyphenated name such as "RECEIVE-OVERPAYMENT" maps to
        /// RECEIVEOVERPAYMENT.
        /// </summary>
        [Theory]
        [InlineData(typeof(InvoiceTypeNames), "accpay", Invoice.TypeEnum.ACCPAY)]
        [InlineData(typeof(InvoiceTypeNames), "ACCREC", Invoice.TypeEnum.ACCREC)]
        [InlineData(typeof(InvoiceStatusNames), "Authorised", Invoice.StatusEnum.AUTHORISED)]
        [InlineData(typeof(InvoiceStatusNames), "voided", Invoice.StatusEnum.VOIDED)]
        [InlineData(typeof(CreditNoteTypeNames), "AccPayCredit", CreditNote.TypeEnum.ACCPAYCREDIT)]
        [InlineData(typeof(CreditNoteTypeNames), "ACCRECCREDIT", CreditNote.TypeEnum.ACCRECCREDIT)]
        [InlineData(typeof(TransactionTypeNames), "RECEIVE-OVERPAYMENT", BankTransaction.TypeEnum.RECEIVEOVERPAYMENT)]
        [InlineData(typeof(TransactionTypeNames), "spend-transfer", BankTransaction.TypeEnum.SPENDTRANSFER)]
        [InlineData(typeof(TransactionStatusNames), "deleted", BankTransaction.StatusEnum.DELETED)]
        public void XeroNameGivesEnum(Type names, string value, object expected)
        {
            // The expected enum arrives boxed as object, so Assert.Equal compares with Equals and
            // also checks the enum type.
            Assert.Equal(expected, TO_ENUM[names](value));
        }

        /// <summary>
        /// A null name prints as nothing, so its message ends at the colon, the same as for "". An
        /// invoice status name like VOIDED is unknown as a transaction status.
        /// </summary>
        [Theory]
        [InlineData(typeof(InvoiceTypeNames), "ACCPAYCREDIT", "Unknown invoice type name: ACCPAYCREDIT")]
        [InlineData(typeof(InvoiceStatusNames), "", "Unknown invoice status name: ")]
        [InlineData(typeof(CreditNoteTypeNames), null, "Unknown credit note type name: ")]
        [InlineData(typeof(TransactionTypeNames), "TRANSFER", "Unknown transaction type name: TRANSFER")]
        [InlineData(typeof(TransactionStatusNames), "VOIDED", "Unknown transaction status name: VOIDED")]
        public void UnknownXeroNameThrows(Type names, string value, string message)
        {
            // Assert.Throws needs the exact type, so these must be plain Exception and not a
            // subclass.
            Assert.Equal(message, Assert.Throws<Exception>(() => TO_ENUM[names](value)).Message);
        }

        [Fact]
        public void SearchColumnCloneKeepsItsOwnColumns()
        {
            // Clone gives a separate collection: columns added to either one after cloning do not
            // show up in the other, and the shared first columns keep their order.
            var search_columns = new SearchFormColumnCollection();
            search_columns.Add("Name", "Name", SearchFormColumnTypes.String);
            search_columns.Add("EmailAddress", "Email", SearchFormColumnTypes.String);
            var display_columns = search_columns.Clone();
            display_columns.Add("TaxNumber", "TaxNumber", SearchFormColumnTypes.String);
            search_columns.Add("Code", "Code", SearchFormColumnTypes.String);

            Assert.Equal(new[] { "Name", "EmailAddress", "TaxNumber" }, display_columns.Select(column => column.Name));
            Assert.Equal(new[] { "Name", "EmailAddress", "Code" }, search_columns.Select(column => column.Name));
        }
    }
}
