using System.ComponentModel;
using System.Globalization;

namespace DesktopMail.Core;

/// <summary>A folder of an account as the folder pane lists it: its full path, validity and message count.</summary>
public sealed record FolderRow(string FullName, string UidValidity, int Count) : INotifyPropertyChanged
{
    private int _count = Count;
    private int? _serverUnread;
    private DateTimeOffset? _countCheckedAt;
    public int Count { get => _count; init => _count = value; }
    public int? ServerUnread { get => _serverUnread; init => _serverUnread = value; }
    public DateTimeOffset? CountCheckedAt { get => _countCheckedAt; init => _countCheckedAt = value; }
    public bool ShowServerUnread { get; init; }
    public int Depth { get; private set; }
    public bool CanCollapse { get; private set; }
    public bool IsExpanded { get; private set; }

    public string ParentPath => FullName.LastIndexOf('/') is var i and > 0 ? FullName[..i] : "";
    public string DisplayName => FullName.LastIndexOf('/') is var i and >= 0 ? FullName[(i + 1)..] : FullName;
    public string FriendlyName => FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? "Inbox" : DisplayName;
    public string SidebarCount => ShowServerUnread && ServerUnread is > 0 ? ServerUnread.Value.ToString("N0", CultureInfo.CurrentCulture) : Count > 0 ? Count.ToString("N0", CultureInfo.CurrentCulture) : "";
    public string CountHint => $"{FriendlyName}: {Count:N0} messages here" +
        (ShowServerUnread && ServerUnread is { } unread ? $", {unread:N0} unread on the server" + (CountCheckedAt is { } at ? $" (checked {at.LocalDateTime:g})" : "") : "");

    public FolderRow AtDepth(int depth) { Depth = depth; return this; }
    public void SetExpandable(bool expanded) { CanCollapse = true; IsExpanded = expanded; Changed(nameof(CanCollapse), nameof(IsExpanded)); }
    public void AddCount(FolderRow other) { _count += other.Count; Changed(nameof(Count), nameof(SidebarCount), nameof(CountHint)); }
    public void UpdateCounts(FolderRow fresh)
    {
        _count = fresh.Count; _serverUnread = fresh.ServerUnread; _countCheckedAt = fresh.CountCheckedAt;
        Changed(nameof(Count), nameof(ServerUnread), nameof(SidebarCount), nameof(CountHint));
    }

    /// <summary>Special folders first (Inbox, Drafts, Sent, Archive, Junk, Trash), every other folder after them.</summary>
    public static int SortPriority(string name)
    {
        string leaf = (name.LastIndexOfAny(['/', '.']) is var i and >= 0 && !name.StartsWith("[", StringComparison.Ordinal) ? name[(i + 1)..] : name.Split('/').Last()).Trim().ToUpperInvariant();
        if (name.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) return 0;
        var special = FolderSyncPolicy.SpecialAttributes(name, '/');
        return leaf switch
        {
            "DRAFTS" or "DRAFT" => 1,
            "SENT" or "SENT ITEMS" or "SENT MESSAGES" or "SENT MAIL" => 2,
            "OUTBOX" => 3,
            "ARCHIVE" or "ARCHIVES" => 4,
            _ when (special & MailKit.FolderAttributes.Junk) != 0 => 5,
            _ when (special & MailKit.FolderAttributes.Trash) != 0 => 6,
            _ => 100
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed(params string[] names) { foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
