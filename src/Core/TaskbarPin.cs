/*
 * Rewrites taskbar pin shortcuts that target a different installed Triosync.exe so they point at
 * the running executable. RepairInBackground runs Repair on a thread-pool task with the current
 * process path and swallows IO, access, COM and binder errors. Repair opens each .lnk through the
 * WScript.Shell COM object, asks ShouldRetarget about its target, and counts the shortcuts it
 * saves.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace DesktopMail.Core;

// The taskbar-pinned shortcut targets one numbered install folder. Repair points
// such pins at the running installed copy when they target another install.
public static class TaskbarPin
{
    public static string PinnedFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");

    public static string ProgramsRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Triosync");

    // Retargets a pin only when its target is an installed Triosync.exe under the
    // programs root, not a 0.3.x install, and not already the running copy.
    public static bool ShouldRetarget(string? target, string current, string programsRoot)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        // The trailing backslash makes the prefix test match only paths inside the root, so a
        // sibling folder such as Programs\Triosync2 does not pass.
        string root = Path.GetFullPath(programsRoot).TrimEnd('\\') + '\\';
        string full;
        try { full = Path.GetFullPath(target); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(full).Equals("Triosync.exe", StringComparison.OrdinalIgnoreCase))
            return false;
        // The text after the root begins with the install folder name, so a target like
        // Triosync\0.3.1\Triosync.exe is left alone.
        if (full[root.Length..].StartsWith("0.3", StringComparison.OrdinalIgnoreCase)) return false;
        return !full.Equals(Path.GetFullPath(current), StringComparison.OrdinalIgnoreCase);
    }

    public static int Repair(string pinnedFolder, string current, string programsRoot)
    {
        if (!Directory.Exists(pinnedFolder) || !File.Exists(current)) return 0;
        if (!Path.GetFullPath(current).StartsWith(
                Path.GetFullPath(programsRoot).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
            return 0; // a dev run: never point the pin at the non-installed path
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null) return 0;
        dynamic shell = Activator.CreateInstance(shellType)!;
        int fixedCount = 0;
        try
        {
            foreach (var lnk in Directory.EnumerateFiles(pinnedFolder, "*.lnk"))
            {
                dynamic sc = shell.CreateShortcut(lnk);
                // The shortcut and shell objects are released in finally blocks, so COM references
                // are not held when a shortcut throws.
                try
                {
                    if (!ShouldRetarget((string)sc.TargetPath, current, programsRoot)) continue;
                    sc.TargetPath = current;
                    sc.WorkingDirectory = Path.GetDirectoryName(current);
                    // The ",0" suffix selects the first icon stored in the executable.
                    sc.IconLocation = current + ",0";
                    sc.Save();
                    fixedCount++;
                }
                finally { Marshal.FinalReleaseComObject(sc); }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        return fixedCount;
    }

    public static void RepairInBackground()
        => _ = Task.Run(() =>
        {
            // An unknown process path becomes an empty string, which fails the File.Exists check
            // in Repair, so nothing is changed.
            try { Repair(PinnedFolder, Environment.ProcessPath ?? "", ProgramsRoot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or COMException or InvalidOperationException
                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        });
}
