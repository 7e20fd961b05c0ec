namespace DesktopMail.Core;

/// <summary>
/// A calendar reminder that has fallen due: the event's file, subject and start. Key names the
/// occurrence in the saved reminder state, so a snooze or dismissal sticks to it.
/// </summary>
public sealed record CalendarReminder(string Key, string File, string Subject, DateTime Start);

/// <summary>The read-only facts of an event shown under a reminder.</summary>
public sealed record ReminderDetails(DateTime Start, DateTime End, bool AllDay, string Location, string Organizer, string[] Attendees, string? Notes);

/// <summary>A join link for an online meeting (Teams, Zoom, …) and the label of its button.</summary>
public sealed record OnlineMeetingLink(string Provider, string Url, string JoinLabel);
