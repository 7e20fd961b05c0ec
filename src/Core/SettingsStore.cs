/*
 * Persists mail account settings as JSON files under a configuration folder. Each account lives in
 * Accounts/<SHA-256 hex of StorageIdentity>.json, settings.json holds a copy of the active
 * account, and default-account.json holds the default account's identity as a JSON string.
 * Accounts() merges these, with the active copy first, and most writes go to a .tmp file that
 * File.Move then swaps in. The hide, default and remove operations reassign the active and default
 * accounts so that at least one account stays visible, and saved passwords are stored encrypted
 * and base64-encoded.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace DesktopMail.Core;
public sealed class SettingsStore
{
    private readonly string? directory;
    public SettingsStore(string? directory = null) { this.directory = directory; }
    internal static string? TestDirectory { get; set; }
    /// <summary>
    /// Resolution order is the constructor argument, then the static TestDirectory, then
    /// Paths.ConfigDirectory. It is re-evaluated on every access, so setting TestDirectory
    /// redirects every instance built without a directory.
    /// </summary>
    private string ConfigDirectory => directory ?? TestDirectory ?? Paths.ConfigDirectory;
    internal string ConfigFolder => ConfigDirectory;
    private string SettingsPath => Path.Combine(ConfigDirectory, "settings.json");
    private string DefaultPath => Path.Combine(ConfigDirectory, "default-account.json");
    /// <summary>
    /// Without a default file this falls back to the active account, then the first listed account.
    /// With one, it prefers the identity match, then the active account, then the first account. If
    /// the chosen account is hidden, it returns the first visible account, or the hidden one when
    /// none is visible.
    /// </summary>
    public AccountSettings? DefaultAccount()
    {
        if (!File.Exists(DefaultPath))
            return Load() ?? Accounts().FirstOrDefault();
        var identity = JsonSerializer.Deserialize<string>(File.ReadAllText(DefaultPath));
        var all = Accounts(); var account = all.FirstOrDefault(a => a.StorageIdentity == identity) ?? Load() ?? all.FirstOrDefault();
        return account?.Hidden == true ? all.FirstOrDefault(a => !a.Hidden) ?? account : account;
    }
    public IReadOnlyList<AccountSettings> VisibleAccounts() => Accounts().Where(a => !a.Hidden).ToArray();
    /// <summary>
    /// The stored copy, not the caller's object, is the one that gets saved. The caller's object is
    /// updated as well so the UI reflects the change.
    /// </summary>
    public void SetHidden(AccountSettings account, bool hidden)
    {
        var accounts = Accounts();
        var saved = accounts.FirstOrDefault(a => a.StorageIdentity == account.StorageIdentity)
            ?? throw new InvalidOperationException("This account was removed.");
        // Hiding is refused unless some other account is visible. Example: with accounts A
        // (visible) and B (hidden), hiding A throws.
        if (hidden && !accounts.Any(a => !a.Hidden && a.StorageIdentity != saved.StorageIdentity))
            throw new InvalidOperationException("Keep at least one account visible. Add or show another account first.");
        saved.Hidden = hidden; account.Hidden = hidden;
        StoreProtected(saved, activate: false);
        if (!hidden) return;
        // First cannot throw here, because the check above has already proven that another visible
        // account exists.
        var visible = accounts.First(a => !a.Hidden && a.StorageIdentity != saved.StorageIdentity);
        // When the account just hidden is the active one, the first other visible account takes
        // over settings.json.
        if (Load()?.StorageIdentity == saved.StorageIdentity) Activate(visible);
    }
    public bool IsDefault(AccountSettings account) => DefaultAccount()?.StorageIdentity == account.StorageIdentity;
    /// <summary>
    /// The account must already be stored, so the identity always refers to an existing file.
    /// </summary>
    public void SetDefault(AccountSettings account)
    {
        if (!Accounts().Any(a => a.StorageIdentity == account.StorageIdentity)) throw new InvalidOperationException("Save the account before making it default.");
        Directory.CreateDirectory(ConfigDirectory); var temporary = DefaultPath + ".tmp";
        // Flush(true) pushes the bytes to disk before the move replaces the old default file.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, account.StorageIdentity); stream.Flush(true); }
        File.Move(temporary, DefaultPath, true);
    }
    /// <summary>
    /// Returns null when settings.json is absent. The three Apply*Default calls run on every load,
    /// so older files gain the newer defaults in memory.
    /// </summary>
    public AccountSettings? Load()
    {
        if (!File.Exists(SettingsPath)) return null;
        var loaded = JsonSerializer.Deserialize<AccountSettings>(File.ReadAllText(SettingsPath));
        loaded?.ApplyMicrosoftSyncDefault(); loaded?.ApplyFolderDownloadDefault(); loaded?.ApplyAutoSyncDefault(); return loaded;
    }
    /// <summary>
    /// The default status is read before any file changes, because IsDefault falls back to the
    /// active account once the default file no longer matches. Returns the account that is active
    /// afterwards, or null when none remain.
    /// </summary>
    public AccountSettings? RemoveAccount(AccountSettings account)
    {
        var remaining = Accounts().Where(a => a.StorageIdentity != account.StorageIdentity).ToArray();
        var active = Load();
        var wasDefault = IsDefault(account);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.StorageIdentity)));
        var path = Path.Combine(ConfigDirectory, "Accounts", hash + ".json");
        if (active?.StorageIdentity == account.StorageIdentity)
        {
            // remaining excludes the removed active account, so remaining[0] is the first folder
            // entry in enumeration order.
            if (remaining.Length > 0) Activate(remaining[0]);
            else File.Delete(SettingsPath);
        }
        File.Delete(path);
        if (wasDefault) { if (remaining.Length > 0) SetDefault(remaining[0]); else File.Delete(DefaultPath); }
        return Load();
    }
    public void Save(AccountSettings account, string password, bool activate = true)
    {
        // A blank password is accepted only for IsMicrosoft365 or GoogleOAuthEnabled accounts.
        // Whatever was given, including an empty string, is still encrypted below.
        if (!account.IsMicrosoft365 && !account.GoogleOAuthEnabled && string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Password is required.");
        // The SMTP host is not required for IsMicrosoft365, IsNativeEas or IsEws accounts.
        if (string.IsNullOrWhiteSpace(account.UserName) || string.IsNullOrWhiteSpace(account.ImapHost)
            || (!account.IsMicrosoft365 && !account.IsNativeEas && !account.IsEws && string.IsNullOrWhiteSpace(account.SmtpHost)) || string.IsNullOrWhiteSpace(account.EmailAddress))
            throw new ArgumentException("Complete the email, username and both server host names.");
        if (account.ImapPort is < 1 or > 65535 || account.SmtpPort is < 1 or > 65535)
            throw new ArgumentException("Invalid TCP port.");
        if (!Path.IsPathFullyQualified(account.DataDirectory)) throw new ArgumentException("Choose an absolute data directory, for example D:\\MailData.");
        if (account.IncomingProtocol is not ("IMAP" or "POP3" or "EAS+IMAP" or "EAS" or "EWS" or "O365")
            || account.IncomingSecurity is not ("StartTls" or "SslOnConnect"))
            throw new ArgumentException("Choose a supported incoming protocol and encryption mode.");
        if (account.GoogleOAuthEnabled) GoogleMailAuth.Validate(account);
        // These calls serve only as checks; their return values are discarded.
        if (account.UsesEas || account.IsNativeEas) EasDiscovery.Endpoint(account);
        if (account.IsEws) EwsSession.Endpoint(account);
        if (account.IsMicrosoft365)
        {
            Microsoft365Auth.Validate(account, false); if (string.IsNullOrWhiteSpace(account.MicrosoftUserId) || string.IsNullOrWhiteSpace(account.MicrosoftHomeAccountId)) throw new ArgumentException("Sign in with Microsoft first.");
        }
        if (account.SmtpSecurity is not ("StartTls" or "SslOnConnect")) throw new ArgumentException("Unsupported SMTP security mode.");
        if (account.CalendarUrl.Length > 0) DavService.SecureUri(account.CalendarUrl);
        if (account.ContactsUrl.Length > 0) DavService.SecureUri(account.ContactsUrl);
        // The plaintext bytes are zeroed in the finally block, even when Protect throws.
        var secret = Encoding.UTF8.GetBytes(password);
        try { account.EncryptedPassword = Convert.ToBase64String(SecretProtection.Protect(secret)); }
        finally { CryptographicOperations.ZeroMemory(secret); }
        StoreProtected(account, activate);
    }
    public void Activate(AccountSettings account) => StoreProtected(account, true);
    /// <summary>
    /// Only the stored copy gets the new signatures, so other unsaved edits on the caller's object
    /// are not persisted. The trimmed values are then copied back to the caller.
    /// </summary>
    public void SaveSignatures(AccountSettings account, string newMessage, string reply,
        string? newPackage = null, string? replyPackage = null)
    {
        var saved = Accounts().FirstOrDefault(a => a.StorageIdentity == account.StorageIdentity)
            ?? throw new InvalidOperationException("Save this account in Account Settings first.");
        saved.NewMessageSignature = newMessage.TrimEnd(); saved.ReplySignature = reply.TrimEnd();
        saved.NewSignaturePackage = newPackage; saved.ReplySignaturePackage = replyPackage;
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(saved.StorageIdentity)));
        var path = Path.Combine(ConfigDirectory, "Accounts", hash + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(saved));
        File.Move(path + ".tmp", path, true);
        // settings.json is rewritten only when this account is the active one, keeping the active
        // copy equal to the account file.
        if (Load()?.StorageIdentity == saved.StorageIdentity)
        {
            File.WriteAllText(SettingsPath + ".tmp", JsonSerializer.Serialize(saved));
            File.Move(SettingsPath + ".tmp", SettingsPath, true);
        }
        account.NewMessageSignature = saved.NewMessageSignature;
        account.ReplySignature = saved.ReplySignature;
        account.NewSignaturePackage = newPackage; account.ReplySignaturePackage = replyPackage;
    }
    public void SaveProfile(AccountSettings account) => StoreProtected(account, activate: false);
    /// <summary>
    /// When activate is false, settings.json is still refreshed if this account is already active.
    /// That keeps both copies in sync without switching the active account.
    /// </summary>
    private void StoreProtected(AccountSettings account, bool activate = true)
    {
        // The flag is set before serializing, so every stored file records it as true.
        account.AllFoldersDownloadDefaultApplied = true;
        Directory.CreateDirectory(ConfigDirectory);
        var folder = Path.Combine(ConfigDirectory, "Accounts"); Directory.CreateDirectory(folder);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.StorageIdentity)));
        var path = Path.Combine(folder, hash + ".json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(account)); File.Move(path + ".tmp", path, true);
        if (!activate && Load()?.StorageIdentity != account.StorageIdentity) return;
        var temporary = SettingsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(account, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, SettingsPath, true);
    }
    /// <summary>
    /// The active copy from settings.json comes first. Folder files follow in enumeration order,
    /// and a later file with an identity already listed is ignored.
    /// </summary>
    public IReadOnlyList<AccountSettings> Accounts()
    {
        var list = new List<AccountSettings>(); var active = Load(); if (active != null) list.Add(active);
        var folder = Path.Combine(ConfigDirectory, "Accounts");
        if (Directory.Exists(folder)) foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            var account = JsonSerializer.Deserialize<AccountSettings>(File.ReadAllText(file));
            account?.ApplyMicrosoftSyncDefault(); account?.ApplyFolderDownloadDefault(); account?.ApplyAutoSyncDefault();
            if (account != null && !list.Any(a => a.StorageIdentity == account.StorageIdentity)) list.Add(account);
        }
        return list;
    }
    public string GetPassword(AccountSettings account)
    {
        // Throws rather than returning an empty password when nothing was saved.
        if (string.IsNullOrEmpty(account.EncryptedPassword)) throw new InvalidOperationException("No saved password. Open Account Settings.");
        var bytes = SecretProtection.Unprotect(Convert.FromBase64String(account.EncryptedPassword));
        // The decrypted bytes are zeroed after decoding, even if decoding throws.
        try { return Encoding.UTF8.GetString(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
