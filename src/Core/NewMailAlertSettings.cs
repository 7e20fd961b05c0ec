using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DesktopMail.Core;

/// <summary>Per-device new-mail notification choices. Off turns every alert off.</summary>
public sealed class NewMailAlertSettings
{
    /// <summary>One of <c>off</c>, <c>silent</c> or <c>sound</c>.</summary>
    [JsonIgnore]
    public string Mode => DesktopAlert && PlaySound ? "sound" : DesktopAlert ? "silent" : "off";

    /// <summary>Sets the mode.</summary>
    public void SetMode(string mode)
    {
        // Mode covers only DesktopAlert and PlaySound; FlashTaskbar is left untouched by "sound"
        // and "silent".
        switch(mode)
        {
            case "sound": DesktopAlert=true; PlaySound=true; break;
            case "silent": DesktopAlert=true; PlaySound=false; break;
            // Off also clears FlashTaskbar, so no alert of any kind remains.
            case "off": DesktopAlert=false; PlaySound=false; FlashTaskbar=false; break;
            // Unknown strings throw and leave the settings unchanged.
            default: throw new ArgumentException("Unknown alert choice: "+mode);
        }
    }

    /// <summary>Show a desktop alert when new mail arrives.</summary>
    public bool DesktopAlert { get; set; } = true;
    /// <summary>Play a sound when new mail arrives. Independent of the visual alert.</summary>
    public bool PlaySound { get; set; } = true;
    /// <summary>Flash the taskbar button when new mail arrives.</summary>
    public bool FlashTaskbar { get; set; } = true;

    public static string FilePath => Path.Combine(Paths.ConfigDirectory, "new-mail-alerts.json");

    public static NewMailAlertSettings Load(string? path = null)
    {
        try
        {
            // Mode is JsonIgnore, so only the three bool properties are stored and read back.
            var saved = JsonSerializer.Deserialize<NewMailAlertSettings>(File.ReadAllText(path ?? FilePath));
            // A file holding JSON null yields defaults with everything on.
            return saved ?? new NewMailAlertSettings();
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Missing, unreadable or corrupt files fall back to defaults without an error.
            return new NewMailAlertSettings();
        }
    }

    public void Save(string? path = null)
    {
        path ??= FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        // Written to a temp file first so the saved settings are never left half written.
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        File.Move(temp, path, true);
    }
}
