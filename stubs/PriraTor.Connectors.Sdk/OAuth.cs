// Stand-in for the host program's connector SDK (PriraTor.Connectors.Sdk): OAuth clients, tokens, token stores and
// sessions. Signing in opens no window and calls no network: a new token is issued to the client on the spot.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using PriraTor.Connectors.Sdk.Client;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.OAuth
{
    public class OAuthClient
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public Uri RedirectUri { get; set; }

        public string[] Scope { get; set; }
    }

    public class Token
    {
        public string AccessToken { get; set; }

        public string RefreshToken { get; set; }

        public DateTime ExpiresAtUtc { get; set; }

        public string[] Scope { get; set; }
    }

    public static class TokenSerializer
    {
        public static string Serialize(Token token)
        {
            return JsonConvert.SerializeObject(token);
        }

        public static Token Deserialize(string text)
        {
            return JsonConvert.DeserializeObject<Token>(text);
        }
    }

    public interface IAuthorizationProvider
    {
        Uri AuthorizationEndpointUri { get; }
    }

    public class SafeWindowHandle : IWin32Window
    {
        private SafeWindowHandle(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }

        public static SafeWindowHandle FromWindow(IWin32Window window)
        {
            return window == null ? null : new SafeWindowHandle(window.Handle);
        }
    }

    public static class OAuthUtil
    {
        private static readonly TimeSpan TOKEN_LIFETIME = TimeSpan.FromMinutes(30);

        public static Task<Token> ShowLoginWindowAndGetAccessTokenAsync(IContext context, OAuthClient client, IAuthorizationProvider authorization_provider,
            SafeWindowHandle owner_window, ISetting form_position)
        {
            context.LogDebugMessage(LogLevel.Info, "Signing in ClientId='{0}' at {1}", client.ClientId, authorization_provider.AuthorizationEndpointUri);

            return Task.FromResult(new Token
            {
                AccessToken = Guid.NewGuid().ToString("N"),
                RefreshToken = Guid.NewGuid().ToString("N"),
                ExpiresAtUtc = DateTime.UtcNow + TOKEN_LIFETIME,
                Scope = client.Scope
            });
        }
    }

    public interface ITokenStore
    {
        Token Load();

        // A null token empties the store.
        void Save(Token token);
    }

    public class SettingTokenStore : ITokenStore
    {
        private readonly IContext _context;
        private readonly ISetting _setting;

        public SettingTokenStore(IContext context, ISetting setting)
        {
            _context = context;
            _setting = setting;
        }

        public Token Load()
        {
            return string.IsNullOrEmpty(_setting.Value) ? null : TokenSerializer.Deserialize(_setting.Value);
        }

        public void Save(Token token)
        {
            _context.LogDebugMessage(LogLevel.Verbose, "Storing token in setting '{0}'", _setting.Id);
            _setting.Value = token == null ? "" : TokenSerializer.Serialize(token);
        }
    }

    public class MemoryTokenStore : ITokenStore
    {
        private readonly IContext _context;
        private readonly SessionData _session_data;

        public MemoryTokenStore(IContext context, SessionData session_data)
        {
            _context = context;
            _session_data = session_data;
        }

        public Token Load()
        {
            return _session_data.Token;
        }

        public void Save(Token token)
        {
            _context.LogDebugMessage(LogLevel.Verbose, "Storing token in session data");
            _session_data.Token = token;
        }
    }

    public class SessionData
    {
        public SessionData(OAuthClient client, Token token = null)
        {
            Client = client;
            Token = token;
        }

        public OAuthClient Client { get; }

        public Token Token { get; set; }
    }

    // Identifies the session data of one OAuth client.
    public struct SessionKey
    {
        public SessionKey(OAuthClient client)
        {
            ClientId = client.ClientId;
        }

        public string ClientId { get; }

        public override string ToString()
        {
            return ClientId;
        }
    }

    public interface ISession
    {
        Task<string> GetTokenAsync();

        void Invalidate();
    }

    public class ClientSession : ISession
    {
        private readonly IContext _context;
        private readonly OAuthClient _client;
        private readonly ITokenStore _token_store;
        private readonly IAuthorizationProvider _authorisation_provider;
        private readonly SafeWindowHandle _owner_window;
        private readonly ISetting _form_position;

        public ClientSession(IContext context, OAuthClient client, ITokenStore token_store, IAuthorizationProvider authorisation_provider,
            SafeWindowHandle owner_window = null, ISetting form_position = null)
        {
            _context = context;
            _client = client;
            _token_store = token_store;
            _authorisation_provider = authorisation_provider;
            _owner_window = owner_window;
            _form_position = form_position;
        }

        // The stored access token; a new one from the sign-in when there is none or it has expired.
        public async Task<string> GetTokenAsync()
        {
            var token = _token_store.Load();
            if (token == null || token.ExpiresAtUtc <= DateTime.UtcNow)
            {
                token = await OAuthUtil.ShowLoginWindowAndGetAccessTokenAsync(_context, _client, _authorisation_provider, _owner_window, _form_position)
                    .ConfigureAwait(false);
                _token_store.Save(token);
            }
            return token.AccessToken;
        }

        public void Invalidate()
        {
            _token_store.Save(null);
        }
    }
}
