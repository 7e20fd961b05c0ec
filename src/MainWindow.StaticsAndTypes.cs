/*
 * Collects MainWindow's shared statics, small helpers and nested types. Timing values and
 * factories such as AccountSwitchWait, UpdateHttp and TodayCountInterval are non-readonly internal
 * statics, so other code in the assembly can reassign them before they are read. Two dependency
 * properties expose the formatting engine and the conversation expansion state for binding. The
 * helpers update window-level state flags and busy checks, and the nested records and classes
 * carry drag payloads, tab state, attachment rows and preview results.
 */
#nullable disable
using DesktopMail.Core;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace DesktopMail;

public partial class MainWindow : Window
{
    internal static TimeSpan AccountSwitchWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each call builds a new HttpClient with a 60-second timeout instead of reusing one instance.
    /// </summary>
    internal static Func<HttpClient> UpdateHttp =
        () => new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    internal static TimeSpan UpdateCheckDelay = TimeSpan.FromSeconds(30);

    internal static Func<string> InstalledForUpdateCheck = () => AppUpdate.InstalledDirectory(out _);

    public static readonly DependencyProperty FormattingEngineProperty = DependencyProperty.Register(nameof(FormattingEngine), typeof(MailFormatEngine), typeof(MainWindow), new PropertyMetadata(null));

    /// <summary>
    /// Conversations start expanded because the default value is true.
    /// </summary>
    public static readonly DependencyProperty ConversationsExpandedProperty = DependencyProperty.Register(nameof(ConversationsExpanded), typeof(bool), typeof(MainWindow), new PropertyMetadata(true));

    internal static TimeSpan DownloadInterruptInterval = TimeSpan.FromMinutes(2);
    private static readonly Brush ChipActive = Brushes.White;
    private static readonly Brush ChipIdle = Frozen(236, 236, 236);
    private static readonly Brush TabAccent = Frozen(15, 108, 189);

    internal static TimeSpan TodayCountInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Tag is the stored choice, and Text is the label shown for it.
    /// </summary>
    internal static readonly (string Tag, string Text)[] ReceiptReplyChoices = [
        ("Ask", "Ask me each time"),
        ("Always", "Always send a read receipt"),
        ("Never", "Never send a read receipt")
    ];

    internal static readonly TimeSpan DeleteSendDelay = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The flag holds the given value only until the dispatcher runs the queued reset, so only
    /// handlers that run before that reset, such as events raised synchronously by the caller's
    /// selection change, see it.
    /// </summary>
    private void SetCleanupUserSelection(bool intended)
    {
        _cleanupUserSelection = intended;
        Dispatcher.BeginInvoke(new Action(() => _cleanupUserSelection = false));
    }

    /// <summary>
    /// Each download root is touched separately: the active account's storage root and the queued
    /// download root. A root is touched only when its account opts into yielding downloads while
    /// active and the root exists.
    /// </summary>
    private void TouchDownloadInteraction()
    {
        if ((_account?.YieldDownloadsWhileActive ?? false) && _storage != null)
            DownloadInteraction.Touch(_storage.Root);
        if ((_queuedDownloadAccount?.YieldDownloadsWhileActive ?? false) && _queuedDownloadRoot != null)
            DownloadInteraction.Touch(_queuedDownloadRoot);
    }

    private async void FullReceive(object sender, RoutedEventArgs e) => await RequestAllAccountsReceiveAsync();

    /// <summary>
    /// Tag defaults to "" and enabled defaults to true, but menu has no default, so callers that
    /// skip tag or enabled must pass menu by name.
    /// </summary>
    private static void AddMainMenuItem(string title, RoutedEventHandler handler, [Optional, DefaultParameterValue("")] string tag, [Optional, DefaultParameterValue(true)] bool enabled, ItemsControl menu)
    {
        var item = new MenuItem { Header = title, Tag = tag, IsEnabled = enabled };
        item.Click += handler;
        menu.Items.Add(item);
    }

    /// <summary>
    /// Bumping the counter and clearing _restoringViewport marks that the user has moved the view,
    /// so a pending viewport restore is dropped.
    /// </summary>
    private void NoteViewInteraction()
    {
        _viewInteraction++;
        _restoringViewport = false;
    }

    /// <summary>
    /// Example: with only a list preview running, IsBusy(false) returns false and IsBusy(true)
    /// returns true.
    /// </summary>
    private bool IsBusy(bool managing)
    {
        if (_workingCts != null || _pushTask is { IsCompleted: false } || _allReceiveRunning)
            return true;
        if (!managing)
            return false;
        return _listPreviewCts != null || _ewsCalendarRefreshTask is { IsCompleted: false } || _idleFolderUpdatesRunning;
    }

    /// <summary>
    /// Report calls the delegate right away on the reporting thread, unlike Progress&lt;T&gt;,
    /// which posts to a captured context.
    /// </summary>
    private sealed class QueueProgress(Action<SyncProgress> report) : IProgress<SyncProgress>
    {
        public void Report(SyncProgress value) => report(value);
    }

    private sealed record MailDrag(string Account, MailRow[] Rows);

    /// <summary>
    /// Kind, Content, Chip and Label must be set in the object initializer. The compose, account,
    /// storage and file fields are optional.
    /// </summary>
    internal sealed class DocumentTab
    {
        public required string Kind;
        public required FrameworkElement Content;
        public ComposeWindow Compose;
        public AccountSettings Account;
        public MessageStorage Storage;
        public string File;
        public required Border Chip;
        public required TextBlock Label;
    }

    /// <summary>
    /// A Size of -1 means unknown, and SizeText is then empty. ToString returns FileName, so plain
    /// list displays show the name.
    /// </summary>
    internal sealed record AttachmentDisplay(int Index, string FileName, long Size = -1)
    {
        public override string ToString() => FileName;

        public string Kind => ReadingHeader.AttachmentKind(FileName);

        public System.Windows.Media.Brush IconBrush => ReadingHeader.AttachmentBrush(Kind);
        public string SizeText => Size < 0 ? "" : ReadingHeader.SizeText(Size);
    }

    private sealed record PreviewData(string Html, string Body, IReadOnlyList<AttachmentDisplay> Attachments, string From, string Warning, string SenderName = "", string SenderAddress = "", string ToText = "", DateTimeOffset? Sent = null, bool BlockedPictures = false, string MessageId = "", string ReceiptTo = null);

    internal sealed record FolderOrderDrag(string Account, string Folder);

    /// <summary>
    /// Returns Visible only for an int equal to 0. Other counts and non-int values collapse. The
    /// binding is one-way.
    /// </summary>
    private sealed class EmptyActivityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is int count && count == 0 ? Visibility.Visible : Visibility.Collapsed;

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
