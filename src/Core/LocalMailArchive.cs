/*
 * Imports a PST file into a folder of EML files with JSON receipts and a search index, and can
 * rebuild that index from the saved files alone. Create derives the destination folder from the
 * source path and a size-and-timestamp fingerprint, writes archive.json once, and opens the
 * archive. ImportAsync walks the PST folder tree on a dedicated thread and writes each message as
 * EML beside a receipt holding its SHA-256, then indexes it; running it again resumes by verifying
 * files already saved instead of rewriting them. Import, re-index and rename all take the
 * one-permit _operation semaphore and hold operation.lock open with FileShare.None, so they
 * exclude each other, and every MailIndex call is serialized through _indexGate.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MimeKit;
using XstReader;
namespace DesktopMail.Core;
public sealed class LocalMailArchive {
    public static string DefaultRoot => Path.Combine(Paths.DefaultDataDirectory, "Local Mail");
    public MessageStorage Storage { get; }
    public string Root => Storage.Root;
    public LocalMailInfo Info { get; private set; }
    public string ReportPath => Path.Combine(Root, "import-report.txt");
    private string InfoPath => Path.Combine(Root, "archive.json");
    /// <summary>
    /// Serializes MailIndex use between import, queries, counts and the final index swap in
    /// re-index.
    /// </summary>
    private readonly object _indexGate = new();
    /// <summary>
    /// One permit, always taken with Wait(0), so a second import, re-index or rename fails at once
    /// instead of queueing; each holder releases it in a finally.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1);
    public LocalMailArchive(string root) {
        Storage = new MessageStorage(root);
        // A missing archive.json makes ReadAllText throw, and a file holding JSON null becomes
        // InvalidDataException, so a constructed archive always has Info.
        Info = JsonSerializer.Deserialize<LocalMailInfo>(File.ReadAllText(InfoPath)) ?? throw new InvalidDataException("Local Mail archive information is missing.");
    }
    /// <summary>
    /// With no root, both the current and legacy data directories are scanned; a subfolder
    /// qualifies only with archive.json and without the hidden-from-sidebar marker, and duplicates
    /// are dropped case-insensitively.
    /// </summary>
    public static IEnumerable<string> List(string? root = null) {
        return (root == null ? new[] { DefaultRoot, Path.Combine(Paths.LegacyDataDirectory, "Local Mail") } : new[] { root })
            .Where(Directory.Exists).SelectMany(Directory.EnumerateDirectories).Where(p => File.Exists(Path.Combine(p, "archive.json")) && !File.Exists(Path.Combine(p, "hidden-from-sidebar")))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    /// <summary>
    /// Only a marker file is written, so messages and index stay. Create calls ShowInSidebar, so
    /// importing the same unchanged PST reaches the same folder and removes the marker.
    /// </summary>
    public void HideFromSidebar() => File.WriteAllText(Path.Combine(Root, "hidden-from-sidebar"), "Mail files retained. Import the same original PST to show this archive again.");
    public void ShowInSidebar() { string marker = Path.Combine(Root, "hidden-from-sidebar"); if (File.Exists(marker)) File.Delete(marker); }
    /// <summary>
    /// A 1,048,576-byte file yields "1048576:" followed by its last-write and creation tick counts.
    /// A change to the size or to either timestamp changes the string.
    /// </summary>
    public static string Fingerprint(string source) { var i = new FileInfo(source); return $"{i.Length}:{i.LastWriteTimeUtc.Ticks}:{i.CreationTimeUtc.Ticks}"; }
    public static string DestinationFor(string source, string? root = null) {
        source = Path.GetFullPath(source);
        if (!File.Exists(source) || !source.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose an existing PST file.");
        // The first 24 hex characters of SHA-256 over the upper-cased full path, a newline and the
        // fingerprint. Path case does not change the id, but a modified PST maps to a new folder.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source.ToUpperInvariant() + "\n" + Fingerprint(source)))).Substring(0, 24);
        string legacy = Path.Combine(Paths.LegacyDataDirectory, "Local Mail", id);
        // An existing legacy archive with the same id is reused only when no root was given.
        return root == null && File.Exists(Path.Combine(legacy, "archive.json")) ? legacy : Path.Combine(root ?? DefaultRoot, id);
    }
    /// <summary>
    /// The length check applies after trimming, and char.IsControl also rejects line breaks and
    /// tabs.
    /// </summary>
    public static string ValidateName(string name) { name = name.Trim(); if (name.Length == 0 || name.Length > 100 || name.Any(char.IsControl)) throw new ArgumentException("Enter a name of 1–100 characters without line breaks or control characters."); return name; }
    /// <summary>
    /// Re-reads archive.json instead of using Info, so a folder list written by an import is kept
    /// and only Name changes; Info is updated only after the file is replaced.
    /// </summary>
    public void Rename(string name) { name = ValidateName(name); if (!_operation.Wait(0)) throw new InvalidOperationException("Wait for import or re-indexing to finish before renaming this archive."); try { using var lockStream = new FileStream(Path.Combine(Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); var updated = (JsonSerializer.Deserialize<LocalMailInfo>(File.ReadAllText(InfoPath)) ?? throw new InvalidDataException("Archive information is missing.")) with { Name = name }; AtomicJson(InfoPath, updated); Info = updated; } finally { _operation.Release(); } }
    public static LocalMailArchive Create(string source, string? root = null) {
        source = Path.GetFullPath(source);
        if (!File.Exists(source) || !source.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)) throw new IOException("Choose an existing PST file.");
        string fingerprint = Fingerprint(source);
        string destination = DestinationFor(source, root);
        Directory.CreateDirectory(destination);
        string infoPath = Path.Combine(destination, "archive.json");
        // Written only when absent, so re-creating an existing archive keeps its name and folder
        // list; folders stay empty until the first import.
        if (!File.Exists(infoPath)) AtomicJson(infoPath, new LocalMailInfo(Path.GetFileNameWithoutExtension(source), source, fingerprint, Array.Empty<LocalMailFolder>()));
        var archive = new LocalMailArchive(destination); archive.ShowInSidebar(); return archive;
    }
    /// <summary>
    /// The JSON goes to a uniquely named .partial file, is flushed to disk, then moved over the
    /// target, so the target is only ever replaced by a complete file; the finally removes the temp
    /// file if the move did not happen.
    /// </summary>
    private static void AtomicJson<T>(string path, T value) { string temp = path + "." + Guid.NewGuid().ToString("N") + ".partial"; try { using (var s = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, value); s.Flush(true); } File.Move(temp, path, true); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    /// <summary>
    /// A new MailIndex is opened on each call; a null path uses the storage's own index, while
    /// re-index passes a separate file.
    /// </summary>
    private MailIndex Index(string? path = null) => new(Storage, path, false);
    /// <summary>
    /// Offset 0 and a limit of int.MaxValue return every match in a single list.
    /// </summary>
    public IReadOnlyList<MailRow> Query(string folder, string search = "", string field = "All", bool allFolders = false) { lock (_indexGate) return Index().GetMessages(folder, "1", search, 0, int.MaxValue, "All", field, "Date", false, allFolders, null, ""); }
    public IReadOnlyList<FolderRow> Counts() { lock (_indexGate) return Index().ListFolders(); }
    public Task<LocalMailResult> ImportAsync(IProgress<LocalMailProgress>? progress, CancellationToken token) {
        // The complete read-only import, including its folder enumeration, runs on an STA thread.
        return OnSta(() => Import(progress, token));
    }
    /// <summary>
    /// Runs the action on a new background thread, set to STA only on Windows. Results, exceptions
    /// and cancellation reach the task, and RunContinuationsAsynchronously keeps awaiting code from
    /// continuing on this thread.
    /// </summary>
    private static Task<T> OnSta<T>(Func<T> action) {
        var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => {
            try { source.SetResult(action()); }
            catch (OperationCanceledException ex) { source.SetCanceled(ex.CancellationToken); }
            catch (Exception ex) { source.SetException(ex); }
        }) { IsBackground = true, Name = "Quatevik Local Mail import" };
        if (OperatingSystem.IsWindows()) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return source.Task;
    }
    /// <summary>
    /// Lets a using block close the reader through PstReaderLifetime.Close.
    /// </summary>
    private sealed class PstImportFile : IDisposable {
        public PstImportFile(string path) => File = new XstFile(path);
        public XstFile File { get; }
        public void Dispose() => PstReaderLifetime.Close(File);
    }
    private LocalMailResult Import(IProgress<LocalMailProgress>? progress, CancellationToken token) {
        if (!_operation.Wait(0)) throw new InvalidOperationException("An import or re-index is already running for this archive.");
        var folders = new List<(XstFolder Folder, LocalMailFolder Description)>();
        try {
            using var lockStream = new FileStream(Path.Combine(Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            // Stops before any write when the PST's size or timestamps differ from those recorded
            // when the archive was created.
            if (Fingerprint(Info.Source) != Info.Fingerprint) throw new IOException("The PST has changed since this import began. Import it again as a new archive; the existing local mail is retained.");
            using var pst = new PstImportFile(Info.Source);
            var file = pst.File;
            // Collect flattens the tree depth-first, parents before children, giving each child
            // its parent's Key.
            Collect(PstMailFolders.Read(file.RootFolder), null);
            // The folder list is saved before any message is copied, so a later re-index can
            // create every folder even after an interrupted import.
            Info = Info with { Folders = folders.Select(f => f.Description).ToArray() }; AtomicJson(InfoPath, Info);
            // The report is appended with AutoFlush, so earlier runs stay in it and each line
            // reaches the file as it is written.
            using var report = new StreamWriter(ReportPath, append: true, Encoding.UTF8) { AutoFlush = true };
            report.WriteLine($"{DateTimeOffset.Now:O} Import/resume started.");
            int imported = 0, exists = 0, errors = 0;
            var heartbeat = Stopwatch.StartNew();
            MailIndex setup; lock (_indexGate) setup = Index();
            lock (_indexGate) foreach (var item in folders) setup.EnsureFolderIfMissing(item.Description.Key, "1");
            report.WriteLine("Detected mail folders: " + string.Join(", ", folders.Select(f => f.Description.Name)));
            progress?.Report(new LocalMailProgress($"Folders ready: {folders.Count:N0} mail folders. Messages import one folder at a time.", 0, 0, 0));
            int folderNumber = 0;
            foreach (var item in folders) {
                token.ThrowIfCancellationRequested();
                lock (_indexGate) setup.EnsureFolderIfMissing(item.Description.Key, "1");
                // UIDs already in the index for this folder; those messages are not indexed again.
                HashSet<uint> known = new(); lock (_indexGate) known = setup.KnownUids(item.Description.Key, "1");
                uint itemNumber = 0;
                folderNumber++;
                string folderStatus = $"Folder {folderNumber} of {folders.Count}: {item.Description.Name}";
                report.WriteLine($"Progress: {folderStatus} started.");
                progress?.Report(new LocalMailProgress($"{folderStatus} · reading messages", imported, exists, errors));
                // If enumerating a folder itself throws, the outer catch counts a single error and
                // the import moves on to the next folder.
                try { foreach (XstMessage message in item.Folder.Messages) {
                    // The UID is the message's 1-based position in this folder's enumeration, so
                    // the third message always maps to file 3 when the import resumes.
                    token.ThrowIfCancellationRequested(); uint uid = ++itemNumber; string output = Storage.FileFor(item.Description.Key, "1", uid);
                    try {
                        LocalMailReceipt? receipt;
                        // When both EML and receipt exist, the EML's hash is checked against the
                        // receipt; a mismatch is counted as an error and the file is left
                        // untouched.
                        if (File.Exists(output) && File.Exists(output + ".local.json")) { receipt = ReadReceipt(output); Verify(output, receipt); exists++; }
                        else {
                            Directory.CreateDirectory(Path.GetDirectoryName(output)!); string partial = output + ".partial";
                            try {
                                using (MimeMessage mime = PstEmlConverter.Convert(message, token)) using (var d = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) { mime.WriteTo(d, token); d.Flush(true); }
                                // The hash comes from the freshly written partial file; the date
                                // is UTC ISO 8601, or empty when the message has none.
                                receipt = new LocalMailReceipt(item.Description.Key, uid, message.IsRead, message.Date?.ToUniversalTime().ToString("O") ?? "", message.From ?? "", message.To ?? "", Hash(partial));
                                // An EML left without a receipt is accepted only if byte-identical
                                // to the new conversion; otherwise the item fails and the partial
                                // file is deleted.
                                if (File.Exists(output) && Hash(output) != receipt.Sha256) throw new IOException("Existing local EML differs; it was not overwritten.");
                                // The receipt is written before the EML is moved in, so a saved
                                // EML never lacks a receipt; when an identical EML already exists,
                                // the finally deletes the partial file.
                                AtomicJson(output + ".local.json", receipt); if (!File.Exists(output)) File.Move(partial, output); imported++;
                            } finally { if (File.Exists(partial)) File.Delete(partial); }
                        }
                        // Per-message failures are counted and logged below, while cancellation
                        // and OutOfMemoryException still end the import; the message is released
                        // either way.
                        if (!known.Contains(uid)) lock (_indexGate) IndexOne(setup, output, receipt, token);
                    } catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { errors++; report.WriteLine($"Folder {item.Description.Name}, item {uid}: {ex.GetType().Name}: {ex.Message}"); }
                    finally { PstReaderLifetime.ReleaseMessage(message); }
                    // Progress is reported for the first item overall and then at most once every
                    // 250 ms.
                    if ((imported + exists + errors) == 1 || heartbeat.ElapsedMilliseconds >= 250) {
                        progress?.Report(new LocalMailProgress($"{folderStatus} · item {uid:N0}", imported, exists, errors));
                        heartbeat.Restart();
                    }
                } }
                catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { errors++; report.WriteLine($"Folder {item.Description.Name}: {ex.GetType().Name}: {ex.Message}"); }
                report.WriteLine($"{folderStatus} checked {itemNumber:N0} items.");
                progress?.Report(new LocalMailProgress(folderStatus + " · checked", imported, exists, errors));
            }
            report.WriteLine($"Finished: {imported} imported, {exists} already saved, {errors} errors. Original PST unchanged.");
            progress?.Report(new LocalMailProgress("Import finished", imported, exists, errors));
            return new LocalMailResult(imported, exists, errors);
        } finally { _operation.Release(); }
        // Recursive; nesting depth follows the PST folder tree.
        void Collect(IEnumerable<PstMailFolders.Entry> entries, string? parent) { foreach (var entry in entries) { var description = new LocalMailFolder(entry.Folder.Path, entry.Folder.DisplayName, parent); folders.Add((entry.Folder, description)); Collect(entry.Children, description.Key); } }
    }
    /// <summary>
    /// Convert.ToHexString yields upper-case hex, the same form stored in receipts, so plain string
    /// comparison works.
    /// </summary>
    private static string Hash(string file) { using var stream = File.OpenRead(file); return Convert.ToHexString(SHA256.HashData(stream)); }
    private static LocalMailReceipt ReadReceipt(string file) => JsonSerializer.Deserialize<LocalMailReceipt>(File.ReadAllText(file + ".local.json")) ?? throw new InvalidDataException("Missing local message receipt.");
    private static void Verify(string file, LocalMailReceipt receipt) { if (Hash(file) != receipt.Sha256) throw new InvalidDataException("Local EML checksum differs from its import receipt. The file was not changed."); }
    /// <summary>
    /// Blocks on the asynchronous indexing call, which is needed because callers hold _indexGate or
    /// run on the import thread; ApplyLocalState runs only once the message is in the index.
    /// </summary>
    private static void IndexOne(MailIndex index, string file, LocalMailReceipt receipt, CancellationToken token) {
        index.EnsureFolderIfMissing(receipt.Folder, "1");
        index.IndexMessageAsync(new MessageManifest(receipt.Folder, "1", receipt.Uid, receipt.Sha256, new FileInfo(file).Length, "converted-pst"), file, token).GetAwaiter().GetResult();
        index.ApplyLocalState(receipt);
    }
    /// <summary>
    /// Builds a new index beside the live one and swaps it in only after every EML is verified, so
    /// a missing receipt or checksum mismatch aborts the rebuild and leaves the old index in place.
    /// </summary>
    public Task<LocalMailResult> ReindexAsync(IProgress<LocalMailProgress>? progress, CancellationToken token) => Task.Run(() => {
        if (!_operation.Wait(0)) throw new InvalidOperationException("An import or re-index is already running for this archive.");
        string tempIndex = Storage.IndexPath + ".rebuild-" + Guid.NewGuid().ToString("N");
        try {
            using var lockStream = new FileStream(Path.Combine(Root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            int count = 0;
            var tempDatabase = Index(tempIndex);
            foreach (var folder in Info.Folders) tempDatabase.EnsureFolderIfMissing(folder.Key, "1");
            // Every .eml under MessagesPath counts, at any depth; with no messages directory the
            // rebuilt index holds only the empty folders.
            foreach (string file in Directory.Exists(Storage.MessagesPath) ? Directory.EnumerateFiles(Storage.MessagesPath, "*.eml", SearchOption.AllDirectories) : Array.Empty<string>()) {
                token.ThrowIfCancellationRequested();
                var receipt = ReadReceipt(file); Verify(file, receipt); IndexOne(tempDatabase, file, receipt, token);
                // Progress is reported on the first file and then every 25th.
                count++; if (count == 1 || count % 25 == 0) progress?.Report(new LocalMailProgress("Rebuilding search from local EML", count, 0, 0));
            }
            token.ThrowIfCancellationRequested(); tempDatabase.SealLocalRebuild();
            // The swap happens under _indexGate so no query opens a half-replaced file, and
            // cancellation is checked one last time before it.
            lock (_indexGate) {
                token.ThrowIfCancellationRequested();
                File.Move(tempIndex, Storage.IndexPath, true);
            }
            progress?.Report(new LocalMailProgress("Re-index complete", count, 0, 0)); return new LocalMailResult(count, 0, 0);
        } finally { foreach (var suffix in new[] { "", "-wal", "-shm" }) if (File.Exists(tempIndex + suffix)) File.Delete(tempIndex + suffix); _operation.Release(); }
    }, token);
}
