/*
 * Connects Gmail accounts through Google OAuth instead of passwords. A Desktop app client
 * registration is imported and kept in a SecretProtection-wrapped file. An interactive PKCE
 * sign-in then checks the Gmail profile address and a refresh token, and stores the token under a
 * fresh per-account key. Later calls load that token, refresh it when stale and hand the access
 * token to MailKit's OAuth2 SASL. Registration and token files share one directory and are written
 * through the same protect-then-rename helper.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DesktopMail.Core;

internal static class GoogleMailAuth
{
    internal const string MailScope = "https://mail.google.com/";
    /// <summary>
    /// Gate serializes token loading and refreshing in AccessTokenAsync; SignInGate allows only one
    /// interactive browser sign-in at a time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1), SignInGate = new(1, 1);
    internal static string DirectoryPath => Path.Combine(SettingsStore.TestDirectory ?? Paths.ConfigDirectory, "GoogleOAuth");
    internal static string RegistrationPath => Path.Combine(DirectoryPath, "desktop-client.bin");
    /// <summary>
    /// True when either the imported protected registration or a plain JSON registration beside the
    /// executable exists, matching the two sources Registration reads.
    /// </summary>
    internal static bool Available => File.Exists(RegistrationPath) ||
        File.Exists(Path.Combine(AppContext.BaseDirectory, "google-desktop-client.json"));

    /// <summary>
    /// Accepts only the Desktop app shape, a top-level "installed" object; a missing client_id or
    /// client_secret property throws from GetProperty.
    /// </summary>
    internal static ClientSecrets ParseRegistration(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("installed", out var i))
            throw new ArgumentException("Choose the downloaded Desktop app OAuth JSON, not a Web client or service account.");
        var id = i.GetProperty("client_id").GetString() ?? "";
        var secret = i.GetProperty("client_secret").GetString() ?? "";
        if (!id.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal) || secret.Length == 0)
            throw new ArgumentException("Desktop OAuth registration is incomplete.");
        return new ClientSecrets { ClientId = id, ClientSecret = secret };
    }

    internal static void ImportRegistration(string path)
    {
        var json = File.ReadAllText(path);
        // Parsing first rejects a wrong or incomplete file before anything is stored; the parsed
        // result is discarded.
        ParseRegistration(json);
        Directory.CreateDirectory(DirectoryPath);
        WriteProtected(RegistrationPath, Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// The imported protected registration wins over the plain JSON file beside the executable;
    /// with neither present, sign-in cannot proceed.
    /// </summary>
    private static ClientSecrets Registration()
    {
        if (File.Exists(RegistrationPath))
        {
            var plain = ReadProtected(RegistrationPath);
            // The decrypted bytes are zeroed whether parsing succeeds or throws.
            try { return ParseRegistration(Encoding.UTF8.GetString(plain)); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        var legacy = Path.Combine(AppContext.BaseDirectory, "google-desktop-client.json");
        if (File.Exists(legacy)) return ParseRegistration(File.ReadAllText(legacy));
        throw new InvalidOperationException("Qualania Google sign-in registration is not configured. Load a Desktop OAuth registration under Gmail setup for testing.");
    }

    internal static void Validate(AccountSettings a)
    {
        // Comparisons are exact and case-sensitive; SMTP may be 587 with StartTls or 465 with
        // SslOnConnect, and IMAP must be 993 with SslOnConnect.
        if (a.IncomingProtocol != "IMAP" || a.Provider != "Gmail" || a.ImapHost != "imap.gmail.com" || a.SmtpHost != "smtp.gmail.com" ||
            a.ImapPort != 993 || a.IncomingSecurity != "SslOnConnect" ||
            ((a.SmtpPort != 587 || a.SmtpSecurity != "StartTls") && (a.SmtpPort != 465 || a.SmtpSecurity != "SslOnConnect")))
            throw new ArgumentException("Google sign-in requires Gmail's secure IMAP and SMTP endpoints.");
        // The token key must be a 32-hex-digit GUID, the "N" form SignInAsync creates.
        if (!Guid.TryParseExact(a.GoogleTokenKey, "N", out _) || !a.GoogleClientId.EndsWith(".apps.googleusercontent.com", StringComparison.Ordinal))
            throw new ArgumentException("Sign in with Google before saving this account.");
    }

    internal static async Task<(string Email, string ClientId, string TokenKey)> SignInAsync(string expectedEmail, CancellationToken ct)
    {
        await SignInGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var registration = Registration();
            // A new key per sign-in gives each attempt its own token file, so re-signing never
            // overwrites the token of an account still using an older key.
            var key = Guid.NewGuid().ToString("N");
            var store = new ProtectedTokenStore(registration.ClientId);
            // Any failure below, including a wrong address or missing refresh token, deletes the
            // token just stored under key, so a rejected sign-in leaves no token file behind.
            try
            {
                // The consent prompt and login hint steer Google to the expected account and to
                // issuing a refresh token, which is checked afterwards.
                var flow = new PkceGoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
                { ClientSecrets = registration, Scopes = [MailScope], DataStore = store, LoginHint = expectedEmail, Prompt = "consent" });
                using var _ = flow;
                // Opens the browser, receives the code on a local loopback listener and saves the
                // resulting token through store under key.
                var credential = await new AuthorizationCodeInstalledApp(flow, new LocalServerCodeReceiver()).AuthorizeAsync(key, ct).ConfigureAwait(false);
                var accessToken = await credential.GetAccessTokenForRequestAsync(cancellationToken: ct).ConfigureAwait(false);
                using var http = new HttpClient();
                // The profile call proves the token actually reaches Gmail and supplies the
                // signed-in address.
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://gmail.googleapis.com/gmail/v1/users/me/profile");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Google did not grant Gmail access. Enable Gmail API and approve mail access, then try again.");
                using var profile = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                var email = profile.RootElement.GetProperty("emailAddress").GetString() ?? "";
                // An empty expectedEmail accepts whatever address Google reports.
                if (string.IsNullOrWhiteSpace(email) || (!string.IsNullOrWhiteSpace(expectedEmail) && !email.Equals(expectedEmail, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException("You signed in to a different Gmail address. Use the account entered in Triosync.");
                if (string.IsNullOrWhiteSpace(credential.Token.RefreshToken))
                    throw new InvalidOperationException("Google did not provide background access. Sign in again and approve access.");
                return (email, registration.ClientId, key);
            }
            catch { await store.DeleteAsync<TokenResponse>(key).ConfigureAwait(false); throw; }
        }
        finally { SignInGate.Release(); }
    }

    internal static async Task<string> AccessTokenAsync(AccountSettings a, CancellationToken ct)
    {
        Validate(a);
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        // A TokenResponseException from the refresh is turned into a sign-in-again message; Gate
        // is always released.
        try
        {
            var registration = Registration();
            // Tokens are filed under the client ID, so a token from another registration could not
            // be found or refreshed.
            if (registration.ClientId != a.GoogleClientId) throw new InvalidOperationException("Google registration changed. Sign in again under Accounts → Edit.");
            Directory.CreateDirectory(DirectoryPath);
            // The lock file is held with FileShare.None until the method returns, so a concurrent
            // open of the same lock file fails instead of racing this refresh.
            using var _ = new FileStream(Path.Combine(DirectoryPath, a.GoogleTokenKey + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var store = new ProtectedTokenStore(a.GoogleClientId);
            var token = await store.GetAsync<TokenResponse>(a.GoogleTokenKey).ConfigureAwait(false);
            if (token is null || string.IsNullOrWhiteSpace(token.RefreshToken))
                throw new InvalidOperationException("Google sign-in is required. Open Accounts → Edit → Sign in with Google.");
            var flow = new PkceGoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            { ClientSecrets = registration, Scopes = [MailScope], DataStore = store });
            using var __ = flow;
            // The credential's flow uses this store, so a successful refresh saves the new token
            // back through StoreAsync.
            var credential = new UserCredential(flow, a.GoogleTokenKey, token);
            // A token with no access token, or one the library considers expired or about to
            // expire, is refreshed before use.
            if (token.IsStale || string.IsNullOrEmpty(token.AccessToken))
                if (!await credential.RefreshTokenAsync(ct).ConfigureAwait(false)) throw new InvalidOperationException("Google sign-in has expired. Sign in again under Accounts → Edit.");
            ct.ThrowIfCancellationRequested();
            return credential.Token.AccessToken;
        }
        catch (TokenResponseException) { throw new InvalidOperationException("Google authorization expired or was revoked. Sign in again under Accounts → Edit."); }
        finally { Gate.Release(); }
    }

    internal static async Task AuthenticateAsync(MailKit.MailService client, AccountSettings a, string password, CancellationToken ct)
    {
        // With OAuth enabled the password argument is ignored, and every authentication fetches a
        // current access token.
        if (a.GoogleOAuthEnabled)
            await client.AuthenticateAsync(new MailKit.Security.SaslMechanismOAuth2(a.UserName, await AccessTokenAsync(a, ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
        else await client.AuthenticateAsync(a.UserName, password, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps each token in its own protected file, so deleting one account's token never touches
    /// another's.
    /// </summary>
    internal sealed class ProtectedTokenStore : IDataStore
    {
        private string clientId; public ProtectedTokenStore(string clientId) { this.clientId = clientId; }
        /// <summary>
        /// The name is the uppercase hex SHA-256 of client ID, type name and key joined by
        /// newlines, plus .bin, so equal keys under different client IDs map to different files.
        /// </summary>
        private string FileFor<T>(string key) => Path.Combine(DirectoryPath,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientId + "\n" + typeof(T).FullName + "\n" + key))) + ".bin");
        public Task StoreAsync<T>(string key, T value)
        {
            Directory.CreateDirectory(DirectoryPath);
            WriteProtected(FileFor<T>(key), Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)));
            return Task.CompletedTask;
        }
        public Task<T> GetAsync<T>(string key)
        {
            var file = FileFor<T>(key);
            // A missing file yields null, which AccessTokenAsync reports as sign-in required.
            if (!File.Exists(file)) return Task.FromResult(default(T)!);
            var plain = ReadProtected(file);
            try { return Task.FromResult(JsonSerializer.Deserialize<T>(plain)!); }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        /// <summary>
        /// File.Delete does not throw when the file is absent, so the sign-in cleanup also works
        /// when nothing was stored.
        /// </summary>
        public Task DeleteAsync<T>(string key) { File.Delete(FileFor<T>(key)); return Task.CompletedTask; }
        public Task ClearAsync() => throw new NotSupportedException("Clear tokens individually to preserve other accounts.");
    }

    private static byte[] ReadProtected(string path) => SecretProtection.Unprotect(File.ReadAllBytes(path));
    private static void WriteProtected(string path, byte[] plain)
    {
        // Writing to .tmp and then moving over the target means readers see either the old file or
        // the complete new one; the caller's plaintext array is zeroed even on failure, so callers
        // must not reuse it.
        try { File.WriteAllBytes(path + ".tmp", SecretProtection.Protect(plain)); File.Move(path + ".tmp", path, true); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}
