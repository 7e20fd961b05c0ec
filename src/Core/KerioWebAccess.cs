/*
 * Produces an HTTPS webmail address for an account. Validate rejects anything that is not an
 * absolute HTTPS URL with a host and no user info, query or fragment. DefaultAddress takes the
 * root of the account's EWS or EAS endpoint, or otherwise its IMAP host, and then validates the
 * result.
 */
using System.Net.Http.Headers;

namespace DesktopMail.Core;

/// <summary>Validates and builds a Kerio account's own HTTPS webmail address.</summary>
public static class KerioWebAccess
{
    public static Uri Validate(string address)
    {
        if(!Uri.TryCreate(address.Trim(),UriKind.Absolute,out var uri)||
           uri.Scheme!=Uri.UriSchemeHttps||string.IsNullOrWhiteSpace(uri.Host)||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0)
            throw new ArgumentException("Enter an HTTPS webmail address without a username, password, query or fragment.");
        return uri;
    }

    public static Uri DefaultAddress(AccountSettings account)
    {
        if(account.IsNativeEas||account.UsesEas||account.IsEws)
        {
            // Open the account root.
            var builder=new UriBuilder(account.IsEws?EwsSession.Endpoint(account):EasDiscovery.Endpoint(account)){Path="/",Query="",Fragment=""};
            return Validate(builder.Uri.AbsoluteUri);
        }
        // An unrecognised hostname fails here with a settings-specific message before Validate's
        // generic one.
        if(Uri.CheckHostName(account.ImapHost.Trim())==UriHostNameType.Unknown)
            throw new ArgumentException("The saved mail server is not a valid web hostname. Check account settings.");
        return Validate(new UriBuilder(Uri.UriSchemeHttps,account.ImapHost.Trim()).Uri.AbsoluteUri);
    }
}
