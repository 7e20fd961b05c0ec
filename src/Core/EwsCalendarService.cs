/*
 * Keeps a local copy of Exchange calendars by sending EWS requests built as XML elements, saving
 * each item's iCalendar content as an .ics file and recording the items, per-folder sync tokens
 * and seen UIDs in state.json. SyncAsync pages through the calendar folders, pulls changes with
 * SyncFolderItems and writes every changed item through Store. Saving, deleting, reminder,
 * recurrence and occurrence edits first check that the server's change key still matches the
 * stored one, then write a JSON recovery record, call the server, and usually re-fetch the item
 * into the state. Every public operation that touches the server waits on one semaphore per
 * storage root, so these operations never overlap for the same storage within the process. State
 * is written by Commit through a temporary file that then replaces state.json.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using HtmlAgilityPack;
using System.Text.Json;
using System.Xml.Linq;
using Ical.Net;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;
using MimeKit;
using static DesktopMail.Core.EwsSession;

namespace DesktopMail.Core;

/// <summary>
/// Exchange Web Services calendar access. The MIME content of each calendar item is stored as an iCalendar file,
/// while its original EWS item is retained for exact updates and cancellations.
/// </summary>
public sealed class EwsCalendarService
{
    /// <summary>
    /// One SemaphoreSlim(1,1) per storage root path, shared by all instances. It makes sync and
    /// edits for the same storage run one at a time, while different roots proceed in parallel.
    /// </summary>
    static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    /// <summary>
    /// Converts a local time to UTC text with a literal Z suffix and invariant digits. A DateTime
    /// of Unspecified kind is treated as local by ToUniversalTime.
    /// </summary>
    static string Utc(DateTime local) => local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the CalendarItem element for a new appointment. Children that are null (no reminder,
    /// no ShowAs, no attendees, no recurrence) are skipped by LINQ to XML, so optional fields
    /// simply drop out.
    /// </summary>
    public static XElement CreateItem(GroupwareEdit edit, CalendarRecurrenceRule? recurrence)
    {
        // Validation runs before anything is built, so CreateAsync fails before it writes its
        // recovery file.
        if (string.IsNullOrWhiteSpace(edit.Title)) throw new ArgumentException("Enter a subject.");
        if (edit.End <= edit.Start) throw new ArgumentException("End must be after start.");
        // Children appear in a fixed order. EWS checks CalendarItem children as a schema sequence,
        // so moving them around can get the request rejected.
        return new XElement(T + "CalendarItem",
            new XElement(T + "Subject", edit.Title),
            new XElement(T + "Body", new XAttribute("BodyType", "Text"), edit.Notes),
            new XElement(T + "ReminderIsSet", edit.ReminderMinutes.HasValue),
            edit.ReminderMinutes.HasValue ? new XElement(T + "ReminderMinutesBeforeStart", edit.ReminderMinutes.Value) : null,
            new XElement(T + "Start", edit.Start.ToUniversalTime().ToString("O")),
            new XElement(T + "End", edit.End.ToUniversalTime().ToString("O")),
            new XElement(T + "IsAllDayEvent", edit.AllDay),
            edit.ShowAs is null ? null : new XElement(T + "LegacyFreeBusyStatus", edit.ShowAs),
            new XElement(T + "Location", edit.Location),
            Attendees("RequiredAttendees", edit.RequiredAttendees),
            Attendees("OptionalAttendees", edit.OptionalAttendees),
            recurrence?.ToEws(),
            recurrence is null ? null : new XElement(T + "StartTimeZone", new XAttribute("Id", TimeZoneInfo.Local.Id)));
    }
    /// <summary>
    /// Returns null when the list is missing or empty, so the attendee group is left out. Otherwise
    /// the entries are joined with semicolons and re-split by EwsMeetingEditing.ParseAddresses into
    /// one Mailbox per address.
    /// </summary>
    static XElement? Attendees(string kind, string[]? addresses) => addresses is { Length: > 0 }
        ? new XElement(T + kind, EwsMeetingEditing.ParseAddresses(string.Join(";", addresses)).Select(a => new XElement(T + "Attendee", new XElement(T + "Mailbox", new XElement(T + "EmailAddress", a)))))
        : null;
    /// <summary>
    /// Decides whether CreateAsync sends invitations. A present but empty array counts as no
    /// attendees.
    /// </summary>
    public static bool HasAttendees(GroupwareEdit edit) => edit.RequiredAttendees?.Length > 0 || edit.OptionalAttendees?.Length > 0;
    /// <summary>
    /// Wraps a single property change as a SetItemField, and the FieldURI names the property to
    /// replace.
    /// </summary>
    static XElement SetField(string field, XElement value) => new(T + "SetItemField", new XElement(T + "FieldURI", new XAttribute("FieldURI", field)), new XElement(T + "CalendarItem", value));
    /// <summary>
    /// Builds an UpdateItem for one item. The change key goes into the ItemId, and with
    /// NeverOverwrite the server refuses the change if the item moved on since that key. SaveOnly
    /// stores without sending the item itself as a message. The invitations argument picks whether
    /// attendees are notified.
    /// </summary>
    static XElement Update(string id, string key, string invitations, IEnumerable<XElement> updates) => new(M + "UpdateItem", new XAttribute("ConflictResolution", "NeverOverwrite"), new XAttribute("MessageDisposition", "SaveOnly"), new XAttribute("SendMeetingInvitationsOrCancellations", invitations), new XElement(M + "ItemChanges", new XElement(T + "ItemChange", EwsSession.ItemId(id, key), new XElement(T + "Updates", updates))));
    /// <summary>
    /// Builds a reminder-only update that never notifies attendees. A null minutes value turns the
    /// reminder off and sends only ReminderIsSet=false.
    /// </summary>
    public static XElement ReminderRequest(string id, string key, int? minutes)
    {
        // The upper bound is 28 days in minutes (28 × 24 × 60 = 40320). Negative values are
        // rejected as well.
        if (minutes is < 0 or > 40320) throw new ArgumentException("Choose a reminder within 28 days.");
        var updates = new List<XElement> { SetField("item:ReminderIsSet", new XElement(T + "ReminderIsSet", minutes.HasValue)) };
        if (minutes.HasValue) updates.Add(SetField("item:ReminderMinutesBeforeStart", new XElement(T + "ReminderMinutesBeforeStart", minutes.Value)));
        return Update(id, key, "SendToNone", updates);
    }
    /// <summary>
    /// Builds the update that adds, replaces or removes an item's recurrence. Start, end and
    /// all-day changes are sent alongside it because the pattern is anchored to the start.
    /// </summary>
    public static XElement RecurrenceRequest(EwsCalendarItem item, GroupwareEdit before, CalendarRecurrenceRule? rule, DateTime start, DateTime end, bool allDay)
    {
        // Uses the cached Organizer flag. SetRecurrenceAsync also checks the server's view before
        // calling this.
        if (item.Meeting && !item.Organizer) throw new InvalidOperationException("Only the organizer can change the recurrence of this meeting.");
        if (end <= start) throw new ArgumentException("End must be after start.");
        var updates = new List<XElement>();
        // A null rule means removing the recurrence entirely with DeleteItemField, which only
        // makes sense for an item that currently recurs.
        if (rule is null)
        {
            if (!item.Recurring) throw new InvalidOperationException("This appointment is not recurring.");
            updates.Add(new XElement(T + "DeleteItemField", new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:Recurrence"))));
        }
        else
        {
            // Updates are applied in list order, so the order of End and Start matters. Moving
            // 9:00–10:00 to 11:00–12:00 gives shift = true, so End becomes 12:00 first and the
            // item never has its start after its end. Moving it to 7:00–8:00 sets Start to 7:00
            // first, then End.
            var shift = start >= before.End;
            if (shift && before.End != end) updates.Add(SetField("calendar:End", new XElement(T + "End", Utc(end))));
            if (before.Start != start) updates.Add(SetField("calendar:Start", new XElement(T + "Start", Utc(start))));
            if (!shift && before.End != end) updates.Add(SetField("calendar:End", new XElement(T + "End", Utc(end))));
            if (before.AllDay != allDay) updates.Add(SetField("calendar:IsAllDayEvent", new XElement(T + "IsAllDayEvent", allDay)));
            // The time zone is always sent with a new rule, as the local machine's zone, so the
            // server expands occurrences in that zone.
            updates.Add(SetField("calendar:StartTimeZone", new XElement(T + "StartTimeZone", new XAttribute("Id", TimeZoneInfo.Local.Id))));
            updates.Add(SetField("calendar:Recurrence", rule.ToEws()));
        }
        // Recurrence changes on a meeting go out to all attendees; plain appointments notify
        // nobody.
        return Update(item.Id, item.Key, item.Meeting ? "SendToAllAndSaveCopy" : "SendToNone", updates);
    }
    /// <summary>
    /// Changes only the reminder: it checks the change key, sends the update, then replaces the
    /// local copy with the server's new version. It writes no recovery record.
    /// </summary>
    public async Task<EwsCalendarItem> SetReminderAsync(AccountSettings account, MessageStorage storage, EwsCalendarItem existing, int? minutes, CancellationToken ct, HttpMessageHandler? handler = null)
        => await Locked(storage, ct, async () =>
        {
            using var session = new EwsSession(account, handler);
            // Only the conflict check matters here. The returned element is not used, and a
            // changed key throws before anything is sent.
            await Current(session, existing, ct).ConfigureAwait(false);
            await session.CallAsync(ReminderRequest(existing.Id, existing.Key, minutes), ct).ConfigureAwait(false);
            return await Refresh(session, storage, existing, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    /// <summary>
    /// Sets or removes a recurrence. The old start, end and all-day values come from the local .ics
    /// file, while the recurring flag and organizer status come from the server.
    /// </summary>
    public async Task<EwsCalendarItem> SetRecurrenceAsync(AccountSettings account, MessageStorage storage, EwsCalendarItem existing, CalendarRecurrenceRule? rule, DateTime start, DateTime end, bool allDay, CancellationToken ct, HttpMessageHandler? handler = null)
        => await Locked(storage, ct, async () =>
        {
            using var session = new EwsSession(account, handler);
            var current = await Current(session, existing, ct).ConfigureAwait(false);
            // Checks organizer status as the server reports it, which can differ from the flag
            // cached in the local state.
            if (existing.Meeting && !IsOrganizer(current)) throw new InvalidOperationException("The server does not identify this account as the organizer.");
            var before = GroupwareEditor.Read(File.ReadAllText(existing.File), false, false, true);
            // Overrides the cached Recurring flag with the server's, so removing a rule is judged
            // against the item's current state.
            var recurring = existing with { Recurring = IsRecurringItem(current) };
            var request = RecurrenceRequest(recurring, before, rule, start, end, allDay);
            // The recovery record is written before the server call, so the intended change
            // survives a failure of that call. Start and end are recorded as given.
            Recovery(storage, new { operation = "recurrence", existing.Id, recurrence = rule?.ToRRule(allDay), start, end, allDay });
            await session.CallAsync(request, ct).ConfigureAwait(false);
            return await Refresh(session, storage, existing, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    /// <summary>
    /// Deletes one instance of a recurring series by its start time, then refreshes the series
    /// master, since deleting an instance changes the master on the server.
    /// </summary>
    public async Task<EwsCalendarItem> DeleteOccurrenceAsync(AccountSettings account, MessageStorage storage, EwsCalendarItem master, DateTime occurrenceStart, CancellationToken ct, HttpMessageHandler? handler = null)
        => await Locked(storage, ct, async () =>
        {
            using var session = new EwsSession(account, handler);
            var occurrence = await FindOccurrenceAsync(session, master, occurrenceStart, ct).ConfigureAwait(false);
            // Moves the occurrence to Deleted Items. Cancellations go to attendees only when the
            // cached master says this account organizes the meeting.
            await session.CallAsync(new XElement(M + "DeleteItem", new XAttribute("DeleteType", "MoveToDeletedItems"),
                new XAttribute("SendMeetingCancellations", master.Meeting && master.Organizer ? "SendToAllAndSaveCopy" : "SendToNone"), new XElement(M + "ItemIds", EwsSession.ItemId(occurrence.Id, occurrence.Key))), ct).ConfigureAwait(false);
            return await Refresh(session, storage, master, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    /// <summary>
    /// Edits one instance of a series. It finds the instance on the server and builds the update
    /// against the instance's own id and change key, reusing the master's flags.
    /// </summary>
    public async Task<EwsCalendarItem> UpdateOccurrenceAsync(AccountSettings account, MessageStorage storage, EwsCalendarItem master, DateTime occurrenceStart, GroupwareEdit before, GroupwareEdit edit, CancellationToken ct, HttpMessageHandler? handler = null)
        => await Locked(storage, ct, async () =>
        {
            if (master.Meeting && !master.Organizer) throw new InvalidOperationException("Only the organizer can change this meeting.");
            using var session = new EwsSession(account, handler);
            var occurrence = await FindOccurrenceAsync(session, master, occurrenceStart, ct).ConfigureAwait(false);
            // Recurring is cleared on the copy because the update targets a single instance, not
            // the series.
            var request = UpdateRequest(master with { Id = occurrence.Id, Key = occurrence.Key, Recurring = false }, before, edit);
            Recovery(storage, new { operation = "occurrence", master.Id, start = occurrenceStart, edit });
            await session.CallAsync(request, ct).ConfigureAwait(false);
            return await Refresh(session, storage, master, ct).ConfigureAwait(false);
        }).ConfigureAwait(false);
    /// <summary>
    /// Runs the action while holding this storage root's gate. The gate is released in finally, so
    /// exceptions and cancellations do not leave it taken. Cancellation while still waiting throws
    /// before the action starts.
    /// </summary>
    async Task<TResult> Locked<TResult>(MessageStorage storage, CancellationToken ct, Func<Task<TResult>> action)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await action().ConfigureAwait(false); } finally { gate.Release(); }
    }
    /// <summary>
    /// Fetches the item and confirms its change key still equals the stored one. A mismatch throws
    /// DavConflictException, so nothing is sent based on a stale copy.
    /// </summary>
    static async Task<XElement> Current(EwsSession session, EwsCalendarItem existing, CancellationToken ct)
    {
        var current = await Get(session, existing.Id, ct).ConfigureAwait(false);
        if ((string?)current.Element(T + "ItemId")?.Attribute("ChangeKey") != existing.Key) throw new DavConflictException();
        return current;
    }
    /// <summary>
    /// Fetches the item again after a change and stores it. The state entry with the same id is
    /// replaced and the state committed. The state is loaded fresh inside the gate, so the write
    /// starts from the latest state.json.
    /// </summary>
    static async Task<EwsCalendarItem> Refresh(EwsSession session, MessageStorage storage, EwsCalendarItem existing, CancellationToken ct)
    {
        var state = Load(storage);
        var item = Store(storage, await Get(session, existing.Id, ct).ConfigureAwait(false), existing.Folder, existing.FolderName);
        // Removing by id before adding keeps one entry per item id, even though the new version
        // gets new file names.
        state.Items.RemoveAll(i => i.Id == existing.Id);
        state.Items.Add(item);
        Commit(storage, state);
        return item;
    }
    /// <summary>
    /// Saves an arbitrary record as JSON under EditedCopies with a random GUID name, so records
    /// never overwrite each other.
    /// </summary>
    static void Recovery(MessageStorage storage, object record)
    {
        var directory = Path.Combine(Root(storage), "EditedCopies");
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(record));
    }

    /// <summary>
    /// The server's id and change key for one occurrence, plus the element found for it.
    /// </summary>
    public sealed record EwsOccurrence(string Id, string Key, XElement Item);
    /// <summary>
    /// Finds the server item for one instance of a series. It asks for a calendar view one minute
    /// either side of the start, keeps Occurrence or Exception items starting within a minute, then
    /// narrows by UID or by subject until exactly one is left.
    /// </summary>
    public static async Task<EwsOccurrence> FindOccurrenceAsync(EwsSession session, EwsCalendarItem master, DateTime occurrenceStart, CancellationToken ct)
    {
        // The UID comes from the master's local .ics file. An empty string means no UID filtering
        // later.
        var uid = Uids(master.File).FirstOrDefault() ?? "";
        var subject = GroupwareParser.Parse(File.ReadAllText(master.File), master.File).FirstOrDefault()?.Title ?? "";
        XElement? result;
        var withUid = true;
        // The first request also asks for calendar:UID. If it fails with an EwsException or
        // IOException (cancellation excluded), it is retried without the UID, and the UID filter
        // is then skipped.
        try { result = await session.CallAsync(Request(true), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is EwsException or IOException && ex is not OperationCanceledException) { withUid = false; result = await session.CallAsync(Request(false), ct).ConfigureAwait(false); }
        var target = occurrenceStart.ToUniversalTime();
        // A view expands a series into instances, so only Occurrence and Exception entries are
        // candidates. Start values are read as UTC and compared to the target converted to UTC.
        var matches = result.Descendants(T + "CalendarItem").Where(i =>
            i.Element(T + "CalendarItemType")?.Value is "Occurrence" or "Exception" &&
            DateTime.TryParse(i.Element(T + "Start")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var start) &&
            Math.Abs((start - target).TotalMinutes) < 1).ToList();
        // The UID filter runs only when the UID was requested, the master has a UID and some
        // candidate carries one. Otherwise several candidates are narrowed by exact subject. One
        // candidate without a UID passes through unchanged.
        if (withUid && uid.Length > 0 && matches.Any(i => i.Element(T + "UID") is not null)) matches = matches.Where(i => i.Element(T + "UID")?.Value == uid).ToList();
        else if (matches.Count > 1) matches = matches.Where(i => i.Element(T + "Subject")?.Value == subject).ToList();
        // Zero or several matches both fail, so an ambiguous view never picks an arbitrary
        // instance.
        if (matches.Count != 1) throw new InvalidOperationException("This occurrence was not found on the server. Use Sync, then try again.");
        var item = matches[0];
        // A missing change key becomes an empty string. The UpdateItem or DeleteItem built from it
        // then carries an empty key.
        return new(EwsSession.Id(item, "ItemId"), (string?)item.Element(T + "ItemId")?.Attribute("ChangeKey") ?? "", item);

        // The window runs from start − 1 minute to start + 1 minute, with at most 100 entries,
        // limited to the master's folder.
        XElement Request(bool withUid) => new(M + "FindItem", new XAttribute("Traversal", "Shallow"),
            new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly"), new XElement(T + "AdditionalProperties",
                new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:Subject")), new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:Start")),
                new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:End")), new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:CalendarItemType")),
                withUid ? new XElement(T + "FieldURI", new XAttribute("FieldURI", "calendar:UID")) : null)),
            new XElement(M + "CalendarView", new XAttribute("MaxEntriesReturned", 100), new XAttribute("StartDate", Utc(occurrenceStart.AddMinutes(-1))), new XAttribute("EndDate", Utc(occurrenceStart.AddMinutes(1)))),
            new XElement(M + "ParentFolderIds", EwsSession.FolderId(master.Folder)));
    }

    /// <summary>
    /// Saves an edited item with the same gate, conflict check, recovery record and refresh steps
    /// as the locked helpers, written out inline. The server's current item is passed to
    /// UpdateRequest, so free/busy and meeting fields are compared with server values.
    /// </summary>
    public async Task SaveAsync(AccountSettings account, MessageStorage storage, EwsCalendarItem existing, GroupwareEdit edit, CancellationToken ct, HttpMessageHandler? handler = null)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var session = new EwsSession(account, handler);
            var current = await Get(session, existing.Id, ct).ConfigureAwait(false);
            if ((string?)current.Element(T + "ItemId")?.Attribute("ChangeKey") != existing.Key) throw new DavConflictException();
            // This check runs for every item, not only meetings. Any item whose server
            // MyResponseType is not Organizer cannot be saved here.
            if (!IsOrganizer(current)) throw new InvalidOperationException("The server does not identify this account as the organizer.");
            // The "before" values come from the local .ics file, so only fields that differ from
            // that copy become updates.
            var request = UpdateRequest(existing, GroupwareEditor.Read(File.ReadAllText(existing.File), false, false, true), edit, current);
            var recovery = Path.Combine(Root(storage), "EditedCopies");
            Directory.CreateDirectory(recovery);
            // Only the edit itself is recorded, written before the server call.
            File.WriteAllText(Path.Combine(recovery, Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(edit));
            await session.CallAsync(request, ct).ConfigureAwait(false);
            var state = Load(storage);
            var item = Store(storage, await Get(session, existing.Id, ct).ConfigureAwait(false), existing.Folder, existing.FolderName);
            state.Items.RemoveAll(i => i.Id == existing.Id);
            state.Items.Add(item);
            Commit(storage, state);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Deletes an item after the change key check, then drops its entry from the state. The .ics
    /// and .xml files written by Store stay on disk.
    /// </summary>
    public async Task DeleteAsync(AccountSettings account, MessageStorage storage, EwsCalendarItem existing, CancellationToken ct, HttpMessageHandler? handler = null)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var session = new EwsSession(account, handler);
            var current = await Get(session, existing.Id, ct).ConfigureAwait(false);
            if ((string?)current.Element(T + "ItemId")?.Attribute("ChangeKey") != existing.Key) throw new DavConflictException();
            // Sends cancellations only for meetings the server says this account organizes.
            // Otherwise the item just moves to Deleted Items.
            await session.CallAsync(new XElement(M + "DeleteItem", new XAttribute("DeleteType", "MoveToDeletedItems"),
                new XAttribute("SendMeetingCancellations", existing.Meeting && IsOrganizer(current) ? "SendToAllAndSaveCopy" : "SendToNone"), new XElement(M + "ItemIds", EwsSession.ItemId(existing.Id, existing.Key))), ct).ConfigureAwait(false);
            var state = Load(storage);
            state.Items.RemoveAll(i => i.Id == existing.Id);
            Commit(storage, state);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Creates an item in the mailbox's default calendar folder. The local state is not changed;
    /// the item enters the snapshot only when a later sync brings it down.
    /// </summary>
    public async Task CreateAsync(AccountSettings account, MessageStorage storage, GroupwareEdit edit, CancellationToken ct, CalendarRecurrenceRule? recurrence = null, HttpMessageHandler? handler = null)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var session = new EwsSession(account, handler);
            // Building the item first means invalid input throws before the recovery record is
            // written.
            var item = CreateItem(edit, recurrence);
            Directory.CreateDirectory(Path.Combine(Root(storage), "EditedCopies"));
            File.WriteAllText(Path.Combine(Root(storage), "EditedCopies", Guid.NewGuid().ToString("N") + ".json"), JsonSerializer.Serialize(edit));
            // Invitations are sent whenever the edit lists attendees.
            await session.CallAsync(new XElement(M + "CreateItem", new XAttribute("SendMeetingInvitations", HasAttendees(edit) ? "SendToAllAndSaveCopy" : "SendToNone"), new XElement(M + "SavedItemFolderId", EwsSession.Distinguished("calendar")), new XElement(M + "Items", item)), ct).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }
    /// <summary>Changes the organizer calendar item with minimal update operations and an exact concurrency condition.</summary>
    public static XElement UpdateRequest(EwsCalendarItem item, GroupwareEdit before, GroupwareEdit edit, XElement? current = null)
    {
        // Works from the cached Organizer flag. SaveAsync adds the server-side check before it
        // gets here.
        if (item.Meeting && !item.Organizer) throw new InvalidOperationException("Only the organizer can change this meeting. Received invitations remain synchronized from the server.");
        var updates = new List<XElement>();
        // Adds one SetItemField that sets a single child element of CalendarItem.
        void Set(string field, string element, object value) => updates.Add(new XElement(T + "SetItemField",
            new XElement(T + "FieldURI", new XAttribute("FieldURI", field)),
            new XElement(T + "CalendarItem", new XElement(T + element, value))));
        if (before.Title != edit.Title) Set("item:Subject", "Subject", edit.Title);
        if (before.Location != edit.Location) Set("calendar:Location", "Location", edit.Location);
        if (before.Notes != edit.Notes) updates.Add(new XElement(T + "SetItemField", new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:Body")),
            new XElement(T + "CalendarItem", new XElement(T + "Body", new XAttribute("BodyType", "Text"), edit.Notes))));
        // This range check comes after the subject, location and notes comparisons, but it still
        // throws before any request exists.
        if (edit.End <= edit.Start) throw new ArgumentException("End must be after start.");
        // Same ordering rule as in RecurrenceRequest: when the new start is at or after the old
        // end, End is updated before Start.
        var shift = edit.Start >= before.End;
        if (shift && before.End != edit.End) Set("calendar:End", "End", edit.End.ToUniversalTime().ToString("O"));
        if (before.Start != edit.Start) Set("calendar:Start", "Start", edit.Start.ToUniversalTime().ToString("O"));
        if (!shift && before.End != edit.End) Set("calendar:End", "End", edit.End.ToUniversalTime().ToString("O"));
        if (before.AllDay != edit.AllDay) Set("calendar:IsAllDayEvent", "IsAllDayEvent", edit.AllDay);
        // A null ShowAs leaves free/busy alone. The comparison uses the server value when current
        // is given, otherwise the locally read one, so an unchanged status adds no update.
        if (edit.ShowAs is not null && edit.ShowAs != (current?.Element(T + "LegacyFreeBusyStatus")?.Value ?? before.ShowAs)) Set("calendar:LegacyFreeBusyStatus", "LegacyFreeBusyStatus", edit.ShowAs);
        // EwsMeetingEditing.AddUpdates appends its changes to the same list; this affects both the
        // empty check and the notification choice below.
        EwsMeetingEditing.AddUpdates(item, before, edit, current, updates);
        // Reminder fields are sent only when the edit asks for it, even if the values look the
        // same.
        if (edit.UpdateReminder)
        {
            Set("item:ReminderIsSet", "ReminderIsSet", edit.ReminderMinutes.HasValue);
            if (edit.ReminderMinutes.HasValue) Set("item:ReminderMinutesBeforeStart", "ReminderMinutesBeforeStart", edit.ReminderMinutes.Value);
        }
        // An edit that changes nothing is rejected rather than sent as an empty UpdateItem.
        if (updates.Count == 0) throw new InvalidOperationException("No changes to save.");
        // Notifies attendees only for meetings or edits with attendees, and only when some update
        // is not a reminder or free/busy field. A meeting with only a reminder change gets
        // SendToNone; changing its location gives SendToAllAndSaveCopy.
        return new XElement(M + "UpdateItem", new XAttribute("ConflictResolution", "NeverOverwrite"), new XAttribute("MessageDisposition", "SaveOnly"),
            new XAttribute("SendMeetingInvitationsOrCancellations", (item.Meeting || HasAttendees(edit)) && updates.Any(u =>
                !((string?)u.Element(T + "FieldURI")?.Attribute("FieldURI") ?? "").StartsWith("item:Reminder", StringComparison.Ordinal) &&
                (string?)u.Element(T + "FieldURI")?.Attribute("FieldURI") != "calendar:LegacyFreeBusyStatus") ? "SendToAllAndSaveCopy" : "SendToNone"),
            new XElement(M + "ItemChanges", new XElement(T + "ItemChange", EwsSession.ItemId(item.Id, item.Key), new XElement(T + "Updates", updates))));
    }

    /// <summary>
    /// All local calendar files and state.json live under the storage root in Calendar/EWS.
    /// </summary>
    static string Root(MessageStorage s) => Path.Combine(s.Root, "Calendar", "EWS");
    public static bool HasSnapshot(MessageStorage s) => File.Exists(Path.Combine(Root(s), "state.json"));
    /// <summary>
    /// Returns the text after "UID:" for each line that starts with it, in any letter case. The
    /// file is read on every call.
    /// </summary>
    public static IEnumerable<string> Uids(string file) => GroupwareEditor.Lines(File.ReadAllText(file)).Where(l => l.StartsWith("UID:", StringComparison.OrdinalIgnoreCase)).Select(l => l[4..]);

    /// <summary>The imported calendar file already contains the items; their original EWS identities make exact updates possible.</summary>
    public static EwsCalendarState Load(MessageStorage s)
    {
        var file = Path.Combine(Root(s), "state.json");
        // With no state.json, or a file that deserializes to null, an empty state is used.
        var state = HasSnapshot(s) ? JsonSerializer.Deserialize<EwsCalendarState>(File.ReadAllText(file)) ?? new EwsCalendarState(new Dictionary<string, string>(), new List<EwsCalendarItem>(), null) : new EwsCalendarState(new Dictionary<string, string>(), new List<EwsCalendarItem>(), null);
        // When the stored state has no MigratedUids set, it is rebuilt from the UIDs in the item
        // files, using ordinal comparison.
        return state with { MigratedUids = state.MigratedUids ?? state.Items.SelectMany(i => Uids(i.File)).ToHashSet(StringComparer.Ordinal) };
    }

    /// <summary>
    /// Finds the state entry for a local .ics path. SingleOrDefault throws if two entries share one
    /// path.
    /// </summary>
    public static EwsCalendarItem? Item(MessageStorage s, string file) => Load(s).Items.SingleOrDefault(i => i.File == file);
    /// <summary>
    /// Parses every stored .ics file again on each call and flattens all rows into one array.
    /// </summary>
    public static IReadOnlyList<GroupwareRow> Read(MessageStorage s) => Load(s).Items.SelectMany(i => GroupwareParser.Parse(File.ReadAllText(i.File), i.File)).ToArray();

    static void Commit(MessageStorage s, EwsCalendarState state)
    {
        // Adds the current items' UIDs to MigratedUids. Nothing here removes entries, so the set
        // only grows.
        state.MigratedUids.UnionWith(state.Items.SelectMany(i => Uids(i.File)));
        Directory.CreateDirectory(Root(s));
        var json = Path.Combine(Root(s), "state.json");
        var temp = json + ".tmp";
        // The whole state is written to a .tmp file and flushed to disk, and then moved over
        // state.json. Readers therefore see either the old file or the new one, never a partial
        // write.
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        { JsonSerializer.Serialize(stream, state); stream.Flush(flushToDisk: true); }
        File.Move(temp, json, overwrite: true);
    }
    /// <summary>
    /// Asks for all properties plus the MIME content, which Store needs to produce the .ics file.
    /// </summary>
    public static XElement GetRequest(string id) => new(M + "GetItem", new XElement(M + "ItemShape", new XElement(T + "BaseShape", "AllProperties"), new XElement(T + "IncludeMimeContent", true)), new XElement(M + "ItemIds", EwsSession.ItemId(id)));
    /// <summary>
    /// Single throws if the response holds no CalendarItem or more than one.
    /// </summary>
    static async Task<XElement> Get(EwsSession session, string id, CancellationToken ct) => (await session.CallAsync(GetRequest(id), ct).ConfigureAwait(false)).Descendants(T + "CalendarItem").Single();
    /// <summary>
    /// Organizer status is read from the server's MyResponseType.
    /// </summary>
    public static bool IsOrganizer(XElement item) => item.Element(T + "MyResponseType")?.Value == "Organizer";

    /// <summary>Decodes base64 content that may consist of several segments, each ending in its own <c>=</c> padding.</summary>
    internal static byte[] DecodeMime(string value)
    {
        // Whitespace is removed first, so line breaks inside the base64 text do not break
        // decoding.
        var compact = string.Concat(value.Where(c => !char.IsWhiteSpace(c)));
        // Input over 8 MiB of base64 characters is refused before any decoding.
        if (compact.Length > 8 * 1024 * 1024) throw new InvalidDataException("Calendar export exceeds size limit.");
        using var output = new MemoryStream();
        // Each segment runs to the next '=' and includes any '=' right after it. "abc=de==" splits
        // into "abc=" and "de==", each decoded alone and appended. A tail without '=' is decoded
        // as a last segment.
        for (var start = 0; start < compact.Length;)
        {
            var separator = compact.IndexOf('=', start);
            var end = separator < 0 ? compact.Length : separator + 1;
            while (end < compact.Length && compact[end] == '=') end++;
            output.Write(Convert.FromBase64String(compact[start..end]));
            start = end;
        }
        return output.ToArray();
    }

    /// <summary>
    /// Turns a fetched CalendarItem into local files and a state entry. It needs an id, a change
    /// key and MIME content, and it gets the iCalendar text out of raw, base64 or MIME-wrapped
    /// content.
    /// </summary>
    public static EwsCalendarItem Store(MessageStorage storage, XElement item, string folder, string name)
    {
        var id = EwsSession.Id(item, "ItemId");
        var key = (string?)item.Element(T + "ItemId")?.Attribute("ChangeKey") ?? throw new InvalidDataException("Calendar item omitted its change key.");
        var mime = item.Element(T + "MimeContent")?.Value ?? throw new InvalidDataException("The server did not send the calendar content. The calendar already on this computer is kept.");
        Directory.CreateDirectory(Root(storage));
        // This cache is named by a hash of id and change key. SyncAsync looks for the same name
        // and reuses the XML instead of fetching the item again.
        var xmlPath = Path.Combine(Root(storage), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "\n" + key))) + ".source.xml");
        if (!File.Exists(xmlPath)) File.WriteAllText(xmlPath, item.ToString(SaveOptions.DisableFormatting));
        var mimeText = mime.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        // Text that already starts with calendar data or MIME headers is taken as is; anything
        // else is treated as base64.
        var body = mimeText.StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase) || mimeText.StartsWith("MIME-Version:", StringComparison.OrdinalIgnoreCase) || mimeText.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase)
            ? Encoding.UTF8.GetBytes(mimeText)
            : DecodeMime(mimeText);
        var ics = Encoding.UTF8.GetString(body);
        // A MIME message gets here as UTF-8 text that does not begin with BEGIN:VCALENDAR. MimeKit
        // then parses it and the first text/calendar part is used.
        if (!ics.TrimStart('\uFEFF', ' ', '\r', '\n').StartsWith("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
        {
            using var decoded = new MemoryStream(body);
            var message = MimeMessage.Load(decoded);
            ics = message.BodyParts.OfType<TextPart>().FirstOrDefault(p => p.ContentType.IsMimeType("text", "calendar"))?.Text
                ?? throw new InvalidDataException("Calendar export has no iCalendar content.");
        }
        if (Ical.Net.Calendar.Load(ics) is null) throw new InvalidDataException("Invalid exported calendar.");
        // The .ics name hashes id, change key and content, so identical content maps to the same
        // file and is not rewritten.
        var file = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "\n" + key + "\n" + ics)));
        Directory.CreateDirectory(Root(storage));
        var path = Path.Combine(Root(storage), file + ".ics");
        if (!File.Exists(path)) File.WriteAllText(path, ics, Encoding.UTF8);
        // A second copy of the source XML sits next to the .ics with the same base name.
        var sourcePath = Path.ChangeExtension(path, ".xml");
        if (!File.Exists(sourcePath)) File.WriteAllText(sourcePath, item.ToString(SaveOptions.DisableFormatting));
        // A reminder is kept only when ReminderIsSet is "true" and the minutes parse as an
        // integer; otherwise it is null.
        int? reminder = item.Element(T + "ReminderIsSet")?.Value == "true" && int.TryParse(item.Element(T + "ReminderMinutesBeforeStart")?.Value, out var minutes) ? minutes : null;
        return new EwsCalendarItem(id, key, path, folder, name, IsOrganizer(item), item.Element(T + "IsMeeting")?.Value == "true", IsRecurringItem(item), reminder);
    }
    /// <summary>
    /// An item counts as recurring if any one of three signals is present: the IsRecurring flag,
    /// the RecurringMaster type, or a Recurrence element.
    /// </summary>
    public static bool IsRecurringItem(XElement item) => item.Element(T + "IsRecurring")?.Value == "true" || item.Element(T + "CalendarItemType")?.Value == "RecurringMaster" || item.Element(T + "Recurrence") is not null;

    /// <summary>Synchronizes all calendar folders and stores each changed calendar item with its EWS identity.</summary>
    public async Task<int> SyncAsync(AccountSettings account, MessageStorage storage, IProgress<string>? progress, CancellationToken ct, HttpMessageHandler? handler = null)
    {
        var gate = Gates.GetOrAdd(storage.Root, _ => new(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using var session = new EwsSession(account, handler);
            // With no state.json at the start, per-page commits are skipped and the state is
            // written once at the end.
            var imported = !HasSnapshot(storage);
            var existing = Load(storage);
            var folders = new Dictionary<string, string>();
            var offset = 0;
            // Pages through every folder under the message root, 100 per page, keeping calendar
            // folders by element type or by IPF.Appointment class.
            for (;;)
            {
                var page = await session.CallAsync(new XElement(M + "FindFolder", new XAttribute("Traversal", "Deep"),
                    new XElement(M + "FolderShape", new XElement(T + "BaseShape", "Default"), new XElement(T + "AdditionalProperties", new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:FolderClass")))),
                    new XElement(M + "IndexedPageFolderView", new XAttribute("MaxEntriesReturned", 100), new XAttribute("Offset", offset), new XAttribute("BasePoint", "Beginning")),
                    new XElement(M + "ParentFolderIds", EwsSession.Distinguished("msgfolderroot"))), ct).ConfigureAwait(false);
                var root = page.Descendants(M + "RootFolder").Single();
                foreach (var folder in root.Element(T + "Folders")?.Elements() ?? Enumerable.Empty<XElement>())
                    if (folder.Name == T + "CalendarFolder" || folder.Element(T + "FolderClass")?.Value == "IPF.Appointment")
                        folders[EwsSession.Id(folder, "FolderId")] = folder.Element(T + "DisplayName")?.Value ?? "Calendar";
                if ((string?)root.Attribute("IncludesLastItemInRange") == "true") break;
                // The next offset must grow and stay at or below 10000, so a server that repeats
                // or jumps back cannot loop forever. From offset 0 a reported 100 continues; a
                // reported 0 throws.
                if (!int.TryParse((string?)root.Attribute("IndexedPagingOffset"), out var next) || next <= offset || next > 10000) throw new InvalidDataException("Calendar folder paging made no progress.");
                offset = next;
            }
            // Throwing here happens before any item or token is changed, so the stored snapshot
            // stays as it was.
            if (folders.Count == 0) throw new InvalidDataException("The server returned no calendars. The calendar already on this computer is kept.");
            foreach (var (folder, name) in folders)
            {
                var token = existing.Tokens.GetValueOrDefault(folder);
                var retried = false;
                var rounds = 0;
                var baselineIds = new HashSet<string>();
                // Without a token the folder gets a full baseline sync. Items not reported during
                // the baseline are removed at its end.
                var baseline = token is null;
                for (;;)
                {
                    ct.ThrowIfCancellationRequested();
                    // A folder is allowed at most 1000 rounds of up to 100 changes in one run.
                    if (++rounds > 1000) throw new InvalidDataException("Calendar sync limit reached; the rest follows at the next sync.");
                    XElement response;
                    try
                    {
                        response = await session.CallAsync(new XElement(M + "SyncFolderItems", new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly")), new XElement(M + "SyncFolderId", EwsSession.FolderId(folder)),
                            token is null ? null : new XElement(M + "SyncState", token), new XElement(M + "MaxChangesReturned", 100)), ct).ConfigureAwait(false);
                    }
                    catch (EwsException ex) when (ex.Code == "ErrorInvalidSyncStateData" && !retried)
                    {
                        token = null; retried = true; baseline = true; baselineIds.Clear(); continue;
                    }
                    var responseMessage = response.Descendants(M + "SyncFolderItemsResponseMessage").Single();
                    // Works on a copy of all items, so a page's changes reach the shared list only
                    // after the token is read.
                    var changedItems = existing.Items.ToList();
                    foreach (var change in responseMessage.Element(M + "Changes")?.Elements() ?? Enumerable.Empty<XElement>())
                    {
                        if (change.Name == T + "Delete")
                        {
                            var deleted = (string?)change.Element(T + "ItemId")?.Attribute("Id") ?? "";
                            changedItems.RemoveAll(i => i.Id == deleted); continue;
                        }
                        if (change.Name != T + "Create" && change.Name != T + "Update") continue;
                        // Each Create or Update holds one child element. Anything other than a
                        // CalendarItem is skipped.
                        var body = change.Elements().Single();
                        if (body.Name != T + "CalendarItem") continue;
                        var id = EwsSession.Id(body, "ItemId");
                        baselineIds.Add(id);
                        try
                        {
                            var key = (string?)body.Element(T + "ItemId")?.Attribute("ChangeKey") ?? "";
                            var cached = Path.Combine(Root(storage), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id + "\n" + key))) + ".source.xml");
                            XElement exact;
                            // A cached source.xml for this exact id and change key avoids a
                            // GetItem. Its identity is rechecked, and a mismatch aborts the sync.
                            if (key.Length > 0 && File.Exists(cached))
                            {
                                exact = XElement.Load(cached);
                                if (EwsSession.Id(exact, "ItemId") != id || (string?)exact.Element(T + "ItemId")?.Attribute("ChangeKey") != key)
                                    throw new InvalidDataException("Cached calendar identity does not match server change.");
                            }
                            else exact = await Get(session, id, ct).ConfigureAwait(false);
                            var item = Store(storage, exact, folder, name);
                            changedItems.RemoveAll(i => i.Id == id); changedItems.Add(item);
                        }
                        catch (EwsException ex) when (ex.Code == "ErrorItemNotFound") { changedItems.RemoveAll(i => i.Id == id); baselineIds.Remove(id); }
                    }
                    // The token is required on every page. Without one the sync stops before
                    // anything for this page is applied.
                    token = responseMessage.Element(M + "SyncState")?.Value ?? throw new InvalidDataException("Calendar sync token missing.");
                    var includes = responseMessage.Element(M + "IncludesLastItemInRange")?.Value == "true";
                    // At the end of a baseline, items of this folder that the server did not
                    // report are removed. With local A and B but only A reported, B is dropped.
                    if (baseline && includes)
                        changedItems.RemoveAll(i => i.Folder == folder && !baselineIds.Contains(i.Id));
                    existing.Items.Clear(); existing.Items.AddRange(changedItems);
                    existing.Tokens[folder] = token;
                    // An incomplete baseline is not committed mid-way, so state.json never holds a
                    // half-listed folder with its older items already pruned.
                    if (!imported && (!baseline || includes)) Commit(storage, existing);
                    progress?.Report($"Calendar: {name} — {changedItems.Count} items synchronized");
                    if (responseMessage.Element(M + "IncludesLastItemInRange")?.Value == "true") break;
                }
            }
            // Items and tokens belonging to folders the server no longer lists are dropped before
            // the final commit.
            existing.Items.RemoveAll(i => !folders.ContainsKey(i.Folder));
            foreach (var stale in existing.Tokens.Keys.Where(k => !folders.ContainsKey(k)).ToArray()) existing.Tokens.Remove(stale);
            Commit(storage, existing);
            // Returns the number of items across all folders after the sync.
            return existing.Items.Count;
        }
        finally { gate.Release(); }
    }
}
