/*
 * Plugs a Xero connector into the host: it defines the connection settings, handles the two
 * settings that need an interactive browse (OAuth sign-in and tenant choice), registers the
 * browse, validation and upload providers, and builds authenticated API clients for them. Load
 * creates a dictionary of session data keyed by a SessionKey built from the OAuth client, and
 * GetOrCreateSession needs it, so Load must run first; Unload empties it. Each call to
 * GetOrCreateSession makes a new Session, but the SessionData behind it is reused through that
 * dictionary. CreateApiClient adds the tenant from settings to such a session to produce a
 * XeroClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Client.Actions;
using PriraTor.Connectors.Sdk.Core;
using PriraTor.Connectors.Sdk.OAuth;
using PriraTor.Connectors.Xero.Client.Actions;
using PriraTor.Connectors.Xero.Library;
using PriraTor.Connectors.Xero.Shared;

namespace PriraTor.Connectors.Xero.Client
{
    public class Connector : IConnector
    {
        #region Constants

        /// <summary>
        /// Setting ids that SettingDefinitions uses to create the settings and the other methods
        /// use to read them, so each string must stay the same in both places.
        /// </summary>
        private const string CLIENT_ID = "ClientId";
        private const string CLIENT_SECRET = "ClientSecret";
        private const string REDIRECT_URI = "RedirectUri";
        private const string AUTHORISATION_FORM_POSITION = "AuthorisationFormPosition";
        private const string AUTHORISATION_TOKEN = "AuthorisationToken";
        private const string TENANT = "Tenant";
        private const string API_ADDRESS = "ApiAddress";

        #endregion

        #region Data Members

        /// <summary>
        /// Reusable session data, one entry per SessionKey; it is null until Load runs.
        /// </summary>
        private Dictionary<SessionKey, SessionData> _sessions;

        #endregion

        #region IConnector Interface

        public string Id
        {
            get { return "Xero.OAuth2"; }
        }

        public string DisplayName
        {
            get { return "Xero"; }
        }

        public string Description
        {
            get { return "Provides browse and upload functionality for Xero accounting software"; }
        }

        public string DocumentationPath
        {
            get { return "PriraTor_Xero_OAuth2_User_Guide.pdf"; }
        }

        /// <summary>
        /// Declares the settings and subscribes OnSettingBrowsing, which is what routes the sign-in
        /// and tenant browse buttons to code in this class.
        /// </summary>
        public bool SettingDefinitions(IContext context, ISettings setting_definitions)
        {
            setting_definitions
                .AddTextSetting(CLIENT_ID, "Client ID", "Client ID for application registration")
                .AddPasswordSetting(CLIENT_SECRET, "Client Secret", "Client Secret for application registration")
                .AddTextSetting(REDIRECT_URI, "Redirect URI", "Redirect URI (localhost only) for the application registration")
                .AddBrowseSetting(AUTHORISATION_TOKEN, "OAuth Sign-In", "Sign-in and store authorisation token. User will be prompted to login again once authorisation expires (except for when running PriraTor Server).", ConnectorBrowseButtons.Standard)
                .AddBrowseSetting(TENANT, TENANT)
                .AddTextSetting(AUTHORISATION_FORM_POSITION, "Authorisation Form Position", "Stores the Authorisation Form size and position")
                .AddTextSetting(API_ADDRESS, "API Address", "Address of the Xero API", ConnectorTextBoxValidations.None, "https://api.xero.com");

            // Form position and API address are stored like the other settings but hidden; the API
            // address value is copied onto each Session in GetOrCreateSession.
            setting_definitions[AUTHORISATION_FORM_POSITION].Visible = false;
            setting_definitions[API_ADDRESS].Visible = false;

            setting_definitions.SettingBrowsing += OnSettingBrowsing;

            return true;
        }

        /// <summary>
        /// Hands any result back through e.NewValue, which stays unassigned when the tenant list is
        /// cancelled or an exception occurs. Exceptions are logged here rather than rethrown, so
        /// the user sees only the error message.
        /// </summary>
        private void OnSettingBrowsing(object sender, SettingBrowsingEventArgs e)
        {
            try
            {
                var owner_window = SafeWindowHandle.FromWindow(e.Context.OwnerWindow);
                var setting_name = e.CurrentSetting.Id;

                switch (setting_name)
                {
                    case AUTHORISATION_TOKEN:
                        var oauth_client = CreateOAuthClient(e.ConnectionSettings);
                        var authorisation_provider = new XeroAuthorizationCodeFlow();
                        var token_store = new SettingTokenStore(e.Context, e.ActionSettings[AUTHORISATION_TOKEN]);
                        var form_position = e.ActionSettings[AUTHORISATION_FORM_POSITION];

                        // The handler is synchronous, so the async login is run with Task.Run and
                        // then blocked on. Running it on the thread pool keeps its continuations
                        // off the caller's synchronization context, and GetAwaiter().GetResult()
                        // rethrows the original exception instead of an AggregateException, so the
                        // catch below logs the real message.
                        var token = Task.Run(() => OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(e.Context, oauth_client, authorisation_provider,
                            owner_window, form_position)).GetAwaiter().GetResult();

                        // Once this serialized token is stored in the setting, TokenStoreFactory
                        // sees a non-empty value and chooses SettingTokenStore.
                        e.NewValue = TokenSerializer.Serialize(token);
                        e.Context.LogDebugMessage(LogLevel.Debug, "New OAuth Token obtained");
                        break;

                    case TENANT:
                        // Listing tenants needs a working session, so this path depends on valid
                        // client settings and on Load having run.
                        var session = GetOrCreateSession(e.Context, e.ConnectionSettings, owner_window);
                        var tenant_names_ids = Task.Run(() => TenantUtil.GetTenantNamesAndIds(e.Context, session)).GetAwaiter().GetResult();

                        // Names are shown in the same order as tenant_names_ids, so a selected
                        // index refers directly to the matching tenant.
                        var all_tenant_names = tenant_names_ids.Select(t => t.Name).ToArray();

                        if (e.Context.FormTools.ShowChooseFromListForm("Tenants", "Select a Tenant", all_tenant_names, new int[] { } ,
                                false, out IEnumerable<int> selected_tenant_indexes, owner_window: owner_window) == ActionResult.Ok)
                        {
                            // Only the first selected index is used. For example, picking the
                            // third name returns index 2, which selects the third tenant.
                            var selected_tenant = tenant_names_ids[selected_tenant_indexes.First()];
                            // CreateApiClient later reads this string with
                            // TenantNameAndId.ParseOrNull, so this format and that parser must
                            // stay in step.
                            e.NewValue = selected_tenant.ToString();
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                e.Context.LogException(LogLevel.Error, ex);
                e.Context.LogUserErrorMessage($"OnSettingBrowsing Ex: {ex.Message}");
            }
        }

        /// <summary>
        /// Each factory passes this connector to the provider it creates, which gives that provider
        /// access to internal members such as CreateApiClient.
        /// </summary>
        public void RegisterActions(IContext context, IConnectorActions actions)
        {
            actions.RegsiterType<IKfiBrowse, DefaultKfiBrowseProvider>(() => new DefaultKfiBrowseProvider(connector: this));
            actions.RegsiterType<IKfiBrowse, LookupTrackingCategoryOptions>(() => new LookupTrackingCategoryOptions(connector: this));

            actions.RegsiterType<IValidation, DefaultValidationProvider>(() => new DefaultValidationProvider(connector: this));

            actions.RegsiterType<IUploadDocument, InvoiceUploadProvider>(() => new InvoiceUploadProvider(connector: this));
            actions.RegsiterType<IUploadDocument, BankTransactionUploadProvider>(() => new BankTransactionUploadProvider(connector: this));
            actions.RegsiterType<IUploadDocument, CreditNoteUploadProvider>(() => new CreditNoteUploadProvider(connector: this));
            actions.RegsiterType<IUploadDocument, BasicInvoiceUploadProvider>(() => new BasicInvoiceUploadProvider(connector: this));
            actions.RegsiterType<IUploadDocument, BasicBankTransactionUploadProvider>(() => new BasicBankTransactionUploadProvider(connector: this));
        }

        public ActionResult Load(IContext context)
        {
            // Replaces any existing dictionary, so session data from an earlier load is discarded.
            _sessions = new Dictionary<SessionKey, SessionData>();

            return ActionResult.Ok;
        }

        public ActionResult Heartbeat(IContext context)
        {
            return ActionResult.Ok;
        }

        public ActionResult Unload(IContext context)
        {
            // Clears the entries but keeps the dictionary, so later lookups find nothing and
            // create new session data.
            _sessions.Clear();
            return ActionResult.Ok;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Chooses the token store in three steps. A service with no stored token fails at once.
        /// Routing mode, running as a service, or a stored token gives a SettingTokenStore on the
        /// token setting. For example, a desktop run that has no sign-in and is not in routing mode
        /// falls through to a MemoryTokenStore built on the cached session data.
        /// </summary>
        private ITokenStore TokenStoreFactory(IContext context, ISettings connection_settings, SessionData session_data)
        {
            if (context.RunningAsService && string.IsNullOrEmpty(connection_settings[AUTHORISATION_TOKEN].Value))
            {
                throw new Exception("No authorisation token found. OAuth Sign-In must be performed in the connection settings panel before this connector can be used in a background service.");
            }

            if (context.RoutingMode || context.RunningAsService || !string.IsNullOrEmpty(connection_settings[AUTHORISATION_TOKEN].Value))
            {
                context.LogDebugMessage(LogLevel.Verbose, "Creating SettingTokenStore");
                return new SettingTokenStore(context, connection_settings[AUTHORISATION_TOKEN]);
            }

            context.LogDebugMessage(LogLevel.Verbose, "Creating MemoryTokenStore");
            return new MemoryTokenStore(context, session_data);
        }

        /// <summary>
        /// Builds a new OAuthClient from settings on every call and uses it as the key. Any two
        /// clients that SessionKey treats as equal share one SessionData, including its tenant
        /// caches.
        /// </summary>
        private IXeroSession GetOrCreateSession(IContext context, ISettings connection_settings, SafeWindowHandle owner_window)
        {
            var client = CreateOAuthClient(connection_settings);
            var form_position = connection_settings[AUTHORISATION_FORM_POSITION];

            var key = new SessionKey(client);

            SessionData session_data;

            if (_sessions.TryGetValue(key, out session_data))
            {
                context.LogDebugMessage(LogLevel.Debug, $"Found existing session data: Key='{key}'");
            }
            else
            {
                context.LogDebugMessage(LogLevel.Debug, $"Creating new session data: Key='{key}'");
                session_data = new SessionData(client);
                _sessions.Add(key, session_data);
            }

            var authorisation_provider = new XeroAuthorizationCodeFlow();

            var token_store = TokenStoreFactory(context, connection_settings, session_data);

            context.LogDebugMessage(LogLevel.Debug, $"Creating session: ClientId='{client.ClientId}'");

            // The new Session is given the shared session data together with the token store
            // chosen for the current settings.
            return new Session(context, session_data, token_store, authorisation_provider, owner_window, form_position) { ApiAddress = connection_settings[API_ADDRESS].Value };
        }

        /// <summary>
        /// Returns false and a null client, after logging a user error, when the tenant setting
        /// cannot be parsed; on success it returns true with a client bound to the tenant id.
        /// </summary>
        internal bool CreateApiClient(IContext context, ISettings connection_settings, out XeroClient client)
        {
            // Placeholders are replaced before parsing, so the tenant setting may contain them;
            // ParseOrNull reports an unusable value by returning null.
            var tenant_name_id = TenantNameAndId.ParseOrNull(context.ReplacePlaceholders(connection_settings[TENANT].Value));

            if (tenant_name_id == null)
            {
                context.LogDebugMessage(LogLevel.Warning, "Invalid tenant name and id defined in connection settings");
                context.LogUserErrorMessage("Invalid Tenant Name and ID.");
                client = null;
                return false;
            }

            context.LogDebugMessage(LogLevel.Verbose, $"Tenant Id '{tenant_name_id.Id}', Name='{tenant_name_id.Name}'");

            var session = GetOrCreateSession(context, connection_settings, SafeWindowHandle.FromWindow(context.OwnerWindow));

            client = new XeroClient(context, session, tenant_name_id.Id);

            return true;
        }

        /// <summary>
        /// The Uri constructor throws when the redirect URI setting is null or malformed; during
        /// browsing that exception is caught and logged by OnSettingBrowsing. The scope list sets
        /// the access requested at sign-in.
        /// </summary>
        private static OAuthClient CreateOAuthClient(ISettings connection_settings)
        {
            var client = new OAuthClient
            {
                ClientId = connection_settings[CLIENT_ID].Value,
                ClientSecret = connection_settings[CLIENT_SECRET].Value,
                RedirectUri = new Uri(connection_settings[REDIRECT_URI].Value),
                Scope = new[]
                {
                    "openid",
                    "profile",
                    "offline_access",
                    "files",
                    "accounting.settings.read",
                    "accounting.transactions",
                    "accounting.contacts",
                    "accounting.attachments"
                }
            };

            return client;
        }

        #endregion
    }
}
