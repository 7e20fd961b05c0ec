using System.Security.Cryptography;
using System.Text;

namespace DesktopMail.Core;

/// <summary>
/// Where each account's data folder is: &lt;base&gt;\accounts\&lt;login-protocol-id&gt;, the base being the
/// account's chosen data directory, or the default one when it still names the pre-variant location.
/// </summary>
public static class StorageLayout
{
    /// <summary>The base that holds the account's "accounts" folder.</summary>
    public static string NewBase(AccountSettings account) =>
        string.IsNullOrWhiteSpace(account.DataDirectory) ||
        string.Equals(Path.GetFullPath(account.DataDirectory).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(Paths.LegacyDataDirectory).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            ? Paths.DefaultDataDirectory
            : Path.GetFullPath(account.DataDirectory);

    /// <summary>The account's own folder, named from its login name, its protocol and a short
    /// identifier of its storage identity, so two accounts never share one.</summary>
    public static string Resolve(AccountSettings account)
    {
        var login = account.UserName.Length > 0 ? account.UserName : account.EmailAddress;
        var safe = new string(login.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' or '@' ? c : '_').ToArray());
        if (safe.Length > 60) safe = safe[..60];
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.StorageIdentity)))[..8].ToLowerInvariant();
        return Path.Combine(NewBase(account), "accounts", $"{safe}-{account.IncomingProtocol.ToLowerInvariant().Replace('+', '-')}-{id}");
    }

    /// <summary>Creates the account folder. The named mutex keeps two copies of the program
    /// from laying out the same folder at once.</summary>
    public static void Initialize(AccountSettings account, string root)
    {
        using var mutex = new Mutex(false, AppIdentity.StorageLayoutMutexName);
        try { mutex.WaitOne(); } catch (AbandonedMutexException) { }
        try { Directory.CreateDirectory(root); }
        finally { mutex.ReleaseMutex(); }
    }
}
