namespace DesktopMail.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

/// <summary>The offered update.</summary>
/// <param name="Build">Internal build number; ordering across versions.</param>
/// <param name="Version">Shown version, e.g. "0.4.1".</param>
/// <param name="Updater">File name of the per-user updater relative to the feed address.</param>
/// <param name="Sha256">Hex checksum of the updater.</param>
/// <param name="Bytes">Size of the updater.</param>
/// <param name="Notes">What is new, in the installer's own words.</param>
/// <param name="Keep">Paths of files that may not have changed, and their expected checksums.</param>
public sealed record UpdateInfo(
    int Build, string Version, string Updater, string Sha256, long Bytes,
    IReadOnlyList<string> Notes, IReadOnlyDictionary<string, string> Keep);

/// <summary>
/// Update off the feed: read it, fetch an updated copy of the installer itself,
/// check it, and hand to it. The feed address is part of the running program.
/// The checksum protects against a damaged or interrupted copy, not against
/// whoever may write the feed.
/// </summary>
public static class AppUpdate {
    public static readonly Uri Feed = FeedFor(Environment.Is64BitProcess);

    internal static Uri FeedFor(bool is64Bit)
        => new("https://updates.example/desktop/" + (is64Bit ? "win64" : "win32") + "/update.json");
    /// <summary>
    /// 100 MiB, which is 104,857,600 bytes.
    /// </summary>
    public const long MaxUpdaterBytes = 100L * 1024 * 1024;
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Quatevik";
    internal const string LaunchArguments = "/RELAUNCH";

    /// <summary>Where the updater is downloaded — not the install directory.</summary>
    public static string DownloadFolder =>
        Path.Combine(AppIdentity.LocalRoot, "Updates");

    public static UpdateInfo Parse(string json) {
        // The depth limit rejects deeply nested input before any property is read.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
        var root = doc.RootElement;
        var build = root.GetProperty("build").GetInt32();
        var version = root.GetProperty("version").GetString() ?? "";
        var updater = root.GetProperty("updater").GetString() ?? "";
        // Checksums are uppercased because Convert.ToHexString yields uppercase and the
        // comparisons in Mismatches and DownloadAsync are ordinal.
        var sha = (root.GetProperty("sha256").GetString() ?? "").ToUpperInvariant();
        var bytes = root.GetProperty("bytes").GetInt64();
        if (build < 1 || version.Length is 0 or > 80)
            throw new InvalidDataException("The update description has no valid build.");
        // The name is resolved against the feed address, so it must be a bare file name: a slash,
        // colon, "..", "?", "#" or "%" could change the path, scheme, query or escaping of the
        // download address.
        if (updater.Length is 0 or > 120 || updater.IndexOfAny(['/', '\\', ':', '?', '#', '%']) >= 0 ||
            updater.Contains("..") || !updater.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update description names an unexpected file.");
        if (!IsSha256(sha)) throw new InvalidDataException("The update description has no valid checksum.");
        if (bytes is < 1 or > MaxUpdaterBytes)
            throw new InvalidDataException("The update file size is not plausible.");
        // Notes are optional. Empty strings are dropped and at most 20 are kept.
        var notes = root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array
            ? n.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).Take(20).ToArray()
            : [];
        // Keys ignore case, so names differing only in case collapse into one entry, and the later
        // one wins.
        var keep = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in root.GetProperty("keep").EnumerateObject()) {
            // Entries may use either slash. Rooted paths and empty, "." or ".." segments are
            // refused, so Path.Combine in Mismatches stays under the install folder; "a//b" is
            // refused for its empty segment.
            var path = k.Name.Replace('/', '\\');
            var value = (k.Value.GetString() ?? "").ToUpperInvariant();
            if (path.Length == 0 || Path.IsPathRooted(path) || path.Split('\\').Any(s => s is "" or "." or "..") || !IsSha256(value))
                throw new InvalidDataException("The update description lists an unexpected file: " + k.Name);
            keep[path] = value;
        }
        return new UpdateInfo(build, version, updater, sha, bytes, notes, keep);
    }

    private static bool IsSha256(string s) => s.Length == 64 && s.All(Uri.IsHexDigit);

    /// <summary>Read the feed and tell whether something newer is offered.</summary>
    /// <param name="feed">Address of another feed; the built-in one when null.</param>
    public static async Task<UpdateInfo?> CheckAsync(HttpClient http, int currentBuild, CancellationToken ct, Uri? feed = null) {
        using var reply = await http.GetAsync(feed ?? Feed, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        reply.EnsureSuccessStatusCode();
        // An announced length above 4,000,000 bytes is refused before the body is read.
        if (reply.Content.Headers.ContentLength > 4_000_000)
            throw new InvalidDataException("The update description is too large.");
        var info = Parse(await reply.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Only a strictly higher build counts as newer, so an equal build yields null.
        return info.Build > currentBuild ? info : null;
    }

    /// <summary>
    /// Differences between what the offered update says the installation
    /// should look like and what the actual installation shows. Empty when the
    /// older files match; otherwise the names of those that are missing,
    /// unreadable or differ.
    /// </summary>
    public static IReadOnlyList<string> Mismatches(UpdateInfo info, string installDirectory) {
        var bad = new List<string>();
        foreach (var (path, sha256) in info.Keep) {
            var real = Path.Combine(installDirectory, path);
            try {
                // A missing or unreadable file is reported as a mismatch instead of throwing.
                if (!File.Exists(real)) { bad.Add(path); continue; }
                using var f = File.OpenRead(real);
                if (Convert.ToHexString(SHA256.HashData(f)) != sha256) bad.Add(path);
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { bad.Add(path); }
        }
        return bad;
    }

    /// <summary>
    /// Fetch the updater, check it, keep it. The file is kept under its final
    /// name only when its size and checksum match. Earlier downloads in the
    /// folder are removed first.
    /// </summary>
    /// <param name="feed">Address of another feed; the built-in one when null.</param>
    public static async Task<string> DownloadAsync(
        HttpClient http, UpdateInfo info, string folder, IProgress<double>? progress,
        CancellationToken ct, Uri? feed = null) {
        Directory.CreateDirectory(folder);
        // The pattern also matches ".partial" leftovers from failed downloads. Files that cannot
        // be deleted, for example while in use, are left behind.
        foreach (var old in Directory.EnumerateFiles(folder, "Quatevik-Update-*.exe*"))
            try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var target = Path.Combine(folder, $"Quatevik-Update-build{info.Build}.exe");
        // Bytes go to a ".partial" file, so the final name appears only after the size and
        // checksum pass.
        var partial = target + ".partial";
        using (var reply = await http.GetAsync(new Uri(feed ?? Feed, info.Updater),
                   HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false)) {
            reply.EnsureSuccessStatusCode();
            await using var source = await reply.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) {
                total += read;
                // The check runs before the write, so no bytes beyond the announced size reach the
                // disk.
                if (total > info.Bytes)
                    throw new InvalidDataException("The update file is larger than announced; it was not installed.");
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // The fraction runs from 0 to 1; for example, 40,960 of 81,920 bytes reports 0.5.
                progress?.Report(total / (double)info.Bytes);
            }
            // A stream that ends early is refused as well. Its partial file stays until the next
            // download clears the folder.
            if (total != info.Bytes)
                throw new InvalidDataException("The update file is incomplete; it was not installed. Try again later.");
        }
        // The hash is taken only after the write stream has been disposed, so every written byte
        // is on disk.
        string actual;
        await using (var f = File.OpenRead(partial))
            actual = Convert.ToHexString(SHA256.HashData(f));
        if (actual != info.Sha256) {
            File.Delete(partial);
            throw new InvalidDataException("The update file's checksum does not match; it was not installed. Try again later.");
        }
        File.Move(partial, target, true);
        return target;
    }

    /// <summary>
    /// Where this program lives, when it is a per-user installation made with
    /// Quatevik Setup — the only kind the updater handles. A portable copy, an
    /// 0.3-era installation, or one whose registration does not point at the
    /// running file is refused.
    /// </summary>
    public static string? InstalledDirectory(out string reason) {
        // Trailing backslashes are trimmed on both this path and the registered one, so the two
        // compare equal.
        var here = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
        // The trailing backslash keeps the prefix check to whole folder names.
        var root = Path.GetFullPath(TaskbarPin.ProgramsRoot).TrimEnd('\\') + "\\";
        string? registered = null;
        try {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            registered = (key?.GetValue("InstallLocation") as string)?.TrimEnd('\\');
        } catch (Exception e) when (e is System.Security.SecurityException or IOException or UnauthorizedAccessException) { }
        // The installation must sit under the programs root, and a folder there whose name starts
        // with "0.3" is refused.
        if (!(here + "\\").StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
            here[root.Length..].StartsWith("0.3", StringComparison.OrdinalIgnoreCase)) {
            reason = "This copy of Quatevik was not installed with Quatevik Setup, so it cannot update itself.";
            return null;
        }
        // The registered location must be the running folder itself, compared without regard to
        // case.
        if (registered == null || !registered.Equals(here, StringComparison.OrdinalIgnoreCase)) {
            reason = "Windows lists a different Quatevik installation than the one running. Use the full installer.";
            return null;
        }
        reason = "";
        return here;
    }

    /// <summary>Starts the updater apart from this process, with its folder as its own.</summary>
    public static Process Launch(string updater) => Process.Start(new ProcessStartInfo(updater, LaunchArguments) {
        UseShellExecute = false,
        WorkingDirectory = Path.GetDirectoryName(updater)!
    })!;
}
