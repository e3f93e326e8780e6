// Stand-in for Xero's API (api.xero.com: /connections and the Accounting API /api.xro/2.0): serves the calls the
// connector makes on loopback, with each organisation's data kept in memory and seeded from seed.json.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xero.NetStandard.OAuth2.Model.Accounting;

namespace XeroApi
{
    internal class Tenant
    {
        public Guid ConnectionId { get; set; }
        public DateTime Connected { get; set; }
        public Organisation Organisation { get; set; }
        public List<Account> Accounts { get; set; }
        public List<Contact> Contacts { get; set; }
        public List<Currency> Currencies { get; set; }
        public List<Item> Items { get; set; }
        public List<TaxRate> TaxRates { get; set; }
        public List<TrackingCategory> TrackingCategories { get; set; }
        public List<Invoice> Invoices { get; set; }
        public List<PurchaseOrder> PurchaseOrders { get; set; }
        public List<CreditNote> CreditNotes { get; set; } = new List<CreditNote>();
        public List<BankTransaction> BankTransactions { get; set; } = new List<BankTransaction>();
    }

    internal class ApiError : Exception
    {
        public ApiError(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

    internal static class Program
    {
        private const string API_PATH = "/api.xro/2.0/";

        private const int PAGE_SIZE = 100;

        private static readonly JsonSerializer JSON = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        private static readonly Dictionary<string, string> MIME_TYPES = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".pdf"] = "application/pdf", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
            [".tif"] = "image/tiff", [".tiff"] = "image/tiff", [".txt"] = "text/plain"
        };

        internal static List<Tenant> _tenants;

        internal static void Main(string[] args)
        {
            string seed_path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            using (var reader = new JsonTextReader(new StreamReader(seed_path)))
            {
                _tenants = JSON.Deserialize<List<Tenant>>(reader);
            }
            string prefix = $"http://127.0.0.1:{args[0]}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                int status = 200;
                int unit_decimal_places = int.TryParse(request.QueryString["unitdp"], out int unitdp) ? unitdp : 2;
                JToken answer;
                try
                {
                    answer = JToken.FromObject(Handle(request, unit_decimal_places), JSON);
                    foreach (JValue unit in answer.SelectTokens("$..['UnitAmount','UnitPrice']"))
                    {
                        unit.Value = Round((decimal)unit, unit_decimal_places);
                    }
                }
                catch (Exception error)
                {
                    status = error is ApiError api_error ? api_error.Status : (error is JsonException ? 400 : 500);
                    answer = JToken.FromObject(ErrorBody(status, error.Message));
                }
                Console.WriteLine($"{request.HttpMethod} {request.RawUrl} {status}");
                byte[] content = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = content.Length;
                context.Response.OutputStream.Write(content, 0, content.Length);
                context.Response.Close();
            }
        }

        private static object Handle(HttpListenerRequest request, int unit_decimal_places)
        {
            string authorization = request.Headers["Authorization"] ?? "";
            // Any non-empty bearer token is accepted here, whereas Xero checks that the access
            // token is valid and unexpired and answers 401 otherwise.
            if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim().Length == 0)
            {
                throw new ApiError(401, "AuthenticationUnsuccessful");
            }
            string path = request.RawUrl.Split('?')[0].TrimEnd('/');
            if ((request.HttpMethod == "GET") && (path == "/connections"))
            {
                // Every seeded organisation is listed for every caller, while Xero's /connections
                // returns only the tenants the token's user has authorised.
                return _tenants.Select(t => new
                {
                    id = t.ConnectionId,
                    tenantId = t.Organisation.OrganisationID,
                    tenantType = "ORGANISATION",
                    createdDateUtc = t.Connected,
                    updatedDateUtc = t.Connected
                });
            }
            if (!path.StartsWith(API_PATH))
            {
                throw NotFound();
            }
            Guid.TryParse(request.Headers["xero-tenant-id"], out Guid tenant_id);
            var tenant = _tenants.FirstOrDefault(t => t.Organisation.OrganisationID == tenant_id)
                ?? throw new ApiError(403, "AuthorizationUnsuccessful");
            string resource = path.Substring(API_PATH.Length);
            string[] parts = resource.Split('/');
            var query = request.QueryString;
            if ((request.HttpMethod == "PUT") && (parts.Length == 4) && (parts[2] == "Attachments"))
            {
                return CreateAttachment(tenant, parts[0], parts[1], Uri.UnescapeDataString(parts[3]), request.InputStream);
            }
            // Only PUT creates documents and no route serves a single record by ID, unlike Xero,
            // which also takes POST to create or update and serves single records such as
            // Invoices/{InvoiceID}.
            switch (request.HttpMethod + " " + resource)
            {
                case "GET Organisation":
                    return new Organisations { _Organisations = new List<Organisation> { tenant.Organisation } };
                case "GET Contacts":
                    return new Contacts { _Contacts = Query(tenant.Contacts, query, true) };
                case "GET Accounts":
                    return new Accounts { _Accounts = Query(tenant.Accounts, query, false) };
                case "GET Items":
                    return new Items { _Items = Query(tenant.Items, query, false) };
                case "GET Currencies":
                    return new Currencies { _Currencies = Query(tenant.Currencies, query, false) };
                case "GET TaxRates":
                    return new TaxRates { _TaxRates = Query(tenant.TaxRates, query, false) };
                case "GET TrackingCategories":
                    return new TrackingCategories { _TrackingCategories = Query(tenant.TrackingCategories, query, false) };
                case "GET Invoices":
                    return new Invoices { _Invoices = Query(tenant.Invoices, query, true) };
                case "GET PurchaseOrders":
                    return new PurchaseOrders { _PurchaseOrders = Query(tenant.PurchaseOrders, query, true) };
                case "PUT Contacts":
                    var contacts = Read<Contacts>(request);
                    // Elements are added one by one, so if a later one fails validation the
                    // earlier ones stay stored while the whole reply is a 400; the summarizeErrors
                    // parameter, which Xero uses to report each element's result separately, is
                    // ignored here.
                    contacts._Contacts.ForEach(contact => CreateContact(tenant, contact));
                    return contacts;
                case "PUT Invoices":
                    var invoices = Read<Invoices>(request);
                    invoices._Invoices.ForEach(invoice => CreateInvoice(tenant, invoice, unit_decimal_places));
                    return invoices;
                case "PUT CreditNotes":
                    var credit_notes = Read<CreditNotes>(request);
                    credit_notes._CreditNotes.ForEach(credit_note => CreateCreditNote(tenant, credit_note, unit_decimal_places));
                    return credit_notes;
                case "PUT BankTransactions":
                    var transactions = Read<BankTransactions>(request);
                    transactions._BankTransactions.ForEach(transaction => CreateBankTransaction(tenant, transaction, unit_decimal_places));
                    return transactions;
                case "PUT Payments":
                    return new Payments { _Payments = new List<Payment> { CreatePayment(tenant, Read<Payment>(request)) } };
            }
            throw NotFound();
        }

        /// <summary>
        /// Only the where and page parameters are read; Xero also honours order, If-Modified-Since
        /// and endpoint filters such as IDs and Statuses, which this stub ignores.
        /// </summary>
        private static List<T> Query<T>(List<T> list, NameValueCollection query, bool paged)
        {
            var items = list.AsQueryable();
            try
            {
                if (!string.IsNullOrEmpty(query["where"]))
                {
                    items = items.Where(new ParsingConfig { AllowEqualsAndToStringMethodsOnObject = true }, query["where"]); // ToString() lets a search match a member that is not a string
                }
                if (paged && int.TryParse(query["page"], out int page))
                {
                    items = items.Skip((page - 1) * PAGE_SIZE).Take(PAGE_SIZE);
                }
                return items.ToList();
            }
            catch (Exception error)
            {
                throw Invalid(error.Message);
            }
        }

        private static T Read<T>(HttpListenerRequest request)
        {
            using (var reader = new JsonTextReader(new StreamReader(request.InputStream, Encoding.UTF8)))
            {
                return JSON.Deserialize<T>(reader);
            }
        }

        private static void CreateContact(Tenant tenant, Contact contact)
        {
            if (string.IsNullOrWhiteSpace(contact.Name))
            {
                throw Invalid("The contact name must be specified.");
            }
            // The check runs against every stored contact whatever its status, so an archived
            // contact's name also blocks reuse here, though the message and Xero limit uniqueness
            // to active contacts.
            if (tenant.Contacts.Any(c => Same(c.Name, contact.Name)))
            {
                throw Invalid($"The contact name {contact.Name} is already assigned to another contact. The contact name must be unique across all active contacts.");
            }
            contact.ContactID = Guid.NewGuid();
            contact.ContactStatus = contact.ContactStatus ?? Contact.ContactStatusEnum.ACTIVE;
            tenant.Contacts.Add(contact);
        }

        private static void CreateInvoice(Tenant tenant, Invoice invoice, int unit_decimal_places)
        {
            bool sales = invoice.Type == Invoice.TypeEnum.ACCREC;
            (invoice.Contact, invoice.LineAmountTypes, invoice.SubTotal, invoice.TotalTax, invoice.Total) =
                ResolveDocument(tenant, invoice.Contact, invoice.LineItems, invoice.LineAmountTypes, sales, unit_decimal_places);
            invoice.InvoiceID = Guid.NewGuid();
            invoice.Status = invoice.Status ?? Invoice.StatusEnum.DRAFT;
            invoice.AmountDue = invoice.Total;
            invoice.AmountPaid = 0;
            invoice.HasAttachments = false;
            if (sales && string.IsNullOrEmpty(invoice.InvoiceNumber))
            {
                // The prefix is always INV- with four digits after the highest matching number
                // stored (INV-0009 gives INV-0010), whereas Xero follows the organisation's
                // invoice settings for prefix and next number.
                invoice.InvoiceNumber = NextNumber("INV-", tenant.Invoices.Select(i => i.InvoiceNumber));
            }
            tenant.Invoices.Add(invoice);
        }

        private static void CreateCreditNote(Tenant tenant, CreditNote credit_note, int unit_decimal_places)
        {
            bool sales = credit_note.Type == CreditNote.TypeEnum.ACCRECCREDIT;
            (credit_note.Contact, credit_note.LineAmountTypes, credit_note.SubTotal, credit_note.TotalTax, credit_note.Total) =
                ResolveDocument(tenant, credit_note.Contact, credit_note.LineItems, credit_note.LineAmountTypes, sales, unit_decimal_places);
            credit_note.CreditNoteID = Guid.NewGuid();
            credit_note.Status = credit_note.Status ?? CreditNote.StatusEnum.DRAFT;
            credit_note.HasAttachments = false;
            if (sales && string.IsNullOrEmpty(credit_note.CreditNoteNumber))
            {
                credit_note.CreditNoteNumber = NextNumber("CN-", tenant.CreditNotes.Select(c => c.CreditNoteNumber));
            }
            tenant.CreditNotes.Add(credit_note);
        }

        private static void CreateBankTransaction(Tenant tenant, BankTransaction transaction, int unit_decimal_places)
        {
            var bank_account = FindAccount(tenant, transaction.BankAccount);
            if (bank_account?.Type != AccountType.BANK)
            {
                throw Invalid((transaction.BankAccount == null) ? "A BankAccount must be specified."
                    : $"The account '{transaction.BankAccount.AccountID?.ToString() ?? transaction.BankAccount.Code}' is not a valid bank account.");
            }
            bool sales = transaction.Type.ToString().StartsWith("RECEIVE");
            (transaction.Contact, transaction.LineAmountTypes, transaction.SubTotal, transaction.TotalTax, transaction.Total) =
                ResolveDocument(tenant, transaction.Contact, transaction.LineItems, transaction.LineAmountTypes, sales, unit_decimal_places);
            transaction.BankAccount = bank_account;
            transaction.BankTransactionID = Guid.NewGuid();
            transaction.Status = transaction.Status ?? BankTransaction.StatusEnum.AUTHORISED;
            transaction.HasAttachments = false;
            tenant.BankTransactions.Add(transaction);
        }

        private static Payment CreatePayment(Tenant tenant, Payment payment)
        {
            // Only invoices can be paid here; Xero also accepts payments against credit notes,
            // prepayments and overpayments.
            var invoice = tenant.Invoices.FirstOrDefault(i => i.InvoiceID == payment.Invoice?.InvoiceID)
                ?? throw Invalid($"Invoice {payment.Invoice?.InvoiceID} could not be found.");
            if (invoice.Status != Invoice.StatusEnum.AUTHORISED)
            {
                throw Invalid("Payments can only be made against Authorised documents.");
            }
            var account = FindAccount(tenant, payment.Account);
            if ((account == null) || ((account.Type != AccountType.BANK) && (account.EnablePaymentsToAccount != true)))
            {
                throw Invalid("Account type is invalid for making a payment to/from.");
            }
            if (!(payment.Amount > 0) || (payment.Amount > invoice.AmountDue))
            {
                throw Invalid($"The payment amount must be more than zero and no more than the amount due ({invoice.AmountDue}).");
            }
            invoice.AmountDue -= payment.Amount;
            invoice.AmountPaid = (invoice.AmountPaid ?? 0) + payment.Amount;
            if (invoice.AmountDue == 0)
            {
                invoice.Status = Invoice.StatusEnum.PAID;
            }
            payment.PaymentID = Guid.NewGuid();
            payment.Invoice = invoice;
            payment.Account = account;
            payment.Date = payment.Date ?? DateTime.UtcNow.Date;
            payment.Status = payment.Status ?? Payment.StatusEnum.AUTHORISED;
            return payment;
        }

        private static Attachments CreateAttachment(Tenant tenant, string parent_type, string parent_id, string file_name, Stream content)
        {
            Guid.TryParse(parent_id, out Guid id);
            switch (parent_type)
            {
                case "Invoices":
                    (tenant.Invoices.FirstOrDefault(i => i.InvoiceID == id) ?? throw NotFound()).HasAttachments = true;
                    break;
                case "CreditNotes":
                    (tenant.CreditNotes.FirstOrDefault(c => c.CreditNoteID == id) ?? throw NotFound()).HasAttachments = true;
                    break;
                case "BankTransactions":
                    (tenant.BankTransactions.FirstOrDefault(b => b.BankTransactionID == id) ?? throw NotFound()).HasAttachments = true;
                    break;
                default:
                    throw NotFound();
            }
            var bytes = new MemoryStream();
            // The uploaded bytes are read only to measure their length and are then dropped,
            // whereas Xero stores the file so it can later be listed and downloaded.
            content.CopyTo(bytes);
            var attachment = new Attachment
            {
                AttachmentID = Guid.NewGuid(),
                FileName = file_name,
                MimeType = MIME_TYPES.TryGetValue(Path.GetExtension(file_name), out string mime_type) ? mime_type : "application/octet-stream",
                ContentLength = (int)bytes.Length
            };
            return new Attachments { _Attachments = new List<Attachment> { attachment } };
        }

        private static (Contact, LineAmountTypes, decimal, decimal, decimal) ResolveDocument(
            Tenant tenant, Contact contact, List<LineItem> lines, LineAmountTypes? line_amount_types, bool sales, int unit_decimal_places)
        {
            var found_contact = tenant.Contacts.FirstOrDefault(c => (contact != null)
                && ((contact.ContactID != null) ? (c.ContactID == contact.ContactID) : Same(c.Name, contact.Name)));
            if (found_contact == null)
            {
                throw Invalid((contact == null) ? "A Contact must be specified for this type of transaction."
                    : $"The contact '{contact.ContactID?.ToString() ?? contact.Name}' does not exist.");
            }
            var mode = line_amount_types ?? LineAmountTypes.Exclusive;
            decimal line_total = 0;
            decimal tax_total = 0;
            foreach (var line in lines ?? new List<LineItem>())
            {
                ResolveLine(tenant, line, mode, sales, unit_decimal_places);
                line_total += line.LineAmount.Value;
                tax_total += line.TaxAmount.Value;
            }
            decimal sub_total = (mode == LineAmountTypes.Inclusive) ? (line_total - tax_total) : line_total;
            return (found_contact, mode, sub_total, tax_total, sub_total + tax_total);
        }

        private static void ResolveLine(Tenant tenant, LineItem line, LineAmountTypes mode, bool sales, int unit_decimal_places)
        {
            if (line.ItemCode != null)
            {
                var item = tenant.Items.FirstOrDefault(i => Same(i.Code, line.ItemCode))
                    ?? throw Invalid($"Item code '{line.ItemCode}' is not valid.");
                var details = sales ? item.SalesDetails : item.PurchaseDetails;
                line.Description = line.Description ?? item.Description;
                line.UnitAmount = line.UnitAmount ?? details?.UnitPrice;
                line.AccountCode = line.AccountCode ?? details?.AccountCode;
                line.TaxType = line.TaxType ?? details?.TaxType;
            }
            var account = (line.AccountCode == null) ? null : (tenant.Accounts.FirstOrDefault(a => Same(a.Code, line.AccountCode))
                ?? throw Invalid($"Account code '{line.AccountCode}' is not a valid code for this document."));
            line.TaxType = line.TaxType ?? account?.TaxType;
            var tax_rate = (line.TaxType == null) ? null : (tenant.TaxRates.FirstOrDefault(r => Same(r.TaxType, line.TaxType))
                ?? throw Invalid($"The TaxType code '{line.TaxType}' does not exist or cannot be used for this type of transaction."));
            foreach (var tracking in line.Tracking ?? new List<LineItemTracking>())
            {
                var category = tenant.TrackingCategories.FirstOrDefault(c => Same(c.Name, tracking.Name))
                    ?? throw Invalid($"The tracking category '{tracking.Name}' does not exist.");
                var option = category.Options.FirstOrDefault(o => Same(o.Name, tracking.Option))
                    ?? throw Invalid($"The tracking option '{tracking.Option}' does not exist in the tracking category '{category.Name}'.");
                tracking.TrackingCategoryID = category.TrackingCategoryID;
                tracking.TrackingOptionID = option.TrackingOptionID;
                tracking.Name = category.Name;
                tracking.Option = option.Name;
            }
            line.LineItemID = Guid.NewGuid();
            line.Quantity = line.Quantity ?? 1;
            line.UnitAmount = Round(line.UnitAmount ?? (line.LineAmount ?? 0) / line.Quantity.Value, unit_decimal_places);
            line.LineAmount = line.LineAmount ?? Round(line.Quantity.Value * line.UnitAmount.Value, 2);
            decimal rate = tax_rate?.EffectiveRate ?? 0;
            decimal tax = (mode == LineAmountTypes.Inclusive) ? (line.LineAmount.Value * rate / (100 + rate)) : (line.LineAmount.Value * rate / 100);
            line.TaxAmount = (mode == LineAmountTypes.NoTax) ? 0 : (line.TaxAmount ?? Round(tax, 2));
        }

        private static Account FindAccount(Tenant tenant, Account account)
        {
            return tenant.Accounts.FirstOrDefault(a => (account != null)
                && ((account.AccountID != null) ? (a.AccountID == account.AccountID) : Same(a.Code, account.Code)));
        }

        private static string NextNumber(string prefix, IEnumerable<string> numbers)
        {
            int last = numbers.Select(n => Regex.Match(n ?? "", "^" + prefix + @"(\d+)$"))
                .Where(m => m.Success)
                .Select(m => int.Parse(m.Groups[1].Value))
                .DefaultIfEmpty(0)
                .Max();
            return prefix + (last + 1).ToString("0000");
        }

        private static decimal Round(decimal value, int decimal_places)
        {
            return Math.Round(value, decimal_places, MidpointRounding.AwayFromZero);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static ApiError Invalid(string message)
        {
            return new ApiError(400, message);
        }

        private static ApiError NotFound()
        {
            return new ApiError(404, "The resource you're looking for cannot be found");
        }

        private static object ErrorBody(int status, string message)
        {
            if (status == 400)
            {
                return new
                {
                    ErrorNumber = 10,
                    Type = "ValidationException",
                    Message = "A validation exception occurred",
                    Elements = new[] { new { ValidationErrors = new[] { new { Message = message } } } }
                };
            }
            return new { Title = ((HttpStatusCode)status).ToString(), Status = status, Detail = message };
        }
    }
}
