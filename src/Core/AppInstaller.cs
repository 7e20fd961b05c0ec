/*
 * Copies the running program's folder into a new, uniquely named version folder under the user's
 * local application data. It then points a Start menu shortcut, and optionally a desktop shortcut,
 * at the copied executable. InstallForCurrentUser picks the destination and calls
 * CopyDistribution. It then writes the .lnk files through the WScript.Shell COM object.
 * CopyDistribution refuses overlapping folders, an existing destination, or a source without the
 * executable before it writes anything.
 */
namespace DesktopMail.Core;

using System;
using System.IO;

/// <summary>Installs the running distribution beside other versions and points Windows shortcuts at it.</summary>
public static class AppInstaller {
    public static string CopyDistribution(string source, string destination) {
        // Appending one separator makes the prefix test compare whole folder names, so C:\App\ and
        // C:\App2\ are not mistaken for nesting.
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        destination = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (source.StartsWith(destination, StringComparison.OrdinalIgnoreCase) ||
            destination.StartsWith(source, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Install destination must be separate from the distribution.");
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Install into a new version folder.");
        if (!File.Exists(Path.Combine(source, "Quatevik.exe")))
            throw new FileNotFoundException("The distribution has no Quatevik.exe.");
        Directory.CreateDirectory(destination);
        // Reparse points are skipped, so linked folders are neither followed nor copied.
        foreach (var file in Directory.EnumerateFiles(
            source,
            "*",
            new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint })) {
            var target = ArchiveBackup.Within(
                destination,
                Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The destination was created fresh, so a name clash here throws instead of
            // overwriting.
            File.Copy(file, target, false);
        }
        return Path.Combine(destination, "Quatevik.exe");
    }

    public static string InstallForCurrentUser(bool desktop) {
        var destination = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Quatevik", "Versions",
                           DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        // Files are copied before the shortcut service is checked, so the error below reports
        // where they went.
        var executable = CopyDistribution(AppContext.BaseDirectory, destination);
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ??
            throw new InvalidOperationException(
                "Windows shortcut service is unavailable. Application files were copied to " + destination);
        dynamic shell = Activator.CreateInstance(shellType)!;
        void Shortcut(string folder) {
            Directory.CreateDirectory(folder);
            dynamic link = shell.CreateShortcut(Path.Combine(folder, "Quatevik.lnk"));
            link.TargetPath = executable;
            link.WorkingDirectory = destination;
            link.Save();
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
        }

        try {
            Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            if (desktop) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        } finally {
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
        return destination;
    }
}
