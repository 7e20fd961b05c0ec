using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using MailKit;

namespace DesktopMail.Core;

/// <summary>EWS streaming notifications: subscribes to the watched folders, reads push frames and synchronizes changed folders.</summary>
public static class EwsPush
{
  public const string RepeatedNotice =
    "Repeated server notice skipped: the last sync already included it";
  public static string[] ChangedFolders(XElement envelope, string subscription, IReadOnlySet<string> watched) =>
    FolderEvents(envelope, subscription, watched).Select(e => e.Folder).Distinct(StringComparer.Ordinal).ToArray();
  internal static (string Folder, DateTimeOffset? TimeStamp)[] FolderEvents(XElement envelope, string subscription, IReadOnlySet<string> watched)
  {
    ValidateFrame(envelope);
    var ids = new List<(string Folder, DateTimeOffset? TimeStamp)>();
    foreach (var notification in envelope.Descendants().Where(e => e.Name == EwsSession.M + "Notification" || e.Name == EwsSession.T + "Notification"))
    {
      // A notice for any other subscription rejects the whole frame rather than being silently
      // skipped.
      if ((string?)notification.Element(EwsSession.T + "SubscriptionId") != subscription) throw new InvalidDataException("Unexpected notification subscription.");
      // StatusEvent is a keep-alive and is never treated as a folder change.
      foreach (var ev in notification.Elements().Where(e => e.Name.LocalName.EndsWith("Event") && e.Name.LocalName != "StatusEvent"))
      {
        // A missing or unparsable timestamp becomes null, which NotCovered always treats as new.
        var time = DateTimeOffset.TryParse((string?)ev.Element(EwsSession.T + "TimeStamp"),
          CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp)
          ? stamp : new DateTimeOffset?();
        // Moves report both the old and the new parent, so a move between watched folders marks
        // both. Ids not in the watched set are dropped.
        foreach (var id in ev.Elements().Where(e => e.Name == EwsSession.T + "ParentFolderId" || e.Name == EwsSession.T + "OldParentFolderId" || e.Name == EwsSession.T + "FolderId")
          .Select(e => (string?)e.Attribute("Id"))) if (id is not null && watched.Contains(id)) ids.Add((id, time));
      }
    }
    return ids.ToArray();
  }

  /// <summary>Folders with events not already covered by an earlier sync.</summary>
  internal static string[] NotCovered((string Folder, DateTimeOffset? TimeStamp)[] events, IReadOnlyDictionary<string, DateTimeOffset> covered) =>
    events.Where(e => e.TimeStamp is not { } sent || !covered.TryGetValue(e.Folder, out var have) || sent > have)
      .Select(e => e.Folder).Distinct(StringComparer.Ordinal).ToArray();

  static void ValidateFrame(XElement envelope)
  {
    if (envelope.Name != EwsSession.S + "Envelope" || envelope.Descendants(EwsSession.S + "Fault").Any()) throw new InvalidDataException("Invalid EWS notification envelope.");
    var responses = envelope.Descendants(EwsSession.M + "GetStreamingEventsResponseMessage").ToArray();
    if (responses.Length == 0) throw new InvalidDataException("Missing streaming response.");
    // A frame with any failed response message is rejected as a whole; none of its events are
    // used.
    foreach (var response in responses) if ((string?)response.Attribute("ResponseClass") != "Success" || (string?)response.Element(EwsSession.M + "ResponseCode") != "NoError")
      throw new EwsException((string?)response.Element(EwsSession.M + "ResponseCode") ?? "InvalidStreamingResponse");
    // An expired subscription surfaces as an IOException, which sends WatchAsync through reconnect
    // and a new Subscribe.
    if (envelope.Descendants(EwsSession.M + "ErrorSubscriptionIds").Any()) throw new IOException("EWS subscription expired.");
  }

  public static async Task ReadFramesAsync(Stream stream, Func<XElement, Task> receive, CancellationToken ct)
  {
    using var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true);
    var buffer = new char[4096]; var pending = new StringBuilder();
    while (true)
    {
      int read = await reader.ReadAsync(buffer, ct).ConfigureAwait(false);
      // A clean end of stream is fine only if no partial frame is pending; trailing whitespace
      // counts as empty.
      if (read == 0) { if (pending.ToString().Trim().Length > 0) throw new InvalidDataException("Truncated streaming response."); return; }
      pending.Append(buffer, 0, read);
      // Cuts at each closing Envelope tag whatever its prefix. Several envelopes in one read are
      // all delivered, in order.
      for (Match match; (match = Regex.Match(pending.ToString(), @"</(?:[A-Za-z_][\w.-]*:)?Envelope\s*>")).Success; )
      {
        int end = match.Index + match.Length; string frame = pending.ToString(0, end).TrimStart(); pending.Remove(0, end);
        // DTDs are prohibited and external resolution is off. Each frame is limited to 1 MiB of
        // characters.
        using var xml = XmlReader.Create(new StringReader(frame), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1024 * 1024 });
        await receive(XElement.Load(xml)).ConfigureAwait(false);
      }
      // Checked after frames are cut out, so only an unfinished envelope larger than 1 MiB fails.
      if (pending.Length > 1024 * 1024) throw new InvalidDataException("Streaming notification exceeds limit.");
    }
  }

  internal static TimeSpan StreamLimit = TimeSpan.FromSeconds(90);
  internal static TimeSpan FullSweepInterval = TimeSpan.FromMinutes(60);

  /// <summary>One bounded EWS push stream. Server connection status ends it cleanly but never counts as a folder event.</summary>
  public static async Task StreamAsync(AccountSettings account, string subscription, Func<XElement, Task> receive, CancellationToken ct, HttpMessageHandler? handler = null)
  {
    // Connection status is only a cooperative hint.
    // Bound the read ourselves and let WatchAsync open a fresh stream.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
    // StreamLimit is static and mutable; changing it affects every stream opened afterwards.
    timeout.CancelAfter(StreamLimit);
    try
    {
      await StreamCoreAsync(account, subscription, receive, timeout, handler).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested && timeout.IsCancellationRequested)
    {
      // Bounded streams are normal.  Preserve real cancellation above; elapsed
      // timeout returns to WatchAsync's schedule/watchdog.
    }
  }

  static async Task StreamCoreAsync(AccountSettings account, string subscription, Func<XElement, Task> receive, CancellationTokenSource timeout, HttpMessageHandler? handler)
  {
    var receiver = new StreamReceiver(receive);
    // Redirects are off so credentials are not sent to another host. The infinite timeout leaves
    // cancellation to the linked token alone.
    using var http = new HttpClient(handler ?? new HttpClientHandler
    {
      AllowAutoRedirect = false,
      Credentials = new NetworkCredential(account.UserName, new SettingsStore().GetPassword(account)),
      PreAuthenticate = true
    }) { Timeout = Timeout.InfiniteTimeSpan };
    var request = new XElement(EwsSession.M + "GetStreamingEvents",
      new XElement(EwsSession.M + "SubscriptionIds", new XElement(EwsSession.T + "SubscriptionId", subscription)),
      new XElement(EwsSession.M + "ConnectionTimeout", 1));
    var envelope = new XElement(EwsSession.S + "Envelope",
      new XAttribute(XNamespace.Xmlns + "s", EwsSession.S), new XAttribute(XNamespace.Xmlns + "m", EwsSession.M), new XAttribute(XNamespace.Xmlns + "t", EwsSession.T),
      new XElement(EwsSession.S + "Header", new XElement(EwsSession.T + "RequestServerVersion", new XAttribute("Version", "Exchange2010_SP2"))),
      new XElement(EwsSession.S + "Body", request));
    using var message = new HttpRequestMessage(HttpMethod.Post, EwsSession.Endpoint(account))
    {
      Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
    };
    message.Headers.TryAddWithoutValidation("SOAPAction", "\"" + EwsSession.M.NamespaceName + "/GetStreamingEvents\"");
    using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
    if (!response.IsSuccessStatusCode) throw new IOException("EWS stream HTTP " + (int)response.StatusCode);
    var stream = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
    Exception? failure = null;
    try { await ReadFramesAsync(stream, receiver.ReceiveAsync, timeout.Token).ConfigureAwait(false); }
    catch (StreamClosedException) { }
    catch (Exception ex) { failure = ex; }
    // The stream is disposed before any failure is rethrown; ExceptionDispatchInfo keeps the
    // original stack trace.
    await stream.DisposeAsync().ConfigureAwait(false);
    if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
  }

  static void Seen(IEnumerable<EwsFolder> seen, ref Dictionary<string, (int, int)> counts)
  {
    foreach (var folder in seen) counts[folder.Id] = (folder.Total, folder.Unread);
  }

  /// <summary>Ends a stream once the server reports its connection closed.</summary>
  sealed class StreamClosedException : Exception; 

  /// <summary>Passes each frame on, then ends the stream when the server reports the connection closed.</summary>
  sealed class StreamReceiver(Func<XElement, Task> receive)
  {
    public async Task ReceiveAsync(XElement frame)
    {
      await receive(frame);
      // Throws after the frame has been delivered, so a Closed status frame still passes its
      // events on. StreamCoreAsync treats this exception as a normal end.
      if (frame.Descendants(EwsSession.M + "ConnectionStatus").Any(e => e.Value == "Closed")) throw new StreamClosedException();
    }
  }

  /// <summary>Folders enabled for sync; with inbox-first downloads only the inbox and the open mail folder.</summary>
  public static EwsFolder[] WatchFolders(AccountSettings account, EwsFolder[] folders) =>
    folders.Where(f => FolderSyncPolicy.IsEnabled(account, f.Name,
        folders.Where(p => f.Name == p.Name || f.Name.StartsWith(p.Name + "/", StringComparison.Ordinal)).Aggregate(f.Attributes, (a, p) => a | p.Attributes & (FolderAttributes.Trash | FolderAttributes.Junk)), '/') && (!account.InboxFirstDownloads || f.Kind == "inbox" || f.Name == account.OpenMailFolder))
       .ToArray();

  /// <summary>Folders whose authoritative Total/Unread counters differ from the previous cycle.</summary>
  internal static EwsFolder[] ChangedSince(IEnumerable<EwsFolder> folders, IReadOnlyDictionary<string, (int Total, int Unread)> last)
    => folders.Where(f => !last.TryGetValue(f.Id, out var counts) || counts.Total != f.Total || counts.Unread != f.Unread).ToArray();
  internal static Func<DateTime> Clock = () => DateTime.UtcNow;

  /// <summary>Streams EWS changes, syncs changed folders, reconciles a bounded safety cycle, and backs off on failure.</summary>
  public static async Task WatchAsync(
    AccountSettings account,
    Func<string[], CancellationToken, Task> synchronize,
    IProgress<string>? progress,
    CancellationToken ct,
    Func<AccountSettings, EwsSession>? factory = null,
    Func<AccountSettings, string, Func<XElement, Task>, CancellationToken, Task>? streamFactory = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null
  )
  {
    delay ??= Task.Delay;
    // lastFull and lastSweep start at MinValue, so the first connection always reconciles and
    // sweeps.
    var retry = 5; DateTime nextFallback = DateTime.MinValue, lastFull = DateTime.MinValue, lastSweep = DateTime.MinValue;
    TimeSpan ReconcileInterval() => TimeSpan.FromMinutes(Math.Clamp(account.AutoSyncMinutes, 1, 60));
    Dictionary<string, (int Total, int Unread)> counts = new(StringComparer.Ordinal);
    while (!ct.IsCancellationRequested)
    {
      int wait = 0; string? subscription = null;
      using var session = factory?.Invoke(account) ?? new EwsSession(account);
      try
      {
        progress?.Report("Connecting…");
        // Discovery spans every well-known folder and is a catch-up/resilience step, not a
        // steady-state poll; it runs on (re)connection and inside the infrequent reconcile
        // pass below. In between, EWS push is the liveness signal.
        var discovered = await EwsFolders.DiscoverAsync(session, ct);
        string openFolder = account.OpenMailFolder;
        var folders = WatchFolders(account, discovered);
        // Retries after 30 seconds without counting as a failure, so back-off is not raised.
        if (folders.Length == 0)
        {
          // Do not subscribe with an empty FolderIds element.
          progress?.Report("New-mail alerts paused: no folders selected");
          await delay(TimeSpan.FromSeconds(30), ct); continue;
        }
        XElement response = await session.CallAsync(new XElement(EwsSession.M + "Subscribe",
          new XElement(EwsSession.M + "StreamingSubscriptionRequest",
            new XElement(EwsSession.T + "FolderIds", folders.Select(f => EwsSession.FolderId(f.Id))),
            new XElement(EwsSession.T + "EventTypes", new[] { "NewMailEvent", "CreatedEvent", "DeletedEvent", "ModifiedEvent", "MovedEvent", "CopiedEvent" }.Select(e => new XElement(EwsSession.T + "EventType", e))))), ct, allowMissingItems: false);
        subscription = response.Descendants(EwsSession.M + "SubscriptionId").FirstOrDefault()?.Value;
        if (string.IsNullOrWhiteSpace(subscription)) throw new InvalidDataException("Missing EWS subscription ID.");
        progress?.Report("Connected");
        // Open mail is explicit model state, not an event-name inference: the watch loop below
        // ends as soon as the user leaves the open folder, so the next connection refreshes it.
        bool full = Clock() - lastFull >= ReconcileInterval();
        // On a reconcile cycle only the hourly sweep re-lists every folder; otherwise only
        // folders whose counters changed are selected. The inbox and the open folder always sync.
        bool sweep = Clock() - lastSweep >= FullSweepInterval;
        // Outside a reconcile cycle nothing is selected by counters; only the inbox and the open
        // folder sync on connect.
        var changed = full ? (sweep ? folders : ChangedSince(folders, counts)).Select(f => f.Id).ToHashSet(StringComparer.Ordinal) : [];
        var selected = folders.Where(f => changed.Contains(f.Id) || f.Kind == "inbox" || f.Name == account.OpenMailFolder).ToArray();
        if (selected.Length > 0)
          await synchronize(selected.Select(f => f.Name).ToArray(), ct);
        if (full)
        {
          lastFull = Clock();
          if (sweep) lastSweep = lastFull;
          // Counters are recorded only on full cycles, so ChangedSince compares against the last
          // reconcile and not against every connection.
          Seen(folders, ref counts);
        }
        var nextReconcile = lastFull + ReconcileInterval();
        var watched = folders.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
        var covered = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
        // Leaving the open mail folder ends this loop so the next connection rediscovers folders
        // and subscribes with the new open folder.
        while (!ct.IsCancellationRequested && openFolder == account.OpenMailFolder)
        {
          progress?.Report("Waiting for new mail");
          var started = Stopwatch.StartNew();
          // Capture the caller's context so synchronization runs there; without one it runs inline.
          var context = SynchronizationContext.Current;
          await (streamFactory ?? ((settings, id, receive, token) => StreamAsync(settings, id, receive, token)))(account, subscription!, async frame =>
          {
            // Coalesce each folder to its newest server timestamp; a notice already covered
            // by an earlier sync is skipped. Notices without a timestamp always synchronize.
            var entries = FolderEvents(frame, subscription!, watched); if (entries.Length == 0) return;
            // Synchronize only folders whose newest notice exceeds coverage.
            var arrived = Clock();
            var ids = NotCovered(entries, covered); if (ids.Length == 0) { progress?.Report(RepeatedNotice); return; }
            var names = folders.Where(f => ids.Contains(f.Id)).Select(f => f.Name).ToArray();
            DateTime reported = arrived;
            if (context is null)
            {
              reported = Clock();
              await synchronize(names, ct);
            }
            else
            {
              var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
              // Posting runs synchronize on the captured context; the TaskCompletionSource carries
              // its outcome back so a failure still ends the stream and triggers reconnect.
              context.Post(async _ =>
              {
                try { reported = Clock(); await synchronize(names, ct); completed.SetResult(); }
                catch (Exception ex) { completed.SetException(ex); }
              }, null);
              await completed.Task;
            }
            // Mark each folder covered up to its newest notice, shifted by the wait before the sync started.
            foreach (var id in ids)
            {
              // A folder whose notices have no timestamp gives default here, so its coverage stays
              // unchanged and its next untimed notice syncs again.
              var newest = entries.Where(e => e.Folder == id && e.TimeStamp is not null).Select(e => e.TimeStamp!.Value).DefaultIfEmpty().Max();
              // Coverage moves forward by the delay between the frame arriving and the sync
              // starting. For example, a notice stamped 10:00:00 that waited 3 seconds for the
              // context covers the folder up to 10:00:03. Coverage never moves backwards.
              if (newest != default && newest + (reported - arrived) is { } reset
                  && (!covered.TryGetValue(id, out var old) || reset > old)) covered[id] = reset;
            }
          }, ct);
          // The reconcile check runs only between streams, so it can fire up to StreamLimit (90
          // seconds) after nextReconcile.
          if (Clock() >= nextReconcile)
          {
            var freshAccount = account;
            var fresh = WatchFolders(freshAccount, await EwsFolders.DiscoverAsync(session, ct));
            // The full sweep follows the hourly timer; otherwise only folders whose counters changed synchronize.
            bool sweepNow = Clock() - lastSweep >= FullSweepInterval;
            var targets = sweepNow ? fresh : ChangedSince(fresh, counts);
            if (targets.Length > 0) await synchronize(targets.Select(f => f.Name).ToArray(), ct);
            Seen(fresh, ref counts); lastFull = Clock(); if (sweepNow) lastSweep = lastFull; nextReconcile = lastFull + ReconcileInterval();
          }
          // Reached only after a stream pass ends without an exception, so back-off restarts at 5
          // seconds.
          retry = 5;
          // A stream that ends in under 2 seconds would otherwise spin; the pause keeps at most
          // one stream per 2 seconds.
          if (started.Elapsed < TimeSpan.FromSeconds(2)) await delay(TimeSpan.FromSeconds(2), ct);
        }
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
      catch (Exception)
      {
        progress?.Report("Reconnecting… new mail is still checked on schedule");
        if (DateTime.UtcNow >= nextFallback)
        {
          // An empty folder list is handed to synchronize during an outage so mail is still
          // checked on schedule; nextFallback limits this to once per AutoSyncMinutes, clamped to
          // 1–60.
          try { await synchronize([], ct); }
          catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
          catch { /* WatchAsync reports the outage; the attempt cadence below still applies. */ }
          nextFallback = DateTime.UtcNow.AddMinutes(Math.Clamp(account.AutoSyncMinutes, 1, 60));
        }
        // Back-off doubles from 5 seconds and caps at 300: 5, 10, 20, 40, 80, 160, 300, 300… A
        // stream pass that completes without throwing resets it to 5.
        wait = retry; retry = Math.Min(retry * 2, 300);
      }
      finally
      {
        if (subscription is not null)
        {
          try { using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(5)); await session.CallAsync(new XElement(EwsSession.M + "Unsubscribe", new XElement(EwsSession.M + "SubscriptionId", subscription)), cleanup.Token, allowMissingItems: false); }
          catch { progress?.Report("Reconnecting…"); }
        }
      }
      // Waits after the finally block, so the Unsubscribe call has already been attempted before
      // the back-off delay starts.
      if (wait > 0) await delay(TimeSpan.FromSeconds(wait), ct);
    }
  }
}
