using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace DesktopMail.Core;

public sealed partial class MailIndex
{
    /// <summary>
    /// A POP message's UID paired with the account identity it was downloaded under, so receipts
    /// from different accounts stay apart.
    /// </summary>
    private sealed record PopReceipt(uint Uid, string Identity);

    /// <summary>One message as a server advertises it: which folder, which UIDVALIDITY handed the
    /// UID out, and the UID.</summary>
    private sealed partial record LocalDisposition
    {
        /// <summary>
        /// The backing fields are declared in the other part of this partial record.
        /// </summary>
        public string Folder { get => _folder; init => _folder = value; }
        public string Validity { get => _validity; init => _validity = value; }
        public uint Uid { get => _uid; init => _uid = value; }

        /// <summary>
        /// Lets callers unpack a disposition in folder, validity, UID order, the same order the
        /// summary lists.
        /// </summary>
        public void Deconstruct(out string Folder, out string Validity, out uint Uid)
        {
            Folder = this.Folder;
            Validity = this.Validity;
            Uid = this.Uid;
        }
    }

    /// <summary>
    /// Subject defaults to empty so rows can be built from sender, date, size and file alone.
    /// </summary>
    public sealed record SenderRow(
        string Sender,
        string Date,
        long Size,
        string File,
        string Subject = "");

    /// <summary>One downloaded message: which folder and UIDVALIDITY it came from, its UID, and its
    /// sender and subject.</summary>
    public sealed record WokenMessage(
        string Folder,
        string UidValidity,
        uint Uid,
        string Sender,
        string Subject);

    /// <summary>One arrival in Inbox: the database row id, its sender, subject and date, and
    /// whether it has been read.</summary>
    public sealed record InboxArrival(
        long Id,
        string Sender,
        string Subject,
        DateTimeOffset Date,
        bool Read);
}
