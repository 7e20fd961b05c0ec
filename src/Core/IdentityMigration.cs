/*
 * Copies settings from an old application-data root into a new one, working in a staging folder.
 * JSON files in the staging copy have their paths to the old local mail root rewritten to the new
 * one. A marker file is added before the staging folder is moved or merged into place, and the old
 * root is never written. Run returns true only when it performs this copy.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace DesktopMail.Core;

/// <summary>Creates the new Triosync roots from an existing installation without changing the original.</summary>
public static class IdentityMigration
{
    public const string MarkerName = "migrated-from-TriosyncClaude.txt";

    public static bool Run(string? appData = null, string? localAppData = null)
    {
        appData ??= Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        localAppData ??= Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var oldRoot = Path.Combine(appData, "TriosyncClaude");
        var newRoot = Path.Combine(appData, "Triosync");
        // Nothing to migrate without old settings or accounts.
        if (!File.Exists(Path.Combine(oldRoot, "settings.json")) && !Directory.Exists(Path.Combine(oldRoot, "Accounts"))) return false;
        // Any existing setup or marker in the new root stops the migration, so it happens at most
        // once.
        if (File.Exists(Path.Combine(newRoot, "settings.json")) || Directory.Exists(Path.Combine(newRoot, "Accounts")) || File.Exists(Path.Combine(newRoot, MarkerName))) return false;

        string staging = newRoot + ".migrating";
        // A leftover staging folder from an interrupted run is discarded first.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Copy(oldRoot, staging);
        string oldMailRoot = Path.Combine(localAppData, "TriosyncClaude"), newMailRoot = Path.Combine(localAppData, "Triosync");
        foreach (var file in Directory.EnumerateFiles(staging, "*.json", SearchOption.AllDirectories))
        {
            string text = File.ReadAllText(file), rewritten = RewriteRoot(text, oldMailRoot, newMailRoot);
            if (rewritten != text) File.WriteAllText(file, rewritten);
        }
        File.WriteAllText(Path.Combine(staging, MarkerName), $"Settings copied from {oldRoot} on {DateTime.Now:yyyy-MM-dd HH:mm}. Mail downloads into {Path.Combine(newMailRoot, "Data")}. The previous folders were not changed.");
        // Directory.Move fails when the target exists, so an existing new root gets a merge copy
        // instead.
        if (Directory.Exists(newRoot)) { Copy(staging, newRoot); Directory.Delete(staging, true); }
        else Directory.Move(staging, newRoot);
        return true;
    }

    // Replace only old mail paths (including JSON escaped backslashes), not every customer domain.
    internal static string RewriteRoot(string json, string oldRoot, string newRoot)
    {
        // The old path must be followed by an escaped backslash or a closing quote. With an old
        // root of C:\L\Old, "C:\\L\\Old\\Data" matches but "C:\\L\\OldBackup" does not.
        string pattern = Regex.Escape(JsonEscape(oldRoot)) + @"(?=\\\\|"")";
        // Dollar signs are doubled so Regex.Replace treats them as text, not group references.
        string replacement = JsonEscape(newRoot).Replace("$", "$$");
        return Regex.Replace(json, pattern, replacement, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Recreates the directory tree, then copies every file except .tmp ones, overwriting existing
    /// files.
    /// </summary>
    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string dir in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, dir)));
        foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            if (!file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)), true);
    }

    /// <summary>
    /// Gives the path's form inside a JSON string, where each backslash is doubled.
    /// </summary>
    internal static string JsonEscape(string path) => path.Replace(@"\", @"\\");
}
