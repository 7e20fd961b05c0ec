using System.Text.Json;
namespace DesktopMail.Core;
/// <summary>The left pane — account order and each account's folder order — is
/// rearranged by dragging. Kept in a file rather than in Settings.</summary>
public sealed class PaneOrder
{
    public List<string> Accounts { get; set; } = new();
    public Dictionary<string, List<string>> Folders { get; set; } = new(StringComparer.Ordinal);

    private static string PathIn(string directory) => Path.Combine(directory, "pane-order.json");

    public static PaneOrder Load(string directory)
    {
        try
        {
            var path = PathIn(directory);
            if (!File.Exists(path)) return new();
            var order = JsonSerializer.Deserialize<PaneOrder>(File.ReadAllText(path)) ?? new();
            order.Accounts ??= new();
            // Rebuilds the dictionary with ordinal keys, since deserialisation does not keep the
            // comparer set in the initializer, and replaces a null from JSON.
            order.Folders = new(order.Folders ?? new(), StringComparer.Ordinal);
            return order;
        }
        catch (Exception ex) when (ex is IOException or JsonException
            or UnauthorizedAccessException) { return new(); }
    }

    public void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = PathIn(directory);
        // Temp file then rename, so an interrupted save keeps the previous order.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>The order after dropping <paramref name="item"/> onto/beside
    /// <paramref name="target"/> — before it or after it. No change when they
    /// are the same.</summary>
    public static List<String> Move(
        IReadOnlyList<string> order, string item, string target, bool after)
    {
        if (item == target) return order.ToList();
        var without = order.Where(x => x != item).ToList();
        var at = without.IndexOf(target);
        // A target not in the list leaves the order unchanged instead of losing the item.
        if (at < 0) return order.ToList();
        // Example: [A,B,C], move A after C: without is [B,C], at is 1, insert at 2 gives [B,C,A].
        without.Insert(after ? at + 1 : at, item);
        return without;
    }

    /// <summary>Saved positions first; anything not yet positioned keeps its own
    /// order, so a new account or folder can never disappear from the pane.</summary>
    public static IEnumerable<T> Apply<T>(
        IEnumerable<T> items, Func<T, string> key, IReadOnlyList<string> saved)
    {
        if (saved == null || saved.Count == 0) return items;
        var rank = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first position of a key saved twice.
        for (int i = 0; i < saved.Count; i++) rank.TryAdd(saved[i], i);
        return items.Select((item, i) => (item, i))
            .OrderBy(x => rank.TryGetValue(key(x.item), out var r) ? r : saved.Count + x.i)
            .Select(x => x.item);
    }
}
