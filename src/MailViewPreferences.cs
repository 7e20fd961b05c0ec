using System.IO;
using System.Text.Json;
using DesktopMail.Core;

namespace DesktopMail;

// Which folder-pane view modes the user last chose.
public sealed record MailViewPreferences(bool Conversations = false, bool FocusedInbox = false, int Version = 0)
{
	internal const int CurrentVersion = 2;

	// Tests redirect the file here; production leaves it null and the real path applies.
	internal static string? PathOverride;

	/// <summary>
	/// TestDirectory, when set, takes precedence over the config directory.
	/// </summary>
	private static string FilePath => PathOverride
		?? Path.Combine(SettingsStore.TestDirectory ?? Paths.ConfigDirectory, "mail-view.json");

	public static MailViewPreferences Load()
	{
		try
		{
			if (!File.Exists(FilePath)) return new MailViewPreferences(false, false, CurrentVersion);
			// A JSON null literal yields version 0, which the check below then replaces with
			// defaults.
			MailViewPreferences p = JsonSerializer.Deserialize<MailViewPreferences>(File.ReadAllText(FilePath)) ?? new MailViewPreferences(false, false);
			// A file written before CurrentVersion is discarded whole, so older saved choices
			// reset to defaults rather than being carried over.
			return p.Version >= CurrentVersion ? p : new MailViewPreferences(false, false, CurrentVersion);
		}
		catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
		{
			// Unreadable → the defaults, not a crash.
			return new MailViewPreferences(false, false, CurrentVersion);
		}
	}

	public void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
		// Write-then-rename: a crash mid-write can't leave a truncated file that falls back to defaults.
		File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this with { Version = CurrentVersion }));
		File.Move(FilePath + ".tmp", FilePath, overwrite: true);
	}
}
