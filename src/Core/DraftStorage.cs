/*
 * Stores composed but unsent messages as one JSON file per draft id in a LocalDrafts folder under
 * the message storage root. SavedDraft holds the message fields plus helpers marked to stay out of
 * the JSON; DraftStore saves, lists and reads those files. Save fills a temporary file before
 * moving it over the draft file, and List leaves out Discarded and Queued drafts.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopMail.Core;

/// <summary>
/// A saved message composed but not sent — including messages that were about
/// to be sent when the program closed. Stored in the message storage folder
/// alongside downloaded mail.
/// </summary>
public sealed record SavedDraft(
	Guid Id,
	string To,
	string Cc,
	string Subject,
	string Rtf,
	string[] Attachments,
	ResponseDraft Response,
	DateTimeOffset Updated,
	string State = "Draft",
	string Bcc = "",
	bool PlainText = false,
	string? CalendarPayload = null,
	string? SendingAccountIdentity = null,
	string? BodyPackage = null,
	string Importance = "Normal",
	bool ReadReceipt = false)
{
	[JsonIgnore]
	public string SubjectLabel => string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject;

	/// <summary>
	/// Joins only the non-blank fields with "; ", so To "a", Cc " ", Bcc "b" gives "a; b".
	/// </summary>
	[JsonIgnore]
	public string RecipientLabel =>
		string.IsNullOrWhiteSpace(To + Cc + Bcc)
			? "(No recipients)"
			: string.Join("; ", new[] { To, Cc, Bcc }.Where(x => !string.IsNullOrWhiteSpace(x)));

	/// <summary>
	/// Not stored, so a draft read back from disk has an empty preview until a caller sets one with
	/// init.
	/// </summary>
	[JsonIgnore]
	public string PreviewLine { get; init; } = "";

	[JsonIgnore]
	public string DateGroup => new MailRow { DateUtc = Updated.ToString("O") }.DateGroup;

	/// <summary>
	/// A calendar payload counts as an attachment even when Attachments is empty.
	/// </summary>
	[JsonIgnore]
	public bool HasAttachments => Attachments.Length > 0 || CalendarPayload is not null;

	/// <summary>
	/// Has no JsonIgnore, so this text is written into each saved file too.
	/// </summary>
	public string Display =>
		$"{(State == "Sending" ? "CHECK DELIVERY · " : "")}{(string.IsNullOrWhiteSpace(Subject) ? "(No subject)" : Subject)}  —  {Updated.LocalDateTime:g}";
}

public sealed class DraftStore
{
	private readonly MessageStorage storage;

	public DraftStore(MessageStorage storage)
	{
		this.storage = storage;
	}

	private string DirectoryPath => System.IO.Path.Combine(storage.Root, "LocalDrafts");
	private string FileFor(Guid id) => System.IO.Path.Combine(DirectoryPath, $"{id:N}.json");

	public void Save(SavedDraft draft)
	{
		System.IO.Directory.CreateDirectory(DirectoryPath);
		var path = FileFor(draft.Id);
		var temporaryPath = path + ".tmp";
		using (var stream = new System.IO.FileStream(temporaryPath, System.IO.FileMode.Create,
			System.IO.FileAccess.Write, System.IO.FileShare.None))
		{
			JsonSerializer.Serialize(stream, draft);
			// The flush happens before the move, so the draft file is only replaced by content
			// already written to disk.
			stream.Flush(flushToDisk: true);
		}

		System.IO.File.Move(temporaryPath, path, overwrite: true);
	}

	/// <summary>The saved drafts, newest first; files that cannot be read are counted apart. A draft
	/// that was discarded or queued in the Outbox is no longer one.</summary>
	public IReadOnlyList<SavedDraft> List(out int unreadable)
	{
		var drafts = new List<SavedDraft>();
		unreadable = 0;
		// A missing folder gives an empty list and zero unreadable.
		if (!System.IO.Directory.Exists(DirectoryPath)) return drafts;
		foreach (var file in System.IO.Directory.EnumerateFiles(DirectoryPath, "*.json"))
		{
			// A file that deserializes to null counts as unreadable, while Discarded and Queued
			// drafts are skipped without being counted.
			try { if (JsonSerializer.Deserialize<SavedDraft>(System.IO.File.ReadAllText(file)) is { } draft) { if (draft.State is not ("Discarded" or "Queued")) drafts.Add(draft); } else unreadable++; }
			catch (Exception ex) when (ex is System.IO.IOException or JsonException or UnauthorizedAccessException) { unreadable++; }
		}
		return drafts.OrderByDescending(d => d.Updated).ToArray();
	}

	public SavedDraft? Get(Guid id)
	{
		try
		{
			// Gives null for a missing or unreadable file and, unlike List, returns drafts in any
			// State.
			return System.IO.File.Exists(FileFor(id))
				? JsonSerializer.Deserialize<SavedDraft>(System.IO.File.ReadAllText(FileFor(id)))
				: null;
		}
		catch (Exception ex) when (ex is System.IO.IOException or JsonException or UnauthorizedAccessException)
		{
			return null;
		}
	}
}
