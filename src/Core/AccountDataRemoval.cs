/*
 * Deletes one account's local data folder only after checking that the root resolved by
 * StorageLayout sits directly under an accounts directory, overlaps no other account's root, and
 * contains no reparse points. RootFor is the shared path check, and Delete calls it for the target
 * and for every other account. Delete walks the whole tree before removing anything, then deletes
 * the files and finally the directories, deepest first.
 */
namespace DesktopMail.Core;

/// <summary>Removes only the active portable account data folder.</summary>
public static class AccountDataRemoval
{
    public static string RootFor(AccountSettings account)
    {
        // A relative DataDirectory would resolve against the working directory, so it is rejected
        // before any path comparison.
        if (!Path.IsPathFullyQualified(account.DataDirectory)) { throw new IOException("Account data directory must be absolute."); }
        var root = StorageLayout.Resolve(account);
        var defaultAccounts = Path.GetFullPath(Path.Combine(StorageLayout.NewBase(account), "accounts"));
        var chosenAccounts = Path.GetFullPath(Path.Combine(account.DataDirectory, "accounts"));
        if (!string.Equals(Path.GetDirectoryName(root), defaultAccounts, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(Path.GetDirectoryName(root), chosenAccounts, StringComparison.OrdinalIgnoreCase))
        { throw new IOException("Unsafe account data path."); }
        return root;
    }

    public static void Delete(AccountSettings account, IEnumerable<AccountSettings> others)
    {
        var root = RootFor(account);
        // Equal roots, or either root nested inside the other, count as an overlap. Appending the
        // separator stops a root such as accounts\acc from matching accounts\account.
        if (others.Any(a => string.Equals(RootFor(a), root, StringComparison.OrdinalIgnoreCase) || RootFor(a).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || root.StartsWith(RootFor(a) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        { throw new IOException("Another account uses an overlapping data folder. Data was not removed."); }
        if (!Directory.Exists(root)) { return; }
        for (var current = new DirectoryInfo(root); current != null; current = current.Parent) { if ((current.Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("Linked data folders cannot be deleted here."); } }
        var dirs = new List<string>(); var files = new List<string>();
        var pending = new Stack<string>(); pending.Push(root);
        while (pending.TryPop(out var dir))
        {
            dirs.Add(dir);
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                var attr = File.GetAttributes(entry);
                if ((attr & FileAttributes.ReparsePoint) != 0) { throw new IOException("A linked file/folder was found; data was not removed."); }
                if ((attr & FileAttributes.Directory) != 0) { pending.Push(entry); } else { files.Add(entry); }
            }
        }
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var file in files) { File.Delete(file); }
        // Sorting by path length puts children before their parents. Any directory the file pass
        // left non-empty makes the non-recursive Directory.Delete throw.
        foreach (var dir in dirs.OrderByDescending(d => d.Length)) { Directory.Delete(dir, false); }
    }
}
