/*
 * Declares immutable records for message identity, key, path and optional read state, and a
 * per-folder result whose counts Detail turns into one summary line.
 */
using System.Net.Http;
using System.Reflection;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

internal sealed record VerificationMessage(string Id, string Key, string Path, bool? Read = null);

internal sealed record VerificationRemote(string Id, string Key, bool? Read = null);

internal sealed record VerificationResult(string Folder, int Server, int Local, int Missing, int Changed, int LocalOnly, int Headers, string Status)
{
    /// <summary>
    /// N0 adds group separators and drops decimals, so 12345 reads 12,345 under an English culture;
    /// Server and Local are not shown.
    /// </summary>
    public string Detail => $"Missing locally: {Missing:N0}; changed: {Changed:N0}; local-only: {LocalOnly:N0}; headers only: {Headers:N0}. {Status}";
}
