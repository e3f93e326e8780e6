/*
 * Tests XeroClient's HTTP behaviour: token renewal on 401, waiting on 429, giving up, paging,
 * caching and partial failure on upload. Retry tests use a ScriptedServer, which replies from a
 * queue of canned responses and records each request's token, path and time. The other tests use
 * the shared ServerFixture, whose tenant they change and restore in finally blocks. Client builds
 * each XeroClient through a ConnectorHost with ApiAddress pointed at the chosen server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Xero.Library;
using Xero.NetStandard.OAuth2.Model.Accounting;
using Xunit;

namespace PriraTor.Connectors.Xero.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, which keeps these changes to the
    /// fixture's tenant from overlapping.
    /// </summary>
    [Collection("server")]
    public class XeroClientTests
    {
        /// <summary>
        /// Accounts body holding a single account with code "090", used as the successful reply.
        /// </summary>
        private const string ACCOUNTS = "{\"Accounts\":[{\"Code\":\"090\",\"Name\":\"Bank\"}]}";

        private readonly ServerFixture _server;

        public XeroClientTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task Unauthorized_InvalidatesTokenAndRetriesOnceWithNewToken()
        {
            // A 401 then a 200: the client must retry once, and only after fetching a different
            // bearer token.
            using (var api = new ScriptedServer((401, "{}", null), (200, ACCOUNTS, null)))
            {
                var accounts = await Client(api.Address).GetAccountsAsync();

                Assert.Equal("090", accounts.Single().Code);
                Assert.Equal(2, api.Requests.Count);
                Assert.All(api.Requests, request => Assert.Equal("/api.xro/2.0/Accounts", request.Path));
                Assert.StartsWith("Bearer ", api.Requests[1].Authorization);
                Assert.NotEqual(api.Requests[0].Authorization, api.Requests[1].Authorization);
            }
        }

        [Fact]
        public async Task TooManyRequests_WaitsRetryAfterSecondsThenRetries()
        {
            // A 429 with Retry-After of 1 second. The 0.95 s bound leaves slack for timer
            // resolution, and the token must not change because no renewal was needed.
            using (var api = new ScriptedServer((429, "{}", "1"), (200, ACCOUNTS, null)))
            {
                var accounts = await Client(api.Address).GetAccountsAsync();

                Assert.Equal("090", accounts.Single().Code);
                Assert.Equal(2, api.Requests.Count);
                Assert.True(api.Requests[1].At - api.Requests[0].At >= TimeSpan.FromSeconds(0.95));
                Assert.Equal(api.Requests[0].Authorization, api.Requests[1].Authorization);
            }
        }

        /// <summary>
        /// 401, 429, 401 are three failures in a row, so the client stops before the queued 200. A
        /// 400 stops at once and reports the first validation message in the body.
        /// </summary>
        [Theory]
        [InlineData(new[] { 401, 429, 401 }, "Too many retry attempts")]
        [InlineData(new[] { 400 }, "Account code '999' is not valid")]
        public async Task Failure_GivesUpAfterThirdInARowOrAtOnceWithServerMessage(int[] statuses, string message)
        {
            var body = "{\"Elements\":[{\"ValidationErrors\":[{\"Message\":\"Account code '999' is not valid\"}]}]}";
            // Every scripted failure carries the same error body and a Retry-After of 1. The
            // trailing 200 is only reached if the client retries past where it should stop.
            using (var api = new ScriptedServer(statuses.Select(status => (status, body, "1")).Concat(new[] { (200, ACCOUNTS, (string)null) }).ToArray()))
            {
                var error = await Assert.ThrowsAsync<Exception>(() => Client(api.Address).GetAccountsAsync());

                Assert.Equal(message, error.Message);
                // The request count shows that no call was made after the last failure.
                Assert.Equal(statuses.Length, api.Requests.Count);
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(120)]
        public async Task Contacts_AreReadPageByPageUpToMaxResults(int max_results)
        {
            // 150 extra contacts make the tenant longer than the limit of 120, so that limit
            // actually cuts the list.
            var added = Enumerable.Range(1, 150).Select(i => new Contact { ContactID = Guid.NewGuid(), Name = "Paged Contact " + i }).ToList();
            _server.Tenant.Contacts.AddRange(added);
            try
            {
                var contacts = await Client(_server.Address).GetContactsAsync(max_results: max_results);

                // A max_results of 0 means no limit; otherwise the client must return the first
                // max_results contacts in the tenant's order.
                var expected = _server.Tenant.Contacts.Take(max_results == 0 ? int.MaxValue : max_results).Select(c => c.ContactID);
                Assert.Equal(expected, contacts.Select(c => c.ContactID));
            }
            finally
            {
                // Removes only the contacts this test added, leaving the fixture as other tests
                // expect it.
                _server.Tenant.Contacts.RemoveAll(added.Contains);
            }
        }

        [Fact]
        public async Task CachedLookups_AnswerFromCacheAndFilterLocally_UncachedSeeServerChanges()
        {
            var client = Client(_server.Address);
            var where = "Name.StartsWith(\"Bay\")";
            // The first cached call fills the cache before the server gains a new contact.
            var cached = (await client.GetContactsAsync(use_cache: true)).Select(c => c.Name).ToList();
            var added = new Contact { ContactID = Guid.NewGuid(), Name = "Bayside Cached" };
            _server.Tenant.Contacts.Add(added);
            try
            {
                var cached_bay = cached.Where(name => name.StartsWith("Bay")).ToList();
                // Guards that the fixture holds at least one "Bay" contact, so the filtered
                // comparison has something to check.
                Assert.NotEmpty(cached_bay);

                Assert.Equal(cached, (await client.GetContactsAsync(use_cache: true)).Select(c => c.Name));
                Assert.Equal(cached_bay, (await client.GetContactsAsync(where, use_cache: true)).Select(c => c.Name));
                // The cached calls still miss the new contact: the where clause and the limit of 2
                // are applied to the cached list.
                Assert.Equal(cached.Take(2), (await client.GetContactsAsync("", 2, true)).Select(c => c.Name));
                // The uncached call sees the server's change, with the new contact last.
                Assert.Equal(cached_bay.Concat(new[] { added.Name }), (await client.GetContactsAsync(where)).Select(c => c.Name));
            }
            finally
            {
                _server.Tenant.Contacts.Remove(added);
            }
        }

        [Fact]
        public async Task TransactionWithAttachment_ReportsTheCreatedTransactionWhenTheAttachmentFails()
        {
            var transaction = new BankTransaction
            {
                Type = BankTransaction.TypeEnum.SPEND, Contact = new Contact { ContactID = Guid.Parse("0583542f-4cd5-413d-8c6e-3438c63be5a9") },
                BankAccount = new Account { Code = "090" },
                LineItems = new List<LineItem> { new LineItem { Description = "Paper", Quantity = 1, UnitAmount = 10m, AccountCode = "400" } }
            };

            // The attachment path names a file that doesn't exist, so the attachment step fails
            // after the transaction has been created.
            var result = await Client(_server.Address).UploadTransactionWithAttachmentAsync(transaction, Path.Combine(Path.GetTempPath(), "no-such-document.pdf"), null);

            // Succeeded stays true while ErrorMessage reports the attachment failure, and the
            // transaction is on the server.
            Assert.True(result.Succeeded);
            Assert.NotNull(result.ErrorMessage);
            Assert.Contains(_server.Tenant.BankTransactions, created => created.BankTransactionID == result.Value.BankTransactionID);
        }

        [Fact]
        public void RefusedUpload_EndsInErrorWithServerMessage()
        {
            var host = new ConnectorHost(_server);
            // GetTempFileName creates an empty file to upload as the document; finally deletes it.
            var document = Path.GetTempFileName();
            try
            {
                // Fields are given as "path=value" strings, and line item fields are nested under
                // "Line Items/Line Item 1". Account code 999 is what the server refuses.
                var result = host.Upload("Invoice", document,
                    "Invoice Type=ACCPAY",
                    "Contact ID=b1cb1816-7d85-457c-9f32-2a1422d00e17",
                    "Line Items/Line Item 1/Description=Desk",
                    "Line Items/Line Item 1/Unit Amount=10.00",
                    "Line Items/Line Item 1/Account Code=999");

                Assert.Equal(ActionResult.Error, result);
                // The server's refusal reaches the user as the only user error, and the upload
                // ends in ActionResult.Error.
                Assert.Equal(new[] { "Account code '999' is not a valid code for this document." }, host.Context.UserErrors);
            }
            finally
            {
                File.Delete(document);
            }
        }

        private XeroClient Client(string address)
        {
            var host = new ConnectorHost(_server);
            // Pointing ApiAddress at the given server lets one fixture host serve both scripted
            // and shared-server tests.
            host.Connection["ApiAddress"].Value = address;
            // CreateApiClient reports success as its return value, so the test fails here if no
            // client was made.
            Assert.True(host.Connector.CreateApiClient(host.Context, host.Connection, out XeroClient client));
            return client;
        }

        /// <summary>Answers the queued (status, body, Retry-After) responses in order and records each request.</summary>
        internal sealed class ScriptedServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            private readonly Stopwatch _clock = Stopwatch.StartNew();

            public ScriptedServer(params (int Status, string Body, string RetryAfter)[] answers)
            {
                // Binding to port 0 makes the system pick a free port. The probe stops at once so
                // HttpListener can take the same port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener.Prefixes.Add(Address + "/");
                _listener.Start();
                // Background thread, so a server still waiting for a request does not keep the
                // test process alive.
                new Thread(() => Serve(new Queue<(int, string, string)>(answers))) { IsBackground = true }.Start();
            }

            public string Address { get; }

            /// <summary>
            /// Filled from the serving thread, one entry per request, with its time taken from the
            /// shared stopwatch.
            /// </summary>
            public List<(string Authorization, string Path, TimeSpan At)> Requests { get; } = new List<(string, string, TimeSpan)>();

            public void Dispose()
            {
                // Closing the listener makes a blocked GetContext throw, which ends the serving
                // thread.
                _listener.Close();
            }

            private void Serve(Queue<(int Status, string Body, string RetryAfter)> answers)
            {
                try
                {
                    // Once the queue is empty the loop ends and later requests get no answer.
                    while (answers.Count > 0)
                    {
                        var context = _listener.GetContext();
                        Requests.Add((context.Request.Headers["Authorization"], context.Request.Url.AbsolutePath, _clock.Elapsed));
                        context.Request.InputStream.CopyTo(Stream.Null); // an unread body would spoil the next request on the connection
                        var (status, body, retry_after) = answers.Dequeue();
                        var content = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = status;
                        // The Retry-After header is sent only when the script gives a value.
                        if (retry_after != null)
                        {
                            context.Response.AddHeader("Retry-After", retry_after);
                        }
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(content, 0, content.Length);
                        // Close sends the response and frees the connection for the next request.
                        context.Response.Close();
                    }
                }
                catch (Exception) when (!_listener.IsListening)
                {
                }
            }
        }
    }
}
