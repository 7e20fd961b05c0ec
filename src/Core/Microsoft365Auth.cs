/*
 * Obtains Microsoft 365 access tokens through MSAL for an account, either silently from an
 * encrypted token cache on disk or through the system browser. AcquireAsync converts the scopes
 * for shared mailboxes and validates the account's IDs. It then holds a process-wide semaphore
 * plus an exclusive lock file while it builds a public client, wires the cache load and save
 * callbacks, and finds the cached account matching the stored home account ID. Any scope set other
 * than the default mail set counts as organizer access, and missing consent for it surfaces as
 * OrganizerConsentRequiredException. ResolveTenant pins the account's tenant to a concrete GUID.
 */
using Microsoft.Identity.Client;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DesktopMail.Core;

/// <summary>
/// Thrown when silent acquisition of organizer scopes needs user interaction, so callers can tell a
/// consent prompt apart from an expired sign-in.
/// </summary>
public sealed class OrganizerConsentRequiredException : InvalidOperationException
{
    public OrganizerConsentRequiredException() : base("Microsoft 365 needs your permission before Quatevik can read Calendar, Contacts and Tasks. Use Sync in Calendar, Contacts or Tasks and allow access when Microsoft asks.") { }
}

public static class Microsoft365Auth
{
    // Registered as a public-client (native) app with Microsoft's standard loopback
    // redirect. No client secret exists or may ever be shipped.
    public const string TestClientId = "00000000-0000-0000-0000-000000000000";
    public const string TestTenantId = "00000000-0000-0000-0000-000000000000";

    /// <summary>Application (client) ID used for standard sign-in; there is no client secret.</summary>
    public const string ProductionClientId = "00000000-0000-0000-0000-000000000000";
    /// <summary>
    /// Passing null or this exact array instance to AcquireAsync means mail sign-in rather than
    /// organizer access.
    /// </summary>
    public static readonly string[] Scopes = ["User.Read", "Mail.ReadWrite", "Mail.Send"];
    public static readonly string[] OrganizerScopes = ["User.Read", "Calendars.Read", "Contacts.Read", "Tasks.Read"];
    /// <summary>A shared mailbox uses Shared delegation scopes; Tasks have no shared form.</summary>
    public static string[] SharedScopes(string[] scopes) =>
        scopes.Select(s => s is "Mail.ReadWrite" or "Mail.Send" or "Calendars.Read" or "Calendars.ReadWrite" or "Contacts.Read" ? s + ".Shared" : s)
            .Where(s => s != "Tasks.Read").Distinct().ToArray();
    /// <summary>
    /// True when ProductionClientId parses as a GUID.
    /// </summary>
    public static bool StandardSignInAvailable => Guid.TryParse(ProductionClientId, out _);
    // MSAL serializes token-cache writes within a process; this serializes the whole
    // acquire-and-persist sequence, including the consent window after a scope upgrade.
    private static readonly SemaphoreSlim Gate = new(1,1);

    /// <summary>
    /// A non-empty explicit authority overrides the tenant ID.
    /// </summary>
    public static string AuthorityTenant(AccountSettings account) =>
        string.IsNullOrEmpty(account.MicrosoftAuthAuthority) ? account.MicrosoftTenantId : account.MicrosoftAuthAuthority;

    /// <summary>
    /// The authority must be a GUID or "organizations" and the client ID a GUID. The tenant ID must
    /// be a GUID, or "organizations" only when allowDiscovery is set, so "organizations" with
    /// allowDiscovery false throws.
    /// </summary>
    public static void Validate(AccountSettings account, bool allowDiscovery = false)
    {
        var authority=AuthorityTenant(account);
        if((!Guid.TryParse(authority,out _) && authority!="organizations") || !Guid.TryParse(account.MicrosoftClientId,out _) ||
           (!Guid.TryParse(account.MicrosoftTenantId,out _) && !(allowDiscovery && account.MicrosoftTenantId=="organizations")))
            throw new ArgumentException("Enter the Microsoft application client ID and directory tenant ID.");
    }
    public static void ResolveTenant(AccountSettings account,string tenantId)
    {
        // Only a GUID tenant is accepted. A tenant already pinned to a GUID must match
        // case-insensitively, while "organizations" accepts any tenant.
        if(!Guid.TryParse(tenantId,out _))throw new InvalidOperationException("Microsoft did not return an organization tenant. Use a work or school mailbox.");
        if(account.MicrosoftTenantId!="organizations" && !string.Equals(account.MicrosoftTenantId,tenantId,StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("You signed in to a different organization. Add it as a new account instead.");
        // The tenant is stored in Guid's lowercase hyphenated form.
        account.MicrosoftTenantId=Guid.Parse(tenantId).ToString();
    }
    public static async Task<AuthenticationResult> AcquireAsync(AccountSettings account,bool interactive,CancellationToken ct,string[]? scopes=null)
    {
        var requested=scopes??Scopes;
        // The test compares references, so a new array with the same contents as Scopes still
        // counts as organizer.
        var organizer=scopes is not null && !ReferenceEquals(scopes,Scopes);
        if(account.IsShared)requested=SharedScopes(requested);
        // Tenant discovery is allowed only for an interactive mail sign-in.
        Validate(account,interactive && !organizer);
        await Gate.WaitAsync(ct);
        try
        {
            var directory=Path.Combine(Paths.ConfigDirectory,"Microsoft365Tokens");Directory.CreateDirectory(directory);
            // The cache file name is the uppercase hex SHA-256 of client ID and authority, so
            // accounts sharing both share one cache file.
            var file=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.MicrosoftClientId+"\n"+AuthorityTenant(account))));
            var path=Path.Combine(directory,file+".bin");
            // The token cache is stored encrypted; the lock file keeps other processes
            // from using the same cache at the same time.
            using var appProcessLock=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            // The authority is validated and the redirect is the loopback address, so the browser
            // sign-in returns to this process.
            var app=PublicClientApplicationBuilder.Create(account.MicrosoftClientId)
                .WithAuthority($"https://login.microsoftonline.com/{AuthorityTenant(account)}",true)
                .WithRedirectUri("http://localhost").Build();
            // The decrypted cache bytes are zeroed once MSAL has deserialized them.
            app.UserTokenCache.SetBeforeAccess(args=>{
                if(!File.Exists(path))return;
                var encrypted=File.ReadAllBytes(path);var plain=SecretProtection.Unprotect(encrypted);
                try{args.TokenCache.DeserializeMsalV3(plain);}finally{CryptographicOperations.ZeroMemory(plain);}
            });
            // The cache is written only when it changed, through a temp file moved over the old
            // one.
            app.UserTokenCache.SetAfterAccess(args=>{
                if(!args.HasStateChanged)return;
                var plain=args.TokenCache.SerializeMsalV3();
                try{File.WriteAllBytes(path+".tmp",SecretProtection.Protect(plain));File.Move(path+".tmp",path,true);}
                finally{CryptographicOperations.ZeroMemory(plain);}
            });
            // The account is matched by home account ID. SingleOrDefault throws if more than one
            // cached account matches.
            var cached=(await app.GetAccountsAsync()).SingleOrDefault(a=>a.HomeAccountId.Identifier==account.MicrosoftHomeAccountId);
            // A silent failure that needs UI becomes the consent exception for organizer scopes,
            // otherwise a generic sign-in-again error.
            if(!interactive)
            {
                if(cached is null)throw new InvalidOperationException("Microsoft sign-in is required. Open Accounts → Edit → Sign in with Microsoft.");
                try{return await app.AcquireTokenSilent(requested,cached).ExecuteAsync(ct);}
                catch(MsalUiRequiredException) when(organizer){throw new OrganizerConsentRequiredException();}
                catch(MsalUiRequiredException){throw new InvalidOperationException("Microsoft requires sign-in again. Open Accounts → Edit → Sign in with Microsoft.");}
            }
            // Organizer consent is requested for the already cached account and forces the consent
            // prompt. A result for another account is rejected.
            if(organizer)
            {
                if(cached is null)throw new InvalidOperationException("Microsoft sign-in is required. Open Accounts → Edit → Sign in with Microsoft.");
                var result=await app.AcquireTokenInteractive(requested).WithAccount(cached).WithUseEmbeddedWebView(false).WithPrompt(Prompt.Consent).ExecuteAsync(ct);
                if(result.Account?.HomeAccountId.Identifier!=account.MicrosoftHomeAccountId)
                    throw new InvalidOperationException("A different Microsoft account signed in. Sign in with "+account.EmailAddress+" to allow Calendar, Contacts and Tasks.");
                return result;
            }
            // A mail sign-in lets the user pick any account, and no home account check is made on
            // this path.
            return await app.AcquireTokenInteractive(requested).WithUseEmbeddedWebView(false).WithPrompt(Prompt.SelectAccount).ExecuteAsync(ct);
        }
        finally{Gate.Release();}
    }
}
