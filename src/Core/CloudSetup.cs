namespace DesktopMail.Core;

/// <summary>Whether an account's Gmail or Proton Mail setup asks for a verification run.</summary>
public enum CloudSetupCheckStatus
{
    NotNeeded,
    Needed,
    ShouldVerify,
}

/// <summary>The setup check of one account and the sentence shown for it.</summary>
public sealed record CloudSetupCheck(CloudSetupCheckStatus Status, string Detail)
{
    /// <summary>
    /// Gmail accounts and Proton Mail accounts (through Proton Mail Bridge on this computer) are
    /// checked: before their first download has finished a verification is needed, after it one is
    /// advised. Other accounts have no such check.
    /// </summary>
    public static CloudSetupCheck For(AccountSettings account)
    {
        bool gmail = account.Provider == "Gmail" || account.ImapHost.Equals("imap.gmail.com", StringComparison.OrdinalIgnoreCase);
        bool proton = account.ImapHost is "127.0.0.1" or "localhost";
        if (!gmail && !proton)
            return new(CloudSetupCheckStatus.NotNeeded, "No Gmail or Proton Mail setup check applies to this account.");
        string name = gmail ? "Gmail" : "Proton Mail";
        return AccountLocalInfo.NeedsInitialSync(new MessageStorage(account))
            ? new(CloudSetupCheckStatus.Needed, name + ": the first download has not finished. Verify compares the server with this computer in both directions.")
            : new(CloudSetupCheckStatus.ShouldVerify, name + ": Verify compares the server with this computer in both directions.");
    }
}

/// <summary>Where the Gmail and Proton Mail directions point the reader.</summary>
public static class CloudSetupGuidance
{
    /// <summary>The program's web site, which MainWindow.UpdatesAndOutOfOffice.cs opens as well.</summary>
    public const string DocumentationUrl = "https://quatevik.com/";
}
