/*
 * Runs the connector under test against a Xero API server started inside the test process.
 * ServerFixture picks a free loopback port, starts the server program's Main on a background
 * thread and polls until it answers. The "server" collection lets xUnit build that fixture once
 * and give the same instance to every test class that joins the collection. ConnectorHost then
 * plays the host: it loads the connector, registers its actions, defines the connection settings
 * and fills them with the fixture's address and tenant. Its helpers build action settings from
 * "Key=Value" strings and drive lookups, uploads and field browses through the registered actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Client.Actions.Upload;
using PriraTor.Connectors.Xero.Client;
using Xunit;

namespace PriraTor.Connectors.Xero.Tests
{
    /// <summary>The stand-in Xero API server, started once in this test run on a free loopback port.</summary>
    public sealed class ServerFixture
    {
        /// <summary>
        /// The Tenant connection value every host starts with, in the "name || id" form that the
        /// sign-in test in JobTests also expects the Tenant browse to store.
        /// </summary>
        public const string NZ_TENANT = "Demo Company (NZ) || dde53f64-b9a5-4b5f-b3c1-8c1b55270a2c";

        public ServerFixture()
        {
            // Binding a listener to port 0 makes the operating system pick a free port; reading it
            // and then stopping the listener releases that port for the server to bind next.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server program takes the port as its only argument; the background flag keeps
            // this thread from holding the test process open once the run ends.
            new Thread(() => XeroApi.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            Address = "http://127.0.0.1:" + port;
            // Polls until the server is up: a WebException that carries a response, even an error
            // status, shows something is listening and ends the loop, while one without a response
            // means no answer yet and waits 100 ms before the next try. Once tries reaches 51, any
            // WebException ends the loop, so the wait is capped at 51 pauses of 100 ms, about five
            // seconds.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadString(Address + "/connections");
                    }
                }
                catch (WebException error) when (error.Response != null || tries > 50)
                {
                    break;
                }
                catch (WebException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Address { get; }

        /// <summary>
        /// Reads the tenant at index 0 straight from the server program's static list, which works
        /// only because the server runs in this process; tests use it to check what an action
        /// stored on the server rather than what the API returned.
        /// </summary>
        internal XeroApi.Tenant Tenant => XeroApi.Program._tenants[0];
    }

    /// <summary>
    /// xUnit creates one ServerFixture for all test classes marked [Collection("server")] and
    /// passes it to their constructors, so they share one server and its data; test classes in the
    /// same collection do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    /// <summary>Does the host's part as the example does: the connector loaded, its actions registered, its connection
    /// settings pointed at the stand-in server and its first tenant.</summary>
    public class ConnectorHost
    {
        /// <summary>
        /// Each host gets its own log, context, connector and settings, so connection values a test
        /// changes stay with that host; the four values below are written only after
        /// SettingDefinitions has filled Connection.
        /// </summary>
        public ConnectorHost(ServerFixture server)
        {
            // The same StringWriter is handed to HostContext and kept as Log for tests to read.
            Log = new StringWriter();
            Context = new HostContext(Log);
            Connector = new Connector();
            Connector.Load(Context);
            Connector.RegisterActions(Context, Actions);
            Connector.SettingDefinitions(Context, Connection);
            Connection["ClientId"].Value = "test-client";
            Connection["RedirectUri"].Value = "http://localhost:5000/callback";
            // A test may overwrite ApiAddress afterwards to send one host to another server, as
            // the scripted-server test in JobTests does.
            Connection["ApiAddress"].Value = server.Address;
            Connection["Tenant"].Value = ServerFixture.NZ_TENANT;
        }

        public StringWriter Log { get; }

        public HostContext Context { get; }

        public Connector Connector { get; }

        public HostConnectorActions Actions { get; } = new HostConnectorActions();

        public HostSettings Connection { get; } = new HostSettings();

        /// <summary>An action's settings: its definitions, then "Key=Value" pairs.</summary>
        public HostSettings Settings(Func<IContext, ISettings, bool> setting_definitions, params string[] values)
        {
            // Runs the action's setting definitions on an empty HostSettings, ignoring their bool
            // result, then applies each pair split at its first '=', so later '=' signs stay in
            // the value: "PrimaryQuery=TaxNumber != NULL and ..." sets PrimaryQuery to everything
            // after that first '='. A pair without '=' gives IndexOf -1, and Substring(0, -1)
            // throws ArgumentOutOfRangeException.
            var settings = new HostSettings();
            setting_definitions(Context, settings);
            foreach (var value in values)
            {
                var pos = value.IndexOf('=');
                settings[value.Substring(0, pos)].Value = value.Substring(pos + 1);
            }
            return settings;
        }

        public List<string> Lookup(string action_id, HostSettings field_settings, params string[] display_values)
        {
            // Seeds the display list with the given values as the field's current content, lets
            // the browse action rewrite both lists and asserts success, so a failing lookup fails
            // the calling test right here. The result is the display values followed by the hidden
            // ones, e.g. ["Supplier: ABC Furniture", contact id] for one contact with a hidden
            // format.
            var display = display_values.ToList();
            var hidden = new List<string>();
            var result = Actions.Create<IKfiBrowse>(action_id).GetFieldValues(Context, Connection, field_settings, display, hidden);
            Assert.Equal(ActionResult.Success, result);
            return display.Concat(hidden).ToList();
        }

        /// <summary>Uploads the document with the field values of the lines ("Set/Sub set/Field=Value").</summary>
        public ActionResult Upload(string action_id, string document, params string[] lines)
        {
            // Fills the definition with the action's built-in upload fields, then parses the
            // "Set/Sub set/Field=Value" lines into a field set against it. Each of the two calls
            // gets its own Settings object holding only the defaults of the action's setting
            // definitions, and the last three arguments of UploadDocument are null.
            var upload = Actions.Create<IUploadDocument>(action_id);
            var definition = new HostFieldSetDefinition();
            upload.GetBuiltinUploadFields(Context, Connection, Settings(upload.SettingDefinitions), definition);
            var field_set = HostFieldSet.Load(definition, lines);
            return upload.UploadDocument(Context, Connection, Settings(upload.SettingDefinitions), field_set, document, null, null, null);
        }

        /// <summary>Browses one field of an upload action's field set, answering the list with the answers; gives the
        /// new value, or null when the browse did not succeed.</summary>
        public string Browse(string action_id, string set_path, string field_name, params string[] answers)
        {
            var upload = Actions.Create<IUploadDocument>(action_id);
            var definition = new HostFieldSetDefinition();
            var settings = Settings(upload.SettingDefinitions);
            upload.GetBuiltinUploadFields(Context, Connection, settings, definition);
            // Loads the field set with no lines, then walks down set_path one name at a time with
            // empty segments skipped, so "Payments/Payment 1" ends at
            // root.FieldSets["Payments"].FieldSets["Payment 1"] and an empty path stays at the
            // root.
            IFieldSet field_set = HostFieldSet.Load(definition, new string[0]);
            foreach (var name in set_path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                field_set = field_set.FieldSets[name];
            }
            // Queued before the browse runs, in the order given.
            answers.ToList().ForEach(Context.ListAnswers.Enqueue);
            // The browse receives the value by ref, starting empty; unlike Upload, one settings
            // object serves both the built-in fields call and the browse.
            var value = "";
            var result = upload.BrowseStaticFieldValue(Context, Connection, settings, field_set, field_name, ref value);
            return result == ActionResult.Success ? value : null;
        }
    }
}
