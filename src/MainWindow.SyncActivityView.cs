/*
 * Small scope objects hold the state that closures need for sending the outbox, marking payment
 * reminders and loading out-of-office settings. The sync activity view wires an account picker to
 * per-account toggles, which are saved to the stored profile and copied onto the live account when
 * it is the one selected. Pause, resume and verify buttons derive their enabled state from the
 * view's busy flags and the window's download state. The overview grid is refreshed by a timer:
 * snapshots are read off the UI thread, marshalled back through the dispatcher and merged into an
 * observable collection in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using MimeKit;
using DesktopMail.Core;

namespace DesktopMail
{
    public partial class MainWindow : Window
    {
        private sealed partial class OutboxSendScope
        {
            /// <summary>
            /// Every method here dereferences these fields, so the creator must assign all of them
            /// before calling any method; null! only silences nullable warnings.
            /// </summary>
            public OutboxStore store = null!;
            public OutboxScope outbox = null!;
            public AccountSettings account = null!;
            public MessageStorage storage = null!;

            /// <summary>
            /// Only items whose State is exactly "Queued" or "Sending" count as active; any other
            /// state, including an unknown one, is left out of the returned set.
            /// </summary>
            internal HashSet<Guid> ActiveIds()
            {
                return store.List().Where(i => i.State is "Queued" or "Sending").Select(i => i.Id).ToHashSet();
            }

            /// <summary>
            /// SendAsync is passed to the store as its send callback, and the window's _outboxStop
            /// token is the cancellation, so cancelling that source stops processing.
            /// </summary>
            internal Task ProcessAsync() => store.ProcessAsync(SendAsync, outbox.owner._outboxStop.Token);

            internal async Task<SendResult> SendAsync(MimeMessage mail, CancellationToken ct)
            {
                // The window-wide counter goes up before the send and comes down in finally, so it
                // returns to its previous value even when the send throws or is cancelled.
                Interlocked.Increment(ref outbox.owner._folderSendOperations);
                try
                {
                    // ConfigureAwait(false) lets the finally run on a pool thread, which is why
                    // both counter updates use Interlocked.
                    return await outbox.owner._mailService.SendAsync(account, mail, storage, ct).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref outbox.owner._folderSendOperations);
                }
            }

            internal IReadOnlyList<OutboxItem> List() => store.List();
        }

        /// <summary>The window whose outbox the send scopes work for.</summary>
        private sealed class OutboxScope
        {
            public MainWindow owner = null!;
        }

        private sealed class PaymentReminderScope
        {
            /// <summary>
            /// A single fixed instant, so every due check and label in one scope compares against
            /// the same time.
            /// </summary>
            public PaymentStore store = null!;
            public DateTime now;

            internal IReadOnlyList<(Payment, DateTime)> MarkDueReminders()
            {
                // Reminders are computed from store.List(false) and each one is then marked as
                // reminded; the full due list is returned for the caller to announce.
                IReadOnlyList<(Payment, DateTime)> due = PaymentSchedule.RemindersDue(store.List(false), now);
                foreach ((Payment payment, DateTime date) in due)
                    store.MarkReminded(store.Get(payment.Id) ?? payment, date, now);
                return due;
            }

            /// <summary>
            /// Only the calendar date of now is compared. With now on 10 Mar 14:00, a d of 9 Mar
            /// gives "overdue since 9 Mar", 10 Mar 00:00 gives "due today", 11 Mar gives "due
            /// tomorrow", and later dates get a weekday label. A d carrying a time of day never
            /// equals a midnight date, so it falls through to the last line.
            /// </summary>
            internal string DueText(DateTime d)
            {
                if (d < now.Date) return $"overdue since {d:d MMM}";
                if (d == now.Date) return "due today";
                if (d == now.Date.AddDays(1)) return "due tomorrow";
                return $"due {d:ddd d MMM}";
            }

            internal NewMailArrival ToArrival((Payment, DateTime) x)
            {
                // The notification has an empty first field and "Payments" as its source, with the
                // amount and due label joined by a middle dot and stamped with the current time.
                return new NewMailArrival("", "Payments", x.Item1.Title, x.Item1.AmountText(null) + " · " + DueText(x.Item2), DateTimeOffset.Now);
            }
        }

        private sealed class OutOfOfficeScope
        {
            public AccountSettings account = null!;
            public CancellationTokenSource stop = null!;

            /// <summary>
            /// The load uses the scope's stop token, so cancelling that source abandons the
            /// request.
            /// </summary>
            internal Task<OutOfOfficeSettings> LoadAsync() => EwsOutOfOffice.GetAsync(account, stop.Token, null);
        }

        private sealed partial class SyncActivityView
        {
            public ComboBox picker = null!;
            public MainWindow owner = null!;
            public CheckBox yieldInput = null!;
            public CheckBox pauseMoves = null!;
            public TextBlock controlStatus = null!;
            public Button applyMoves = null!;
            public WrapPanel controls = null!;
            public UIElement[] extraControls = null!;
            public CheckBox showControls = null!;
            /// <summary>
            /// Raised only while LoadSelectedAccount writes downloadFirst, so DownloadFirst_Changed
            /// skips that programmatic change and saves nothing.
            /// </summary>
            public bool selecting;
            public CheckBox downloadFirst = null!;
            public List<AccountSettings> accounts = null!;
            public Button pause = null!;
            public Button verify = null!;
            public bool verifying;
            public bool resuming;
            public DispatcherTimer stateTimer = null!;
            public Window window = null!;
            /// <summary>
            /// Read through the closure handed to SyncFromActivityAsync; setting it asks a running
            /// resume to stop.
            /// </summary>
            public bool stopRequested;
            public bool closed;
            public bool loading;
            /// <summary>
            /// nextSnapshot and nextCounts are UTC deadlines: snapshots are re-read at most every 5
            /// seconds, and message counts at most every 30 seconds.
            /// </summary>
            public DateTime nextSnapshot;
            public DateTime nextCounts;
            /// <summary>
            /// Keyed by account StorageIdentity and replaced entry by entry as background reads
            /// complete.
            /// </summary>
            public Dictionary<string, ActivitySnapshot> snapshots = null!;
            public Hyperlink refresh = null!;
            public CheckBox showAll = null!;
            public DataGrid grid = null!;
            public TextBlock empty = null!;
            public ObservableCollection<AccountSyncActivity> overview = null!;
            public Dictionary<string, bool> expandedAccounts = null!;
            /// <summary>
            /// Holds the identity, a newline and the folder of the last pinned download, so the
            /// grid scrolls to the top only when that pair changes.
            /// </summary>
            public string? lastPinnedDownload;
            public DispatcherTimer overviewTimer = null!;
            public TextBlock downloadHint = null!;
            public string? selectedIdentity;

            /// <summary>
            /// The picker's copy and the saved profile are both updated, then the profile is saved.
            /// If the account is also the live one, the window's copy is updated too, and turning
            /// yielding off clears the download-interaction marker under its storage root. When no
            /// saved profile matches, nothing is changed.
            /// </summary>
            internal void YieldInput_Changed(object sender, RoutedEventArgs e)
            {
                if (picker.SelectedItem is not AccountSettings selected) return;
                AccountSettings? saved = owner._settings.Accounts().FirstOrDefault(c => c.StorageIdentity == selected.StorageIdentity);
                if (saved == null) return;
                saved.YieldDownloadsWhileActive = selected.YieldDownloadsWhileActive = yieldInput.IsChecked == true;
                owner._settings.SaveProfile(saved);
                if (owner._account?.StorageIdentity == selected.StorageIdentity)
                {
                    owner._account.YieldDownloadsWhileActive = saved.YieldDownloadsWhileActive;
                    if (!saved.YieldDownloadsWhileActive && owner._storage != null) DownloadInteraction.Clear(owner._storage.Root);
                }
            }

            internal void PauseMoves_Changed(object sender, RoutedEventArgs e)
            {
                if (picker.SelectedItem is not AccountSettings selected) return;
                // The pause flag is stored through a fresh MessageStorage for the selected account
                // rather than in the profile.
                SpecialFolderPending.SetPaused(new MessageStorage(selected), pauseMoves.IsChecked == true);
                controlStatus.Text = pauseMoves.IsChecked == true
                    ? "Folder updates paused after any in-flight item. Local moves and mail receiving remain available."
                    : "Folder updates resume automatically when idle, or click Sync queued folder updates.";
            }

            /// <summary>
            /// Every element except the controls panel counts as an extra control.
            /// </summary>
            internal bool IsExtraControl(UIElement element) => element != controls;

            internal void UpdateExtraControls()
            {
                foreach (UIElement element in extraControls)
                    element.Visibility = showControls.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }

            internal void ShowControls_Changed(object sender, RoutedEventArgs e) => UpdateExtraControls();

            internal void DownloadFirst_Changed(object sender, RoutedEventArgs e)
            {
                if (selecting || picker.SelectedItem is not AccountSettings selected) return;
                // The old value is captured so the catch can restore both the model and the
                // checkbox if saving fails.
                bool previous = selected.PauseExtraInboxChecks;
                try
                {
                    selected.PauseExtraInboxChecks = downloadFirst.IsChecked == true;
                    AccountSettings saved = owner._settings.Accounts().FirstOrDefault(c => c.StorageIdentity == selected.StorageIdentity)
                        ?? throw new InvalidOperationException("Account was removed. Reopen Sync Activity.");
                    saved.PauseExtraInboxChecks = selected.PauseExtraInboxChecks;
                    owner._settings.SaveProfile(saved);
                    if (owner._account?.StorageIdentity == selected.StorageIdentity)
                        owner._account.PauseExtraInboxChecks = selected.PauseExtraInboxChecks;
                    // The live storage root is used when the selected account is the loaded one;
                    // otherwise the root comes from a new MessageStorage built from the saved
                    // profile.
                    InboxPriority.SetChecksPaused(owner._account?.StorageIdentity == selected.StorageIdentity && owner._storage != null ? owner._storage.Root : new MessageStorage(saved).Root, selected.PauseExtraInboxChecks);
                    controlStatus.Text = selected.PauseExtraInboxChecks
                        ? "Download priority on: extra new-mail checks are paused until the download finishes."
                        : "Extra checks enabled. A check will run at the next safe download boundary.";
                }
                catch (Exception ex)
                {
                    selected.PauseExtraInboxChecks = previous;
                    downloadFirst.IsChecked = previous;
                    controlStatus.Text = "Could not change download priority: " + ex.Message;
                }
            }

            internal void OnDownloadPriorityCleared(string identity)
            {
                // The view's own account copy is cleared even when another account is shown; the
                // checkbox and status change only for the visible account.
                AccountSettings? account = accounts.FirstOrDefault(a => a.StorageIdentity == identity);
                if (account != null) account.PauseExtraInboxChecks = false;
                if ((picker.SelectedItem as AccountSettings)?.StorageIdentity == identity)
                {
                    // This goes through DownloadFirst_Changed, since selecting is false here, so
                    // false is also saved to the profile.
                    downloadFirst.IsChecked = false;
                    controlStatus.Text = "Download complete. Normal new-mail checks are enabled.";
                }
            }

            internal void UnsubscribeDownloadPriority(object? sender, EventArgs e)
            {
                // Detaches the view from the window's event so the window no longer calls into a
                // closed view.
                owner.DownloadPriorityCleared -= OnDownloadPriorityCleared;
            }

            /// <summary>
            /// The checks run in order. An explicit pause always wins, and the queued download
            /// account is always treated as running. Any other account reads as paused unless it is
            /// the live account and neither initial sync nor push is paused, so an inactive,
            /// unqueued account shows Resume.
            /// </summary>
            internal bool IsPaused(AccountSettings selected)
            {
                if (owner._pausedInitialAccounts.Contains(selected.StorageIdentity)) return true;
                if (owner._queuedDownloadAccount?.StorageIdentity == selected.StorageIdentity) return false;
                return owner._account?.StorageIdentity != selected.StorageIdentity || owner._initialSyncPaused || owner._pushPaused;
            }

            internal void UpdateStateButtons()
            {
                if (picker.SelectedItem is not AccountSettings selected)
                {
                    pause.IsEnabled = verify.IsEnabled = false;
                    return;
                }
                bool paused = IsPaused(selected);
                pause.Content = paused ? "Resume" : "Pause";
                // Pause is disabled while verifying, and while a resume is in flight for an
                // account that still reads as paused; the non-short-circuit & gives the same
                // result as &&.
                pause.IsEnabled = !verifying && !(resuming & paused);
                verify.IsEnabled = !verifying && !resuming;
            }

            internal void StateTimer_Tick(object? sender, EventArgs e) => UpdateStateButtons();

            internal void StopStateTimer(object? sender, EventArgs e) => stateTimer.Stop();

            internal async void Verify_Click(object sender, RoutedEventArgs e)
            {
                if (picker.SelectedItem is not AccountSettings selected) return;
                verifying = true;
                // Locking the picker keeps the selected account fixed until the awaited verify
                // finishes; finally restores it whatever the outcome.
                picker.IsEnabled = false;
                UpdateStateButtons();
                try
                {
                    await owner.VerifyFromActivityAsync(selected, window, text => controlStatus.Text = text, null);
                }
                finally
                {
                    verifying = false;
                    picker.IsEnabled = true;
                    UpdateStateButtons();
                }
            }

            internal async void Pause_Click(object sender, RoutedEventArgs e)
            {
                if (picker.SelectedItem is not AccountSettings selected) return;
                if (!IsPaused(selected))
                {
                    // Setting stopRequested first lets any resume loop that is already running see
                    // the stop.
                    stopRequested = true;
                    owner._pausedInitialAccounts.Add(selected.StorageIdentity);
                    // With no queued download, or when this account is the queued one, the
                    // window's full stop is used. Otherwise only the live account's initial sync,
                    // push and auto sync are paused.
                    if (owner._queuedDownloadAccount?.StorageIdentity == selected.StorageIdentity || owner._queuedDownloadAccount == null)
                        owner.Stop_Click(owner, new RoutedEventArgs());
                    else if (owner._account?.StorageIdentity == selected.StorageIdentity)
                    {
                        owner._initialSyncPaused = true;
                        owner._pushPaused = true;
                        owner._autoSync.Pause();
                    }
                    controlStatus.Text = "Mail sync paused. Mail already downloaded is kept.";
                    UpdateStateButtons();
                    return;
                }
                // Guards against a second resume starting while one is still awaited.
                if (resuming) return;
                stopRequested = false;
                resuming = true;
                picker.IsEnabled = false;
                UpdateStateButtons();
                try
                {
                    await owner.SyncFromActivityAsync(selected, text => controlStatus.Text = text, () => stopRequested);
                }
                finally
                {
                    resuming = false;
                    picker.IsEnabled = true;
                    UpdateStateButtons();
                }
            }

            internal void Close_Click(object sender, RoutedEventArgs e) => window.Close();

            internal void RefreshOverview()
            {
                if (closed) return;
                // Only one background read runs at a time. For example, at t=0 both snapshots and
                // counts are read; at t=5 only snapshots are read, and counts again from t=30.
                if (!loading && DateTime.UtcNow >= nextSnapshot)
                {
                    loading = true;
                    nextSnapshot = DateTime.UtcNow.AddSeconds(5);
                    bool countMessages = DateTime.UtcNow >= nextCounts;
                    if (countMessages) nextCounts = DateTime.UtcNow.AddSeconds(30);
                    // Previous counts are copied on the UI thread so the background read can reuse
                    // them when it skips recounting.
                    Dictionary<string, ActivityMailCounts> previous = snapshots.ToDictionary(p => p.Key, p => p.Value.Counts);
                    refresh.IsEnabled = false;
                    Task.Run(() => accounts.Select(a => ActivitySnapshot.Read(a, countMessages, previous.GetValueOrDefault(a.StorageIdentity))).ToArray())
                        .ContinueWith(task =>
                        {
                            // Touching Exception marks a fault as observed, so it is dropped
                            // rather than reported as unobserved; on a fault the old snapshots
                            // stay.
                            if (task.IsFaulted) _ = task.Exception;
                            if (window.Dispatcher.HasShutdownStarted) return;
                            window.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                loading = false;
                                if (closed) return;
                                refresh.IsEnabled = true;
                                if (task.Status == TaskStatus.RanToCompletion)
                                    foreach (ActivitySnapshot snapshot in task.Result) snapshots[snapshot.Identity] = snapshot;
                                // Re-renders with the new data; no new read starts because
                                // nextSnapshot is already about 5 seconds ahead.
                                RefreshOverview();
                            }));
                        }, TaskScheduler.Default);
                }
                if (closed) return;
                if (showAll.IsChecked != true)
                {
                    // Per-account mode binds the grid to the window's session activity and skips
                    // the overview merge entirely.
                    if (picker.SelectedItem is AccountSettings selected) grid.ItemsSource = owner.ActivityFor(selected.StorageIdentity);
                    empty.Text = "Latest activity for selected account in this session.";
                    return;
                }
                grid.ItemsSource = overview;
                // During a download, the active account is the queued one, falling back to the
                // live account. During receive-all, it is the account with the most recent
                // activity record.
                string? active = owner._mailDownloadRunning ? (owner._queuedDownloadAccount ?? owner._account)?.StorageIdentity : null;
                if (owner._allReceiveRunning)
                    active = owner._accountActivity.SelectMany(p => p.Value).OrderByDescending(r => r.Time).FirstOrDefault()?.Identity;
                List<AccountSyncActivity> rows = VisibleActivityGroups(BuildActivityOverview(accounts, snapshots, owner._accountActivity, active, owner._pausedInitialAccounts), expandedAccounts);
                // Rows before index are already final, so each search starts at index. For
                // example, merging [B,C] into [A,B,C] moves B to slot 0, moves C to slot 1, then
                // trims A. Existing row objects are kept and moved rather than the collection
                // being reset.
                for (int index = 0; index < rows.Count; index++)
                {
                    AccountSyncActivity row = rows[index];
                    int found = -1;
                    for (int candidate = index; candidate < overview.Count; candidate++)
                    {
                        if (overview[candidate].Identity == row.Identity && overview[candidate].Folder == row.Folder && overview[candidate].Summary == row.Summary)
                        {
                            found = candidate;
                            break;
                        }
                    }
                    if (found < 0) overview.Insert(index, row);
                    else
                    {
                        if (found != index) overview.Move(found, index);
                        // A matched row is replaced only when the stored instance differs under
                        // the type's != operator.
                        if (overview[index] != row) overview[index] = row;
                    }
                }
                while (overview.Count > rows.Count) overview.RemoveAt(overview.Count - 1);
                // The folder is taken from the first non-summary row of the active account and may
                // be null, which leaves the key ending in a newline.
                string? pinned = active == null ? null : active + "\n" + rows.FirstOrDefault(r => r.Identity == active && !r.Summary)?.Folder;
                if (pinned != null && pinned != lastPinnedDownload && overview.Count > 0) grid.ScrollIntoView(overview[0]);
                lastPinnedDownload = pinned;
                // This is the newest counts time across the snapshots; with none, it stays
                // MinValue and shows as a dash.
                DateTime updated = snapshots.Values.Where(s => s.Counts != null).Select(s => s.Counts.Updated).DefaultIfEmpty(DateTime.MinValue).Max();
                empty.Text = $"{accounts.Count} accounts · counts updated " + (updated == DateTime.MinValue ? "—" : updated.ToString("HH:mm:ss"));
            }

            internal void Refresh_Click(object sender, RoutedEventArgs e)
            {
                // Clearing both deadlines makes the next pass read snapshots and counts at once,
                // unless a read is already in flight.
                nextSnapshot = nextCounts = DateTime.MinValue;
                RefreshOverview();
            }

            internal void ToggleGroup_Click(object sender, RoutedEventArgs e)
            {
                if (e.OriginalSource is FrameworkElement element && element.DataContext is AccountSyncActivity row && row.CanCollapse)
                {
                    // Storing the row's current Collapsed value as its expanded flag flips the
                    // group on the rebuild; marking the event handled keeps it from bubbling
                    // further.
                    expandedAccounts[row.Identity] = row.Collapsed;
                    RefreshOverview();
                    e.Handled = true;
                }
            }

            internal void OverviewTimer_Tick(object? sender, EventArgs e) => RefreshOverview();

            internal void Window_Closed(object? sender, EventArgs e)
            {
                // closed makes any pending dispatcher continuation skip its UI updates once the
                // window is gone.
                closed = true;
                overviewTimer.Stop();
            }

            internal void ShowAll_Changed(object sender, RoutedEventArgs e) => RefreshOverview();

            internal void LoadSelectedAccount()
            {
                if (picker.SelectedItem is not AccountSettings selected) return;
                yieldInput.IsChecked = selected.YieldDownloadsWhileActive;
                pauseMoves.IsChecked = SpecialFolderPending.IsPaused(new MessageStorage(selected));
                // POP accounts cannot queue or apply folder moves, so both move controls are
                // disabled for them.
                pauseMoves.IsEnabled = applyMoves.IsEnabled = !selected.IsPop;
                // The guard covers only downloadFirst; the yieldInput and pauseMoves assignments
                // above are not wrapped by it.
                selecting = true;
                downloadFirst.IsChecked = selected.PauseExtraInboxChecks;
                // The download-first control is enabled only for EWS and Microsoft 365 accounts,
                // and the hint text follows that state.
                downloadFirst.IsEnabled = selected.IsEws || selected.IsMicrosoft365;
                downloadHint.Text = downloadFirst.IsEnabled
                    ? "Pauses extra new-mail/deletion checks. Turns off after a successful account download or when Triosync restarts. Send / Receive still checks once. Normal scheduled/push sync continues afterward."
                    : "This extra-check control applies to EWS and Microsoft 365. IMAP, POP and EAS keep their existing download scheduling.";
                selecting = false;
                controlStatus.Text = "";
                RefreshOverview();
            }

            internal void Picker_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                LoadSelectedAccount();
                // Buttons are refreshed after loading because pause state depends on which account
                // is now selected.
                UpdateStateButtons();
            }

            /// <summary>
            /// This compares against the identity recorded in selectedIdentity, not against the
            /// picker's current item.
            /// </summary>
            internal bool IsSelectedIdentity(AccountSettings account) => account.StorageIdentity == selectedIdentity;
        }
    }
}
