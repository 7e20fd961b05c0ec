/*
 * Stores the reader window's position, size and maximized state as a JSON record. Load returns
 * null when the file is missing, unreadable or holds unusable numbers. Save writes through a
 * temporary file and silently ignores IO and permission errors. OnScreen checks whether the saved
 * bounds would be visibly placed on the current virtual desktop.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>Persisted window bounds for the message reader.</summary>
internal sealed record MessageWindowPlacement(double Left, double Top, double Width, double Height, bool Maximized)
{
    internal static string? FileOverride;
    /// <summary>
    /// Path resolution order: the explicit override first, then the settings test directory, then
    /// the normal config directory.
    /// </summary>
    private static string FilePath => FileOverride ?? Path.Combine(SettingsStore.TestDirectory ?? Paths.ConfigDirectory, "message-window.json");

    internal static MessageWindowPlacement? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var item = JsonSerializer.Deserialize<MessageWindowPlacement>(File.ReadAllText(FilePath));
            // Rejects NaN or infinite coordinates and non-positive sizes. For example, a stored
            // Width of 0 yields null, and the caller receives no placement.
            return item is not null && new[] { item.Left, item.Top, item.Width, item.Height }.All(double.IsFinite) && item.Width > 0 && item.Height > 0 ? item : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    internal void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writing to a .tmp file and then moving it over the target with overwrite keeps a
            // failed write from leaving a half-written placement file.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(this));
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    internal bool OnScreen()
    {
        var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var intersection = Rect.Intersect(screen, new Rect(Left, Top, Width, Height));
        // At least 200×120 of the window must overlap the virtual screen, or the whole window if
        // it is smaller; a 150-wide window needs all 150 visible. Top may sit at most 4 units
        // above the screen's top edge.
        return !intersection.IsEmpty && intersection.Width >= Math.Min(200, Width) && intersection.Height >= Math.Min(120, Height) && Top >= screen.Top - 4;
    }
}
