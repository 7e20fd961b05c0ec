/*
 * Keeps a file-based queue of outgoing mail in an Outbox folder under the storage root, where each
 * message is a .eml MIME file plus a JSON record of its state. EnqueueAsync writes both files.
 * ProcessAsync moves due Queued records through Sending to Sent or Check delivery by calling the
 * supplied send delegate. Withdraw, SendNow and Change edit or remove records. Record writes go to
 * a temp file and are then renamed, under a lock object shared per Outbox path. Withdraw, SendNow,
 * Change and ProcessAsync also hold an exclusive worker.lock file, so they exclude one another.
 */
using MimeKit;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopMail.Core;

public sealed record OutboxItem(
    Guid Id,
    string Subject,
    string Recipients,
    DateTimeOffset Queued,
    string State,
    string Detail,
    DateTimeOffset? SendAfter = null)
{
    /// <summary>
    /// True only for a Queued item whose SendAfter is still in the future; ProcessAsync skips such
    /// items until the time passes.
    /// </summary>
    [JsonIgnore]
    public bool Waiting => State == "Queued" && SendAfter is { } sendAfter && sendAfter > DateTimeOffset.UtcNow;

    /// <summary>
    /// Empty unless the item is Queued with a SendAfter; shows "Now" once that time has passed.
    /// </summary>
    [JsonIgnore]
    public string When => SendAfter is { } sendAfter && State == "Queued"
        ? sendAfter <= DateTimeOffset.UtcNow ? "Now" : sendAfter.LocalDateTime.ToString("ddd d MMM, h:mm tt")
        : "";
}

public sealed class OutboxStore
{
    /// <summary>
    /// Static, so every OutboxStore pointing at the same folder shares one gate; keys are full
    /// paths compared case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> RecordGates = new(StringComparer.OrdinalIgnoreCase);

    private object RecordGate => RecordGates.GetOrAdd(Path.GetFullPath(Root), _ => new object());

    private readonly MessageStorage storage;

    public OutboxStore(MessageStorage storage) => this.storage = storage;

    private string Root => Path.Combine(storage.Root, "Outbox");
    private string Record(Guid id) => Path.Combine(Root, id.ToString("N") + ".json");
    public string MimePath(Guid id) => Path.Combine(Root, id.ToString("N") + ".eml");

    /// <summary>
    /// FileShare.None makes a second open throw IOException while this stream is held; callers
    /// release the lock by disposing the stream.
    /// </summary>
    private FileStream Lock()
    {
        Directory.CreateDirectory(Root);
        return new FileStream(Path.Combine(Root, "worker.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Writing to .tmp, flushing to disk and then renaming means a reader sees either the old
    /// record or the new one, never half-written JSON.
    /// </summary>
    private void Save(OutboxItem item)
    {
        lock (RecordGate)
        {
            var path = Record(item.Id);
            using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, item);
                file.Flush(true);
            }
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }

    /// <summary>
    /// Any unreadable or mismatched record throws, which fails the whole list rather than skipping
    /// that entry.
    /// </summary>
    public IReadOnlyList<OutboxItem> List()
    {
        lock (RecordGate)
        {
            if (!Directory.Exists(Root)) return Array.Empty<OutboxItem>();
            return Directory.EnumerateFiles(Root, "*.json")
                .Select(path =>
                {
                    using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                    var item = JsonSerializer.Deserialize<OutboxItem>(file) ?? throw new InvalidDataException("Invalid Outbox entry.");
                    // Reject a record whose inner Id disagrees with the name it lives under.
                    if (Path.GetFileNameWithoutExtension(path) != item.Id.ToString("N")) throw new InvalidDataException("Outbox identity mismatch.");
                    return item;
                })
                .OrderBy(i => i.Queued)
                .ToArray();
        }
    }

    /// <summary>The messages scheduled to send later (more than a minute after queuing),
    /// in send order; empty when the Outbox cannot be read.</summary>
    public IReadOnlyList<OutboxItem> Scheduled()
    {
        try
        {
            // For example, a message queued at 10:00 with SendAfter 10:00:10 is excluded, while
            // SendAfter 10:05 is included as long as it is still in the future.
            return List().Where(i => i.Waiting && i.SendAfter is { } t && t - i.Queued > TimeSpan.FromMinutes(1))
                .OrderBy(i => i.SendAfter).ToArray();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or JsonException or UnauthorizedAccessException) { return Array.Empty<OutboxItem>(); }
    }

    /// <summary>Writes the MIME message to the Outbox and queues it for the background
    /// send worker. <paramref name="sendAfter"/> delays delivery (undo-send).</summary>
    public async Task EnqueueAsync(Guid id, MimeMessage mail, DateTimeOffset? sendAfter = null)
    {
        Directory.CreateDirectory(Root);
        // The per-id .lock is held for the whole method, so two enqueues of the same id cannot
        // both write; the existence check then makes a repeat enqueue a no-op.
        using var gate = new FileStream(Path.Combine(Root, id.ToString("N") + ".lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (File.Exists(Record(id))) return;

        MessageIds.Ensure(mail);
        var path = MimePath(id);
        using (var file = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await mail.WriteToAsync(file);
            file.Flush(true);
        }
        // The MIME file is in place before its record is saved, so a Queued record always has a
        // message to load.
        File.Move(path + ".tmp", path, overwrite: true);
        // If sendAfter is two hours ahead, the text is the scheduled one; 30 seconds ahead gives
        // the undo text; null gives the plain waiting text.
        var detail = sendAfter is { } after
            && after - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(1)
                ? $"Scheduled: sends at {after.LocalDateTime:ddd d MMM, h:mm tt} while Quatevik is open (or as soon as it is opened again)"
                : sendAfter is not null ? "Sending in a few seconds (Undo is possible)"
                : "Waiting for background delivery";
        Save(new OutboxItem(id, mail.Subject ?? "(No subject)",
            string.Join(", ", MailSubmission.Recipients(mail).Select(m => m.Address)),
            DateTimeOffset.UtcNow, "Queued", detail, sendAfter?.ToUniversalTime()));
    }

    public bool Withdraw(Guid id)
    {
        FileStream gate;
        // Returns false while another holder, such as a running ProcessAsync, owns the worker
        // lock.
        try { gate = Lock(); }
        catch (IOException) { return false; }
        using (gate)
        {
            var item = List().FirstOrDefault(i => i.Id == id);
            if (item is null || item.State != "Queued") return false;
            // The record is deleted first, so the message disappears from List even if deleting
            // the MIME or lock file then fails.
            lock (RecordGate) File.Delete(Record(id));
            try
            {
                File.Delete(MimePath(id));
                File.Delete(Path.Combine(Root, id.ToString("N") + ".lock"));
            }
            catch (IOException) { }
            return true;
        }
    }

    public void SendNow(Guid id)
    {
        using var gate = Lock();
        // Single throws when no record has this id.
        var item = List().Single(i => i.Id == id);
        if (item.State != "Queued") throw new InvalidOperationException("This message is not waiting to be sent.");
        // Clearing SendAfter makes the item no longer Waiting, so the next ProcessAsync run picks
        // it up.
        Save(item with { SendAfter = null, Detail = "Waiting for background delivery" });
    }

    public void Change(Guid id, bool retry)
    {
        using var gate = Lock();
        var item = List().Single(i => i.Id == id);
        // Never reopen a message after a possible submission; its Sent Items
        // copy must be reconciled first to prevent duplicate delivery.
        if (item.State is "Sent" or "Sending")
            throw new InvalidOperationException("This message is already sent or is being sent.");
        // Retry returns a Cancelled or Check delivery item to Queued; otherwise the record stays
        // on disk as Cancelled.
        Save(item with
        {
            State = retry ? "Queued" : "Cancelled",
            Detail = retry ? "Queued for explicit retry" : "Cancelled; the message is kept on this computer"
        });
    }

    /// <summary>Sends the queued messages that are due; a send that was interrupted
    /// earlier is marked for a delivery check instead of being retried.</summary>
    public async Task ProcessAsync(Func<MimeMessage, CancellationToken, Task<SendResult>> send, CancellationToken ct)
    {
        FileStream gate;
        // Returns quietly when the worker lock is already held elsewhere.
        try { gate = Lock(); }
        catch (IOException) { return; }
        using (gate)
        {
            // Only this method sets Sending, and it holds the worker lock while doing so, so a
            // record found in that state was left by an earlier interrupted run.
            foreach (var item in List().Where(i => i.State == "Sending"))
                Save(item with { State = "Check delivery", Detail = "Previous send was interrupted. Check server Sent Items before retrying." });

            // List is read again so that it reflects the states just saved.
            foreach (var item in List().Where(i => i.State == "Queued" && !i.Waiting))
            {
                ct.ThrowIfCancellationRequested();
                // Sending is saved before submission, so a crash during the send is caught by the
                // first pass of the next run.
                Save(item with { State = "Sending", Detail = "Submitting to server" });
                try
                {
                    using var mail = await MimeMessage.LoadAsync(MimePath(item.Id), ct);
                    // A delayed message carries the actual send time as its Date.
                    if (item.SendAfter is not null) mail.Date = DateTimeOffset.Now;
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Each send gets at most three minutes; because the source is linked,
                    // cancelling the outer token also stops the send.
                    timeout.CancelAfter(TimeSpan.FromMinutes(3));
                    var result = await send(mail, timeout.Token);
                    Save(item with
                    {
                        State = result.SmtpSucceeded ? "Sent" : "Check delivery",
                        Detail = result.Message
                    });
                    // The local MIME copy is removed only after a successful send, and only when
                    // the mailbox is mirrored.
                    if (result.SmtpSucceeded && storage.MirroredMailbox)
                    {
                        try { File.Delete(MimePath(item.Id)); } catch (IOException) { }
                    }
                }
                catch (Exception ex)
                {
                    // An unconfirmed send is never retried automatically.
                    Save(item with { State = "Check delivery", Detail = "Delivery not confirmed; check Sent Items before retrying. " + ex.Message });
                    // Outer cancellation ends the loop, whereas a timeout on a single send only
                    // marks that item and moves on to the next.
                    if (ct.IsCancellationRequested) return;
                }
            }
        }
    }
}
