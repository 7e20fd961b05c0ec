using System.Linq;

namespace DesktopMail.Core;

/// <summary>
/// One draft in the Drafts library, whether it lives on this computer as a
/// local draft or on the server in the Drafts folder.
/// </summary>
public sealed record DraftListItem(
	string Source,
	SavedDraft? Local,
	MailRow? Server,
	string RecipientLabel,
	string SubjectLabel,
	string PreviewLine,
	DateTimeOffset Updated,
	bool HasAttachments)
{
	/// <summary>
	/// Exactly one of Local and Server is set: FromLocal fills Local, FromServer fills Server.
	/// </summary>
	public bool IsLocal => Local is not null;

	/// <summary>
	/// A local draft left in the "Sending" state may or may not have gone out, so it is flagged for
	/// the user to check instead of showing its source.
	/// </summary>
	public string State => Local?.State == "Sending" ? "Check delivery" : Source;

	public string DateGroup => new MailRow { DateUtc = Updated.ToString("O") }.DateGroup;

	public static DraftListItem FromLocal(SavedDraft draft)
	{
		return new DraftListItem(
			"On this computer",
			draft,
			null,
			draft.RecipientLabel,
			draft.SubjectLabel,
			draft.PreviewLine,
			draft.Updated,
			draft.HasAttachments);
	}

	public static DraftListItem FromServer(MailRow row)
	{
		// An unparsable or missing server date leaves Updated at DateTimeOffset.MinValue, so such
		// drafts sort last.
		DateTimeOffset.TryParse(row.DateUtc, out var updated);
		var recipient = string.IsNullOrWhiteSpace(row.To) ? "(No recipients)" : row.To;
		return new DraftListItem(
			"On server",
			null,
			row,
			recipient,
			string.IsNullOrWhiteSpace(row.Subject) ? "(No subject)" : row.Subject,
			row.PreviewLine,
			updated,
			row.HasAttachments);
	}

	/// Newest first across both sources.
	public static IReadOnlyList<DraftListItem> Combine(
		IEnumerable<SavedDraft> local,
		IEnumerable<MailRow> server)
	{
		// OrderByDescending is a stable sort, so items with equal times keep local drafts ahead of
		// server ones.
		return local.Select(FromLocal)
			.Concat(server.Select(FromServer))
			.OrderByDescending(d => d.Updated)
			.ToArray();
	}
}
