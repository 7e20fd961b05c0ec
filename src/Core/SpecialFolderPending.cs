/*
 * Keeps a crash-safe, on-disk queue of folder changes for a mail account's special folders and
 * replays them against the server. One JSON record per change moves through the states Pending,
 * Sending, Review, Complete and Cancelled. Staging calls place the message locally through
 * LocalSpecialMail. FlushAsync later sends ready records, either one at a time or in per-folder
 * batches for EWS and Kerio backends, and VerifyReviewAsync settles unconfirmed moves by asking
 * the server where each original now is. Everything is keyed by the storage root: per-root
 * semaphores and a pause stamp file in that root coordinate staging, flushing and verification.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DesktopMail.Core;

// Each change is one crash-safe message file. The original stays in this app until the server has accepted the change.
public static class SpecialFolderPending {
	/// <summary>
	/// Policy consulted by FlushAsync when the caller passes no canContinue; keyed by storage root,
	/// so a later SetIdlePolicy for the same root replaces the earlier one.
	/// </summary>
	private static readonly ConcurrentDictionary<string, Func<bool>> IdlePolicies = new();
	/// <summary>
	/// One single-slot semaphore per storage root; staging, each flush item or batch, and the
	/// verification pass all hold it while they read and rewrite records, so they never interleave
	/// on the same record.
	/// </summary>
	private static readonly ConcurrentDictionary<string, SemaphoreSlim> OperationGates = new();
	/// <summary>
	/// A single process-wide lock, so migration for different roots also runs one at a time.
	/// </summary>
	private static readonly object MigrationGate = new();

	public static void SetIdlePolicy(MessageStorage storage, Func<bool> policy) => IdlePolicies[storage.Root] = policy;

	/// <summary>
	/// Only the stamp file's existence matters; its text is never read.
	/// </summary>
	public static bool IsPaused(MessageStorage storage) => File.Exists(Path.Combine(storage.Root, "FolderMoves.paused"));

	public static void SetPaused(MessageStorage storage, bool paused) {
		var stamp = Path.Combine(storage.Root, "FolderMoves.paused");
		if (paused)
			File.WriteAllText(stamp, "Queued folder updates paused by user.");
		else if (File.Exists(stamp))
			File.Delete(stamp);
	}
	/// <summary>
	/// GetOrAdd may build a spare semaphore under a race, but every caller for a root receives the
	/// same stored instance.
	/// </summary>
	private static SemaphoreSlim OperationGate(MessageStorage storage)
		=> OperationGates.GetOrAdd(storage.Root, _ => new SemaphoreSlim(1, 1));

	/// <summary>
	/// Stages one change for a row and returns LocalSpecialMail's result, refusing rows whose
	/// earlier change is still unconfirmed or already synchronized.
	/// </summary>
	public static async Task<string> StageAsync(AccountSettings account, MailRow row, string target, bool copy, CancellationToken ct) {
		var storage = new MessageStorage(account);
		var gate = OperationGate(storage);
		await gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			PermanentFolderEmpty.CheckMove(storage, row.Folder, target);
			// Only rows in local special folders can have a queued record; server rows skip the
			// lookup.
			var state = LocalSpecialMail.IsLocal(row.Folder) ? Find(storage, row)?.State : null;
			if (state is "Review" or "Sending")
				throw new InvalidOperationException("Verify the previous server update before moving this pending item again.");
			// Read with includeCompleted also sees .completed records, so a Complete record for
			// this local copy is caught here even though Find ignores it.
			if (LocalSpecialMail.IsLocal(row.Folder) && Read(storage, true).Any(p => p.LocalFolder == row.Folder && p.LocalUid == row.Uid && p.State == "Complete"))
				throw new InvalidOperationException("This item has synchronized. Refresh the folder and select its confirmed copy.");
			return await LocalSpecialMail.TransferAsync(account, row, target, copy, ct).ConfigureAwait(false);
		} finally { gate.Release(); }
	}
	/// <summary>
	/// Same checks as StageAsync for many rows, always as a move. Each row's failure is collected
	/// and returned instead of thrown, except cancellation, which ends the loop.
	/// </summary>
	public static async Task<IReadOnlyList<(MailRow Row, Exception Error)>> StageManyAsync(AccountSettings account, IReadOnlyList<MailRow> rows, string target, IProgress<int>? progress, CancellationToken ct = default, (MessageStorage Storage, MailIndex Index)? opened = null) {
		var storage = opened?.Storage ?? new MessageStorage(account);
		// A caller that already holds storage and index passes them in, so they are not reopened
		// for every row.
		var index = opened?.Index ?? new MailIndex(storage);
		var gate = OperationGate(storage);
		var failed = new List<(MailRow, Exception)>();
		int done = 0;
		foreach (var row in rows) {
			ct.ThrowIfCancellationRequested();
			// The gate is taken per row rather than for the whole list, so a flush can run between
			// two rows of a long selection.
			await gate.WaitAsync(ct).ConfigureAwait(false);
			try {
				PermanentFolderEmpty.CheckMove(storage, row.Folder, target);
				var state = LocalSpecialMail.IsLocal(row.Folder) ? Find(storage, row)?.State : null;
				if (state is "Review" or "Sending")
					throw new InvalidOperationException("Verify the previous server update before moving this pending item again.");
				if (LocalSpecialMail.IsLocal(row.Folder) && Read(storage, true).Any(p => p.LocalFolder == row.Folder && p.LocalUid == row.Uid && p.State == "Complete"))
					throw new InvalidOperationException("This item has synchronized. Refresh the folder and select its confirmed copy.");
				await LocalSpecialMail.TransferAsync(account, row, target, false, ct, (storage, index)).ConfigureAwait(false);
			} catch (Exception ex) when (ex is not OperationCanceledException) { failed.Add((row, ex)); }
			finally { gate.Release(); }
			// Counts every attempted row, failed or not, so progress reaches rows.Count when the
			// loop finishes without cancellation.
			progress?.Report(++done);
		}
		return failed;
	}

	/// <summary>
	/// Chunk size per server call; Math.Max below turns zero or a negative value into 1. With 120
	/// ready changes to one folder, the calls carry 50, 50 and 20 messages.
	/// </summary>
	internal static int FlushBatchSize = 50;

	private static async Task FlushBatchedAsync(AccountSettings account, MailIndex index, MessageStorage storage,
		IMailBackend backend, IProgress<SyncProgress>? progress, CancellationToken ct, Func<bool>? canContinue) {
		// Only changes whose original message is confirmed on this account's server take part in a
		// batch. A server that cannot be confirmed yet stays pending and is reviewed later.
		var pending = new List<(PendingSpecialMail Item, MailRow Row)>();
		// This snapshot is used only to choose candidates; each chunk re-reads its records under
		// the gate before sending.
		foreach (var item in Read(storage)) {
			if (item.State is "Sending" or "Review") {
				progress?.Report(new SyncProgress(item.Target, 0, -1,
					"A move to this folder was interrupted and the server did not confirm it. The message is kept here; check the folder on the server before moving it again.", false, "Needs review"));
				continue;
			}
			if (item.State != "Pending") continue;
			// A pending permanent empty of either folder holds the change back without reporting
			// it.
			if (PermanentFolderEmpty.Pending(storage, item.Target) || PermanentFolderEmpty.Pending(storage, item.SourceFolder)) continue;
			if (LocalSpecialMail.Blocks(account, item.Target, index) || LocalSpecialMail.Blocks(account, item.SourceFolder, index)) continue;
			// The original must still be retained in the index; a row that resolves to a local
			// folder has not reached the server yet.
			var row = index.RetainedRow(item.SourceFolder, item.SourceValidity, item.SourceUid);
			if (row is null || LocalSpecialMail.IsLocal(row.Folder)) {
				progress?.Report(new SyncProgress(item.Target, 0, -1, "This change waits until the original message is confirmed on the server.", false, "Needs review"));
				continue;
			}
			pending.Add((item, row));
		}
		// One network problem does not hold the rest. Groups are per target folder (and copy/move),
		// and each group is worked through in batches of FlushBatchSize messages.
		foreach (var group in pending.GroupBy(r => (r.Item.Target, r.Item.Copy))) {
			foreach (var chunk in group.Chunk(Math.Max(1, FlushBatchSize))) {
				ct.ThrowIfCancellationRequested();
				// Checked before and again after waiting for the gate, because pausing or the idle
				// policy can change while waiting; return inside the try still releases the gate
				// through finally.
				if (IsPaused(storage) || canContinue?.Invoke() == false) return;
				var gate = OperationGate(storage);
				await gate.WaitAsync(ct).ConfigureAwait(false);
				try {
					if (IsPaused(storage) || canContinue?.Invoke() == false) return;
					// Drops records that were cancelled, completed or re-staged since the
					// snapshot.
					var current = chunk.Where(c => { var p = Current(storage, c.Item.Id); return p is not null && p.State == "Pending"; }).ToArray();
					if (current.Length == 0) continue;
					// Every record is marked Sending before the network call, so a crash during
					// the call leaves them as Sending, which is never resent automatically.
					foreach (var c in current) Save(storage, c.Item with { State = "Sending" });
					progress?.Report(new SyncProgress(group.Key.Target, 0, current.Length, $"Sending {current.Length:N0} folder change{(current.Length == 1 ? "" : "s")} to the server…", false, "Syncing"));
					IReadOnlyList<(MailRow Row, Exception? Error)> results;
					try { results = await backend.TransferManyAsync(account, current.Select(c => c.Row).ToArray(), group.Key.Target, group.Key.Copy, ct).ConfigureAwait(false); }
					catch (OperationCanceledException) {
						// Cancellation may have interrupted a half-done transfer, so the records
						// go to Review, not back to Pending.
						foreach (var c in current) Save(storage, c.Item with { State = "Review" });
						throw;
					} catch (Exception) {
						// A failed call does not stop the other chunks; only this chunk waits for
						// review.
						foreach (var c in current) Save(storage, c.Item with { State = "Review" });
						progress?.Report(new SyncProgress(group.Key.Target, 0, -1,
							"The server did not confirm these folder changes. The messages are kept; check the folder on the server before trying again.", false, "Needs review"));
						continue;
					}
					int saved = 0;
					foreach (var c in current) {
						// Results are matched by object identity with the rows passed in. A row
						// the backend left out gives the default tuple, whose Row is null, so it
						// goes to Review.
						var result = results.FirstOrDefault(r => ReferenceEquals(r.Row, c.Row));
						if (result.Row is not null && result.Error is null) {
							// The local copy is hidden before the record is saved as Complete, so
							// a confirmed change stops showing twice.
							index.SuppressLocally(new MailRow { Folder = c.Item.LocalFolder, UidValidity = "1", Uid = c.Item.LocalUid });
							Save(storage, c.Item with { State = "Complete" });
							saved++;
						} else
							Save(storage, c.Item with { State = "Review" });
					}
					// For example, 48 of 50 saved reports "48 of 50 folder changes saved on the
					// server", marks the report incomplete and uses the status Needs review.
					progress?.Report(new SyncProgress(group.Key.Target, saved, current.Length, saved == current.Length
						? $"{saved:N0} folder change{(saved == 1 ? "" : "s")} saved on the server."
						: $"{saved:N0} of {current.Length:N0} folder changes saved on the server; check the rest on the server.", saved == current.Length, saved == current.Length ? "Synced" : "Needs review"));
				} finally { gate.Release(); }
			}
		}
	}

	private static string Root(MessageStorage storage) => Path.Combine(storage.Root, "PendingSpecialFolders");
	/// <summary>
	/// Runs the one-time migration first, then loads active records. A .json whose .completed twin
	/// exists is skipped, which covers a crash in Save between writing the .completed file and
	/// deleting the .json. Any record that deserializes to null fails the whole read.
	/// </summary>
	public static PendingSpecialMail[] Read(MessageStorage storage, bool includeCompleted = false) {
		Migrate(storage);
		if (!Directory.Exists(Root(storage))) return [];
		IEnumerable<string> files = Directory.GetFiles(Root(storage), "*.json").Where(f => !File.Exists(Path.ChangeExtension(f, ".completed")));
		if (includeCompleted) files = files.Concat(Directory.GetFiles(Root(storage), "*.completed"));
		return files.Select(f => JsonSerializer.Deserialize<PendingSpecialMail>(File.ReadAllText(f)) ?? throw new InvalidDataException("Invalid pending folder operation.")).ToArray();
	}
	private static void Migrate(MessageStorage storage) {
		lock (MigrationGate) {
			// Once this stamp exists, later calls return immediately; it is written only after
			// every legacy file has been handled, so a failure part-way means the whole pass runs
			// again.
			var stamp = Path.Combine(Root(storage), "migration140.done");
			if (File.Exists(stamp)) return;
			var legacyRoot = Path.Combine(storage.Root, "PopReceipts");
			if (Directory.Exists(legacyRoot)) foreach (var file in Directory.GetFiles(legacyRoot, "*.json")) {
				using var doc = JsonDocument.Parse(File.ReadAllText(file));
				var identity = doc.RootElement.GetProperty("Identity").GetString() ?? "";
				// Group 1 is greedy, so the last three colon-separated fields before "[Local] "
				// become groups 2 to 4. "LOCAL-DISPOSITION:a:b:INBOX:7:[Local] Trash" gives "a:b",
				// "INBOX", "7" and "[Local] Trash".
				var m = System.Text.RegularExpressions.Regex.Match(identity, @"^LOCAL-DISPOSITION:(.*):([^:]+):(\d+):(\[Local\] .*)$");
				if (!m.Success) continue;
				uint legacyUid = doc.RootElement.GetProperty("Uid").GetUInt32();
				uint validity = uint.Parse(m.Groups[3].Value);
				string legacyFolder = m.Groups[4].Value;
				var repairIndex = new MailIndex(storage);
				// Ignore unrelated or removed legacy receipts. Register only messages still present
				// in their protected local folder state.
				if (repairIndex.RetainedRow(legacyFolder, "1", legacyUid) is null
					|| !repairIndex.GetMessages(legacyFolder, "1", "", 0, int.MaxValue, "All", "All", "Date", false).Any(r => r.Uid == legacyUid))
					continue;
				// Drops the eight characters of "[Local] " so that the remainder is resolved as
				// the special folder name.
				string legacyTargetDisplay = repairIndex.ResolveSpecialFolder(legacyFolder[8..]);
				repairIndex.RegisterLocalAlias(legacyFolder, legacyTargetDisplay);
				// Repeat paths remain recoverable. The original message is preserved, never moved.
				string legacyId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
				// Skipping an existing record keeps a repeated migration pass from overwriting a
				// record that has already moved on.
				if (!File.Exists(Path.Combine(Root(storage), legacyId + ".json")))
					Save(storage, new PendingSpecialMail(legacyId, m.Groups[1].Value, m.Groups[2].Value,
						validity, storage.FileFor(m.Groups[1].Value, m.Groups[2].Value, validity),
						legacyTargetDisplay, legacyFolder, legacyUid, false, "Pending"));
			}
			Directory.CreateDirectory(Root(storage));
			File.WriteAllText(stamp, "Legacy local mail registered; original files retained.");
		}
	}
	/// <summary>
	/// Returns the active record for a row in a local special folder, or null for server folders
	/// and for rows with no unfinished change.
	/// </summary>
	public static PendingSpecialMail? Find(MessageStorage storage, MailRow row) {
		Migrate(storage);
		return LocalSpecialMail.IsLocal(row.Folder)
			? Read(storage).FirstOrDefault(p => p.LocalFolder == row.Folder && p.LocalUid == row.Uid
				&& p.State is "Pending" or "Sending" or "Review")
			: null;
	}

	/// <summary>
	/// Reads a single record straight from disk without migrating; null means it is missing or
	/// already finished.
	/// </summary>
	private static PendingSpecialMail? Current(MessageStorage storage, string id) {
		var file = Path.Combine(Root(storage), id + ".json");
		return File.Exists(file) && !File.Exists(Path.Combine(Root(storage), id + ".completed"))
			? JsonSerializer.Deserialize<PendingSpecialMail>(File.ReadAllText(file)) : null;
	}

	public static void Save(MessageStorage storage, PendingSpecialMail item) {
		// The identity becomes a file name, so only 32 to 64 hex characters are accepted; anything
		// else throws before anything is written.
		if (!System.Text.RegularExpressions.Regex.IsMatch(item.Id, "\\A[0-9a-fA-F]{32,64}\\z")) throw new InvalidDataException("Invalid pending operation identity.");
		// Finished states live in .completed files, which Read leaves out unless asked for.
		bool completed = item.State is "Complete" or "Cancelled";
		Directory.CreateDirectory(Root(storage));
		var file = Path.Combine(Root(storage), item.Id + (completed ? ".completed" : ".json"));
		// A uniquely named temporary file lets two writers of the same record never share a temp
		// file.
		var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
		using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
			JsonSerializer.Serialize(output, item);
			// Flush(true) pushes the bytes to disk before the rename, so the replaced file is
			// never left half written.
			output.Flush(true);
		}
		// The overwriting move swaps in the new content in one step; the previous record stays
		// intact until then.
		File.Move(temp, file, true);
		if (completed) {
			var pending = Path.Combine(Root(storage), item.Id + ".json");
			// Deleting the .json only after the .completed file exists means a crash in between
			// leaves both, and Read then hides the .json.
			if (File.Exists(pending)) File.Delete(pending);
		}
	}

	// "Empty" in a special folder means cancel the local moves that have not yet synchronized.
	public static int Empty(MessageStorage storage, MailIndex index, string folder) {
		// Hides each unfinished change's local copy and records it as Cancelled; the count of
		// cancelled records is returned, zero when nothing was queued.
		int cancelled = 0;
		foreach (var item in Read(storage).Where(p => p.Target == folder && p.State is "Pending" or "Review" or "Sending")) {
			index.SuppressLocally(new MailRow { Folder = item.LocalFolder, UidValidity = "1", Uid = item.LocalUid });
			Save(storage, item with { State = "Cancelled" });
			cancelled++;
		}
		return cancelled;
	}
	/// <summary>
	/// Uses the same skip rules as the flush loops, so true means at least one record would
	/// actually be attempted. POP accounts and paused storage always give false.
	/// </summary>
	public static bool HasReady(AccountSettings account, MailIndex index, MessageStorage storage)
		=> !account.IsPop && !IsPaused(storage) && Read(storage).Any(p => p.State == "Pending" && !PermanentFolderEmpty.Pending(storage, p.Target) && !PermanentFolderEmpty.Pending(storage, p.SourceFolder)
			&& !LocalSpecialMail.Blocks(account, p.Target, index) && !LocalSpecialMail.Blocks(account, p.SourceFolder, index));

	/// <summary>
	/// Serializes whole flushes per root, separately from the per-item gate, so staging can still
	/// run between the items of one flush.
	/// </summary>
	private static readonly ConcurrentDictionary<string, SemaphoreSlim> FlushGates = new();
	public static async Task FlushAsync(AccountSettings account, MailIndex index, MessageStorage storage, IMailBackend backend,
		IProgress<SyncProgress>? progress, CancellationToken ct, Func<bool>? canContinue = null) {
		// An explicit canContinue takes precedence; otherwise the registered idle policy applies,
		// and with neither, flushing is never interrupted.
		canContinue ??= IdlePolicies.GetValueOrDefault(storage.Root);
		if (account.IsPop || IsPaused(storage)) return;
		var gate = FlushGates.GetOrAdd(storage.Root, _ => new SemaphoreSlim(1, 1));
		await gate.WaitAsync(ct).ConfigureAwait(false);
		try { await FlushCoreAsync(account, index, storage, backend, progress, ct, canContinue).ConfigureAwait(false); }
		finally { gate.Release(); }
	}
	private static async Task FlushCoreAsync(AccountSettings account, MailIndex index, MessageStorage storage, IMailBackend backend, IProgress<SyncProgress>? progress, CancellationToken ct, Func<bool>? canContinue) {
		// Unconfirmed EWS moves are settled first, so a record that verification returns to
		// Pending can be sent in this same flush.
		if (account.IsEws)
			await VerifyReviewAsync(account, index, storage, backend, progress, ct).ConfigureAwait(false);
		// EWS accounts served by the EWS or Kerio backend send their pending changes in batches per
		// target folder; a batch that fails waits for review instead of stopping the rest.
		if (account.IsEws && backend is EwsMailBackend or KerioMailService) {
			await FlushBatchedAsync(account, index, storage, backend, progress, ct, canContinue).ConfigureAwait(false);
			return;
		}
		// One change per server call; this loop serves accounts the batched path does not.
		foreach (var candidate in Read(storage)) {
			ct.ThrowIfCancellationRequested();
			if (IsPaused(storage) || canContinue?.Invoke() == false) return;
			var gate = OperationGate(storage);
			await gate.WaitAsync(ct).ConfigureAwait(false);
			try {
				// Here break rather than return is used, but the effect is the same: the finally
				// releases the gate and no later candidate runs.
				if (IsPaused(storage) || canContinue?.Invoke() == false) break;
				// Re-reads the record under the gate because the snapshot may be stale after a
				// long flush.
				var pending = Current(storage, candidate.Id);
				if (pending is null) continue;
				if (PermanentFolderEmpty.Pending(storage, pending.Target) || PermanentFolderEmpty.Pending(storage, pending.SourceFolder)) continue;
				if (LocalSpecialMail.Blocks(account, pending.Target, index) || LocalSpecialMail.Blocks(account, pending.SourceFolder, index)) continue;
				if (pending.State is "Sending" or "Review") {
					progress?.Report(new SyncProgress(pending.Target, 0, -1, "A move to this folder was interrupted and the server did not confirm it. The message is kept here; check the folder on the server before moving it again.", false, "Needs review"));
					continue;
				}
				if (pending.State != "Pending") continue;
				var row = index.RetainedRow(pending.SourceFolder, pending.SourceValidity, pending.SourceUid);
				if (row is null || LocalSpecialMail.IsLocal(row.Folder)) {
					progress?.Report(new SyncProgress(pending.Target, 0, -1, "This change waits until the original message is confirmed on the server.", false, "Needs review"));
					continue;
				}
				// Sending is stored before the transfer, so an interrupted process leaves the
				// change for review instead of repeating it.
				Save(storage, pending with { State = "Sending" });
				try {
					progress?.Report(new SyncProgress(pending.Target, 0, -1, "Sending folder changes to the server…", false, "Syncing"));
					await backend.TransferAsync(account, row, pending.Target, pending.Copy, ct).ConfigureAwait(false);
					index.SuppressLocally(new MailRow { Folder = pending.LocalFolder, UidValidity = "1", Uid = pending.LocalUid });
					Save(storage, pending with { State = "Complete" });
					progress?.Report(new SyncProgress(pending.Target, 1, 1, "Folder change saved on the server.", true, "Synced"));
				}
				catch (OperationCanceledException) { Save(storage, pending with { State = "Review" }); throw; }
				catch (Exception) {
					// The server is the authority. Do not perform a second destructive automatic
					// attempt when an acknowledgement, copy, or delete was interrupted.
					Save(storage, pending with { State = "Review" });
					progress?.Report(new SyncProgress(pending.Target, 0, -1, "The server did not confirm this folder change. The message is kept; check the folder on the server before trying again.", false, "Needs review"));
				}
			}
			finally { gate.Release(); }
		}
	}

	/// <summary>
	/// Time of the last server lookup per root, used to throttle verification.
	/// </summary>
	private static readonly ConcurrentDictionary<string, DateTime> LastVerify = new();
	internal static TimeSpan VerifyInterval = TimeSpan.FromMinutes(30);
	/// <summary>
	/// When set, replaces the server lookup; it must return one location per row, in order.
	/// </summary>
	internal static Func<AccountSettings, IReadOnlyList<MailRow>, CancellationToken, Task<string[]>>? LocateOverride;

	// Moves whose confirmation never arrived are looked up on the server: a message gone from its
	// source folder was moved after all, one still in its source folder is sent again.
	internal static async Task VerifyReviewAsync(AccountSettings account, MailIndex index, MessageStorage storage, IMailBackend backend, IProgress<SyncProgress>? progress, CancellationToken ct) {
		// Only moves from server folders are verified; copies and locally staged sources stay in
		// review.
		var review = Read(storage).Where(p => p.State is "Review" or "Sending" && !p.Copy && !LocalSpecialMail.IsLocal(p.SourceFolder)).ToArray();
		if (review.Length == 0) return;
		// With the 30-minute default, a lookup 10 minutes ago means this call does nothing.
		if (LastVerify.TryGetValue(storage.Root, out var previous) && DateTime.UtcNow - previous < VerifyInterval) return;
		// The timestamp is stored before the lookup, so a failed lookup also waits a full interval
		// before retrying.
		LastVerify[storage.Root] = DateTime.UtcNow;
		var checkable = review.Select(p => (Pending: p, Source: index.RetainedRow(p.SourceFolder, p.SourceValidity, p.SourceUid)))
			.Where(x => x.Source is not null).ToArray();   // the original must still be the synchronized message
		if (checkable.Length == 0) return;
		string[] where;
		try {
			// LocateOverride replaces the server lookup when set; otherwise an EWS backend locates
			// the messages.
			where = LocateOverride is not null
				? await LocateOverride(account, checkable.Select(x => x.Source!).ToArray(), ct).ConfigureAwait(false)
				: backend is EwsMailBackend ews
					? await ews.LocateAsync(account, checkable.Select(x => x.Source!).ToArray(), ct).ConfigureAwait(false)
					: await new EwsMailBackend().LocateAsync(account, checkable.Select(x => x.Source!).ToArray(), ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException) { return; }   // checked again after VerifyInterval
		// Both sides act on each change afresh, so a stale snapshot is never acted on by mistake.
		int moved = 0, again = 0; var gate = OperationGate(storage);
		await gate.WaitAsync(ct).ConfigureAwait(false);
		try {
			// where is parallel to checkable; extra entries on either side are ignored.
			for (int i = 0; i < checkable.Length && i < where.Length; i++) {
				var (pending, row) = checkable[i];
				// Both sides act on each change afresh; a snapshot taken before this message loop is
				// not safe over what can be hours of work. A change already resolved is left alone.
				var current = Current(storage, pending.Id);
				if (current is null || current.State is not ("Review" or "Sending")) continue;
				// Gone from the source folder: the move reached the server. Still in the source
				// folder: the change is sent again.
				if (where[i] == "Gone") {
					// The message is hidden at its source in the index as well, since the server
					// no longer has it there.
					index.HideMovedMessage(row!);
					index.SuppressLocally(new MailRow { Folder = current.LocalFolder, UidValidity = "1", Uid = current.LocalUid });
					Save(storage, current with { State = "Complete" }); moved++;
				}
				else if (where[i] == "Source") { Save(storage, current with { State = "Pending" }); again++; }
			}
		}
		finally { gate.Release(); }
		// The report is filed under the first reviewed record's target folder. For 2 Gone and 1
		// Source, it says 2 changes were saved after all and 1 will be sent again, with status
		// Syncing.
		if (moved + again > 0) progress?.Report(new SyncProgress(review[0].Target, moved, moved + again,
			(moved > 0 ? $"Checked on the server: {moved:N0} earlier folder change{(moved == 1 ? " was" : "s were")} saved after all. " : "")
			+ (again > 0 ? $"{again:N0} did not reach the server and will be sent again." : ""), again == 0, again == 0 ? "Synced" : "Syncing"));
	}
}
