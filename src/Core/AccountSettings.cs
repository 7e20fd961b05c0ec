using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopMail.Core;

public sealed class AccountSettings
{
    public string IncomingProtocol { get; set; } = "IMAP";
    public string IncomingSecurity { get; set; } = "SslOnConnect";
    /// <summary>
    /// Unconfigured placeholder values that the account must replace before Microsoft sign-in.
    /// </summary>
    public string MicrosoftClientId { get; set; } = "YOUR_MICROSOFT_CLIENT_ID";
    public string MicrosoftTenantId { get; set; } = "YOUR_MICROSOFT_TENANT_ID";
    public string MicrosoftAuthAuthority { get; set; } = "";
    public string MicrosoftHomeAccountId { get; set; } = "";
    public string MicrosoftUserId { get; set; } = "";
    public string EwsUrl { get; set; } = "";
    public string EasUrl { get; set; } = "";
    public bool YieldDownloadsWhileActive { get; set; } = true;
    /// <summary>
    /// These flags compare the exact protocol strings used in ProtocolDisplayName; any other value
    /// matches none of them.
    /// </summary>
    [JsonIgnore] public bool IsPop => IncomingProtocol == "POP3";
    [JsonIgnore] public bool UsesEas => IncomingProtocol == "EAS+IMAP";
    [JsonIgnore] public bool IsNativeEas => IncomingProtocol == "EAS";
    [JsonIgnore] public bool IsEws => IncomingProtocol == "EWS";
    [JsonIgnore] public bool IsMicrosoft365 => IncomingProtocol == "O365";
    /// <summary>The Gmail / Proton Mail setup check (CloudSetupCheck.For).</summary>
    [JsonIgnore] public CloudSetupCheck CloudSetupStatus => CloudSetupCheck.For(this);
    public string PopAccountIdentity { get; set; } = "";
    public bool PopLeaveOnServer { get; set; } = true;
    public bool DownloadHeadersOnly { get; set; }
    public bool PauseExtraInboxChecks { get; set; }
    /// <summary>Account override for the POP retention default; zero uses the global default.</summary>
    public int PopDeleteAfterDays { get; set; }

    public bool EwsPushEnabled { get; set; } = true;
    public bool EasPushEnabled { get; set; } = true;
    /// <summary>
    /// Push applies only to native EAS and EWS accounts, and never when receiving is manual only.
    /// </summary>
    public bool PushEnabled => !ManualReceiveOnly
        && ((IsNativeEas && EasPushEnabled) || (IsEws && EwsPushEnabled));

    public string GoogleClientId { get; set; } = "";
    public string GoogleTokenKey { get; set; } = "";
    /// <summary>An empty prefix is deliberate compatibility for accounts built before shared
    /// mailboxes: their personal token and EAS store keys must remain readable without migration.</summary>
    public string SharedMailbox { get; set; } = "";
    /// <summary>Separates mailbox identity from the authenticated principal for delegated mailboxes.</summary>
    [JsonIgnore] public string StorageIdentity =>
        (IsPop && PopAccountIdentity.Length > 0 ? PopAccountIdentity
            : IsMicrosoft365 ? $"O365\n{MicrosoftTenantId}\n{MicrosoftUserId}"
            : IsEws ? $"EWS\n{EwsSession.Endpoint(this).AbsoluteUri}\n{UserName.ToLowerInvariant()}"
            : IsNativeEas ? $"EAS\n{EasDiscovery.Endpoint(this).AbsoluteUri}\n{UserName.ToLowerInvariant()}"
            : (IsPop ? $"POP3\n{ImapPort}\n" : "") + ImapHost.ToLowerInvariant() + "\n" + UserName.ToLowerInvariant())
        + (IsShared ? "\nshared:" + SharedMailbox.Trim().ToLowerInvariant() : "");
    [JsonIgnore] public bool IsShared => !string.IsNullOrWhiteSpace(SharedMailbox);

    /// <summary>Status noun for the window bar: the sender's own address, marked "(shared)",
    /// marked "(hidden)"; an empty line for an account that has never been set up.</summary>
    [JsonIgnore] public string AccountLabel => EmailAddress + (IsShared ? " (shared)" : "") + (Hidden ? " (hidden)" : "");

    /// <summary>Connection-type line for the Server Details header: "Gmail (IMAP)" for Google
    /// accounts over IMAP, "IMAP" for any other IMAP account, "POP" for POP3,
    /// "Exchange (EAS + IMAP)" for EAS over IMAP. Non-editable — there is no way to switch a configured
    /// account's protocol, so the field is a derived display, not a choice.</summary>
    [JsonIgnore] public string ProtocolDisplayName => IncomingProtocol switch
    {
        "O365" => "Microsoft 365",
        "EWS" => "Exchange (EWS)",
        "EAS" => "Exchange (EAS)",
        "EAS+IMAP" => "Exchange (EAS + IMAP)",
        "POP3" => "POP",
        "IMAP" => Provider == "Gmail" ? "Gmail (IMAP)" : "IMAP",
        _ => "Unknown protocol"
    };
    public bool GoogleOAuthEnabled { get; set; }
    public string Provider { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string EmailAddress { get; set; } = "";
    public string UserName { get; set; } = "";
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; } = 993;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpSecurity { get; set; } = "StartTls";
    public string EncryptedPassword { get; set; } = "";
    public string? NewMessageSignature { get; set; }
    public string? ReplySignature { get; set; }
    public string? NewSignaturePackage { get; set; }
    public string? ReplySignaturePackage { get; set; }
    /// <summary>
    /// Unlike SignatureFor, there is no fallback here; the result is null when no package is stored
    /// for that kind.
    /// </summary>
    public string SignaturePackageFor(bool reply) => reply ? ReplySignaturePackage : NewSignaturePackage;

    /// <summary>
    /// Falls back to the general Signature when no signature is set for new messages or replies.
    /// </summary>
    public string SignatureFor(bool reply) => (reply ? ReplySignature : NewMessageSignature) ?? Signature;
    public string DataDirectory { get; set; } = Paths.DefaultDataDirectory;
    public string CalendarUrl { get; set; } = "";
    public string ContactsUrl { get; set; } = "";
    public string[]? SyncFolders { get; set; }
    /// <summary>True once the user has chosen folders in the Folder Selection window. The selection
    /// is then authoritative: a folder that arrives empty from the server stays selected (its
    /// bodies have not been downloaded yet) rather than being replaced by a special-use default.</summary>
    public bool FolderSelectionConfigured { get; set; }
    public bool InboxFirstDownloads { get; set; }
    public bool AllFoldersDownloadDefaultApplied { get; set; }
    public bool AutoSyncEnabled { get; set; }
    public bool MicrosoftTwoMinuteDefaultApplied { get; set; }
    /// <summary>
    /// Only turns sync on; it never turns it off, and it leaves manual-only accounts untouched.
    /// </summary>
    internal void ApplyAutoSyncDefault()
    {
        if (!ManualReceiveOnly && !AutoSyncEnabled) AutoSyncEnabled = true;
    }
    /// <summary>
    /// Runs at most once per Microsoft 365 account. It lowers the interval only while it is still
    /// the 5-minute default, so a value the user picked is kept.
    /// </summary>
    internal void ApplyMicrosoftSyncDefault()
    { if (!IsMicrosoft365 || MicrosoftTwoMinuteDefaultApplied) return; if (AutoSyncMinutes == 5) AutoSyncMinutes = 2; MicrosoftTwoMinuteDefaultApplied = true; }
    /// <summary>
    /// One-time switch to all-folder downloads; the flag stops it from overriding a later user
    /// choice.
    /// </summary>
    internal void ApplyFolderDownloadDefault()
    { if (AllFoldersDownloadDefaultApplied) return; InboxFirstDownloads = false; AllFoldersDownloadDefaultApplied = true; }
    /// <summary>
    /// Runtime-only state and never written to the settings file.
    /// </summary>
    [JsonIgnore] public string? OpenMailFolder { get; set; }
    public bool SyncDeletedItems { get; set; }
    public bool SyncSpam { get; set; }
    public bool SpecialFolderSyncConfigured { get; set; }
    public bool SpecialFolderDefaultsReviewed { get; set; }
    public bool ManualReceiveOnly { get; set; }
    public bool Hidden { get; set; }
    /// <summary>
    /// Messages per batch; the default of 250 applies until set.
    /// </summary>
    public int SyncBatchSize { get; set; } = 250;
    public string Signature { get; set; } = "";
    public int AutoSyncMinutes { get; set; } = 5;
}
