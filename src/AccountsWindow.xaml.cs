/*
 * Lists the stored accounts and lets the user add, edit, hide, remove, set as default, and change
 * sync, folder and calendar/contacts settings for the selected one. Details for the selected
 * account load on a background thread, and results are dropped if the selection or window changes
 * first. Setting changes copy the account through JSON, edit the copy, save it through the store,
 * and then reload the list. Busy flags and the optional sending callback block changes through
 * CanChange, and they keep the window open while a removal or folder refresh is running. The
 * caller reads RequestedAction, RequestedFolder, AccountsChanged and SignaturesChanged after the
 * window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;
using DesktopMail.Core;
namespace DesktopMail;
public partial class AccountsWindow : Window
{
 /// <summary>
 /// _sending reports whether an outgoing message is in progress. When no callback is given, it
 /// always returns false.
 /// </summary>
 private readonly SettingsStore _store;private readonly IMailBackend _backend;private readonly Func<bool> _sending;
    /// <summary>
    /// _load belongs to the newest info load, and each new load cancels the one before it.
    /// _infoTask holds that newest load so removal can wait for it to finish before deleting
    /// storage.
    /// </summary>
    private CancellationTokenSource? _load;private bool _closed,_refreshing,_removing;private Task _infoTask=Task.CompletedTask;
 /// <summary>
 /// Set when the user tries to close during a folder refresh. The refresh's finally block then
 /// closes the window.
 /// </summary>
 private bool _closeAfterRefresh;
 private CancellationTokenSource? _folderRefresh;
 /// <summary>
 /// RequestedAction stays empty unless a request button's Tag supplies it, or removal sets it to
 /// "Removed".
 /// </summary>
 public string RequestedAction{get;private set;}="";public bool AccountsChanged{get;private set;}
 public bool SignaturesChanged { get; private set; }
 /// <summary>
 /// SelectedAccount reads the list selection live. Code after an await compares it by reference to
 /// see whether the user picked another account in the meantime.
 /// </summary>
 public AccountSettings? SelectedAccount=>AccountList.SelectedItem as AccountSettings;public string? RequestedFolder{get;private set;}
 /// <summary>
 /// Host hooks that may be null. With no SetDownloadPaused the pause button is hidden, and with no
 /// StopMailWork, removal goes ahead as if work had stopped.
 /// </summary>
 internal Func<AccountSettings,bool>? IsDownloadPaused { get; set; }
 internal Action<AccountSettings,bool>? SetDownloadPaused { get; set; }
 internal Func<string,Task<bool>>? StopMailWork { get; set; }
 /// <summary>
 /// Maps each folder name to its ticked state as loaded, using ordinal comparison.
 /// FolderChoicesChanged compares the grid against this to tell whether the user edited any ticks.
 /// </summary>
 private Dictionary<string,bool> _folderBaseline=new(StringComparer.Ordinal);
 public AccountsWindow(AccountSettings? current,IMailBackend backend,Func<bool>? sending=null,SettingsStore? store=null)
 {InitializeComponent();_backend=backend;_store=store??new SettingsStore();_sending=sending??(()=>false);
  // The interval offers 1 to 60 minutes and starts at 5. Every delivery-related control change
  // recomputes which panels and hints are shown.
  Interval.ItemsSource=Enumerable.Range(1,60);Interval.SelectedItem=5;Push.Checked+=(_,_)=>UpdateProtocolControls();Push.Unchecked+=(_,_)=>UpdateProtocolControls();Automatic.Checked+=(_,_)=>UpdateProtocolControls();ManualReceive.Checked+=(_,_)=>UpdateProtocolControls();DownloadMode.SelectionChanged+=(_,_)=>UpdateProtocolControls();
  // _closed lets pending loads and refreshes throw away their results instead of touching a closed
  // window.
  Closed += (_, _) =>
  {
      _closed = true;
      _load?.Cancel();
  };
  // During removal the window cannot close at all. During a folder refresh the close is deferred:
  // the refresh is cancelled, and its finally block closes the window.
  Closing += (_, e) =>
  {
      if (_removing)
      {
          e.Cancel = true;
          return;
      }
      if (_refreshing)
      {
          e.Cancel = true;
          _closeAfterRefresh = true;
          _folderRefresh?.Cancel();
          Status.Text = "Stopping folder refresh…";
      }
  };
  // AddSharedOnLoad is cleared before it runs, so it fires only once. The shared-mailbox dialog is
  // posted through the dispatcher so this handler can go on to load the account details.
  ReloadAccounts(current?.StorageIdentity);  Loaded += async (_,_)=>{ if(AddSharedOnLoad){AddSharedOnLoad=false; Dispatcher.BeginInvoke(AddShared);} await LoadSelectedAsync();};}
 /// <summary>
 /// Re-reads the accounts from the store and selects the one with the given identity, falling back
 /// to the first. For example, a null identity selects the first account. With no accounts, the
 /// management buttons and tabs are disabled and a prompt is shown.
 /// </summary>
 private void ReloadAccounts(string? identity){AccountList.ItemsSource=_store.Accounts();AccountList.SelectedItem=AccountList.Items.Cast<AccountSettings>().FirstOrDefault(a=>a.StorageIdentity==identity)??AccountList.Items.Cast<AccountSettings>().FirstOrDefault();ManageButtons.IsEnabled=AccountTabs.IsEnabled=SelectedAccount is not null;UpdateHideButton();UpdateProtocolControls();if(SelectedAccount is null){SelectedHeading.Text="No accounts yet";AccountSummary.Text="Choose Add new account to get started.";}}
 /// <summary>
 /// Keeps the current editor when it already belongs to the same account identity, so reselecting
 /// does not replace it. A save marks SignaturesChanged so the caller can react.
 /// </summary>
 internal void ShowSignatureEditor(AccountSettings account)
 {
     if (SignatureHost.Content is SignatureEditor current &&
         current.Account.StorageIdentity == account.StorageIdentity)
         return;
     var editor = new SignatureEditor(account, _store);
     editor.Saved += () =>
     {
         SignaturesChanged = true;
         Status.Text = "Signatures saved for " + account.EmailAddress + ".";
     };
     SignatureHost.Content = editor;
 }
 /// <summary>
 /// Both handlers ignore events that fire before load or after close, such as the selection change
 /// raised by ReloadAccounts in the constructor.
 /// </summary>
 private async void Account_Changed(object sender,SelectionChangedEventArgs e){if(IsLoaded&&!_closed)await LoadSelectedAsync();}
 private async void Info_Click(object sender,RoutedEventArgs e){if(IsLoaded&&!_closed)await LoadSelectedAsync();}
 /// <summary>
 /// Stores the running task so Remove_Click can await the latest load.
 /// </summary>
 private Task LoadSelectedAsync()=>_infoTask=LoadSelectedCoreAsync();
 private async Task LoadSelectedCoreAsync(){
  // Cancels any earlier load first, so only the newest load can write to the controls.
  _load?.Cancel();var cts=new CancellationTokenSource();_load=cts;var account=SelectedAccount;if(account==null)return;
        UpdateHideButton();
        ShowSignatureEditor(account);
  AccountSummary.Text="Loading account information…";
  StoragePath.Text="";
  SelectedHeading.Text=account.EmailAddress;
  InboxFirst.IsChecked=account.InboxFirstDownloads;InboxFirst.Visibility=account.IsPop?Visibility.Collapsed:Visibility.Visible;
  Automatic.IsChecked=!account.ManualReceiveOnly;ManualReceive.IsChecked=account.ManualReceiveOnly;
  // The saved interval is clamped to the list range: 90 shows as 60, and 0 shows as 1. Download
  // mode index 0 means full messages and 1 means headers only, matching SaveSync_Click. The push
  // box shows the EWS flag for EWS accounts and the EAS flag otherwise.
  Interval.SelectedItem=Math.Clamp(account.AutoSyncMinutes,1,60);DownloadMode.SelectedIndex=account.DownloadHeadersOnly==false?0:1;Push.Visibility=account.IsNativeEas||account.IsEws?Visibility.Visible:Visibility.Collapsed;Push.IsChecked=account.IsEws?account.EwsPushEnabled:account.EasPushEnabled;
  CalendarUrl.Text=account.CalendarUrl??"";ContactsUrl.Text=account.ContactsUrl??"";
  FasterDownload.IsChecked=account.PauseExtraInboxChecks;
  UpdateProtocolControls();
  // The grid and baseline are cleared before the async load, so a save made meanwhile cannot
  // compare against the previous account's folders.
  FolderGrid.IsReadOnly=account.IsPop;FolderGrid.ItemsSource=null;StorageSummary.Text="Calculating disk usage…";_folderBaseline.Clear();
  FolderHint.Text=account.IsPop?"POP downloads Inbox only. Other folders are local.":"Ticked folders are downloaded and kept in step with the server (Inbox and Sent Items first). Unticking a folder keeps the mail already saved. Deleted Items and Junk are ticked until you save your own choice. Missing a folder? Refresh the folder list.";
  (MessageStorage Storage,(int Accounts,int Unread) Counts,AccountFolderChoice[] Choices,int DraftCount,bool InitialDownload) snapshot;
  try
  {
   // Runs on a worker thread, opening storage and a read-only index. Folder choices leave out
   // folders whose names start with "[Local]" (case-insensitive) and RSS folders.
   snapshot=await Task.Run(()=>
   {
       var st=new MessageStorage(account);
       var index=new MailIndex(st,readOnly:true);
       var folders=index.ListFolders();
       var counts=index.AccountCounts();
       var attributes=index.FolderAttributesForSelection();
       var choices=folders.Where(f=>!f.FullName.StartsWith("[Local]",StringComparison.OrdinalIgnoreCase)&&
           !FolderSyncPolicy.IsRssFolder(f.FullName)).Select(f=>new AccountFolderChoice(
           f,attributes.GetValueOrDefault(f.FullName),account)).ToArray();
       var draftCount=new DraftStore(st).List(out _).Count;
       return(st,counts,choices,draftCount,AccountLocalInfo.NeedsInitialSync(st));
   },cts.Token);
   // Drops the snapshot if the window closed, a newer load cancelled this one, or the selection
   // moved to another account.
   if(_closed||cts.IsCancellationRequested||!ReferenceEquals(SelectedAccount,account))return;
   FolderGrid.ItemsSource=snapshot.Choices;
   // The baseline is taken from the same choices shown in the grid, so a fresh load counts as
   // unchanged.
   _folderBaseline=snapshot.Choices.ToDictionary(c=>c.Name,c=>c.Selected,StringComparer.Ordinal);
   ShowFirstDownload(account,snapshot.InitialDownload,snapshot.Counts.Accounts);
   AccountSummary.Text=$"{account.ProtocolDisplayName} account{(_store.IsDefault(account)?" · Default":"")}{(account.Hidden?" · Hidden (not shown or synced)":"")}\nDownloaded messages: {snapshot.Counts.Accounts:N0}\nUnread: {snapshot.Counts.Unread:N0}\nLocal drafts: {snapshot.DraftCount:N0}\nMail folders: {snapshot.Choices.Length:N0}";
   StoragePath.Text="Local data: "+snapshot.Storage.Root;
   // Disk usage is calculated in a second step, so counts and folders appear before this slower
   // summary arrives. The same staleness check guards it.
   var summary=await Task.Run(()=>AccountLocalInfo.Describe(snapshot.Storage,cts.Token),cts.Token);
   // Cancellation ends the load silently. Any other error is shown in the storage summary, but
   // only while the same account is still selected.
   if(!_closed&&!cts.IsCancellationRequested&&ReferenceEquals(SelectedAccount,account))
       StorageSummary.Text=summary;
  }catch(OperationCanceledException){return;}
  catch(Exception exception){if(!_closed&&ReferenceEquals(SelectedAccount,account))StorageSummary.Text="Cannot read account information: "+exception.Message;}}
 /// <summary>
 /// The first-download panel shows only while the initial sync is still needed, and never for POP
 /// accounts.
 /// </summary>
 private void ShowFirstDownload(AccountSettings account,bool running,int saved)
 {
  FirstDownloadPanel.Visibility=running&&!account.IsPop?Visibility.Visible:Visibility.Collapsed;
  if(!running)return;
  // Comparing with true treats a missing hook as not paused.
  var paused=IsDownloadPaused?.Invoke(account)==true;
  FirstDownloadText.Text=(paused?"Paused. ":"Downloading this account's existing mail. ")+
      $"{saved:N0} messages saved so far. New mail and sending keep working during the download. Progress is kept if you pause or close Triosync.";
  PauseDownloadButton.Content=paused?"Resume download":"Pause download";
  PauseDownloadButton.Visibility=SetDownloadPaused==null?Visibility.Collapsed:Visibility.Visible;
  FasterDownload.Visibility=account.IsEws||account.IsMicrosoft365?Visibility.Visible:Visibility.Collapsed;
 }
 /// <summary>
 /// Toggles the pause through the host hook, then reloads the details so the panel text and button
 /// label match the new state.
 /// </summary>
 private void PauseDownload_Click(object sender,RoutedEventArgs e)
 {
  var account=SelectedAccount;if(account==null||SetDownloadPaused==null)return;
  var pause=IsDownloadPaused?.Invoke(account)!=true;
  SetDownloadPaused(account,pause);
  Status.Text=pause?"Download paused. Saved progress is kept.":"Download resumes from where it stopped when you close this window.";
  _=LoadSelectedAsync();
 }
 /// <summary>
 /// Fetches the stored copy of the account so the save does not overwrite newer stored fields with
 /// this window's copy. The flag is written to both copies and to the storage root's inbox-priority
 /// setting. On failure, the checkbox reverts to the in-memory value.
 /// </summary>
 private void FasterDownload_Click(object sender,RoutedEventArgs e)
 {
  var account=SelectedAccount;if(account==null)return;
  try
  {
   var current=_store.Accounts().FirstOrDefault(a=>a.StorageIdentity==account.StorageIdentity)??
       throw new InvalidOperationException("Account was removed.");
   account.PauseExtraInboxChecks=current.PauseExtraInboxChecks=FasterDownload.IsChecked==true;
   _store.SaveProfile(current);
   InboxPriority.SetChecksPaused(new MessageStorage(account).Root,current.PauseExtraInboxChecks);
   Status.Text=current.PauseExtraInboxChecks?"Automatic new-mail checks paused until the download finishes.":"Automatic new-mail checks are on again.";
  }
  catch(Exception exception)
  {
   FasterDownload.IsChecked=account.PauseExtraInboxChecks;
   Status.Text="Could not change this setting: "+exception.Message;
  }
 }
 private void SaveModules_Click(object sender,RoutedEventArgs e)
 {
     var account=SelectedAccount;if(account==null||!CanChange())return;
     var calendar=CalendarUrl.Text.Trim();var contacts=ContactsUrl.Text.Trim();
     foreach(var value in new[]{calendar,contacts})if(value.Length>0&&(!Uri.TryCreate(value,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length>0)){Status.Text="Enter HTTPS addresses without a user name or password, or leave them blank.";return;}
     // The JSON round trip gives an independent copy, so the selected account is left unchanged if
     // saving fails.
     var next=JsonSerializer.Deserialize<AccountSettings>(JsonSerializer.Serialize(account))!;
     next.CalendarUrl=calendar;next.ContactsUrl=contacts;
     Save(next,"Calendar and contacts addresses saved.");
 }
 /// <summary>
 /// True when any grid row is missing from the baseline or its Selected value differs from the
 /// loaded one.
 /// </summary>
 private bool FolderChoicesChanged()=>FolderGrid.Items.OfType<AccountFolderChoice>()
     .Any(c=>!_folderBaseline.TryGetValue(c.Name,out var original)||original!=c.Selected);
 /// <summary>
 /// Shows a message and returns false while a removal, a folder refresh or an outgoing message is
 /// in progress.
 /// </summary>
 private bool CanChange(){if(_removing||_refreshing||_sending()){MessageBox.Show(this,"Wait for the folder refresh or outgoing message to finish.","Account busy");return false;}return true;}
 private void Add_Click(object s,RoutedEventArgs e)=>EditAccount(null);
 internal bool AddSharedOnLoad{get;set;}
 internal Func<SharedMailboxWindow,bool?>? ShowSharedDialog { get; set; }
 private void AddShared_Click(object s,RoutedEventArgs e)=>AddShared();
 internal void AddShared()
 {
  if(!CanChange())return;
  // The selected account is passed as a starting point only when it is not itself a shared
  // mailbox.
  var window=new SharedMailboxWindow(_store,SelectedAccount is {IsShared:false}?SelectedAccount:null){Owner=this};
     // The ShowSharedDialog hook lets the host display the dialog. Otherwise it is shown modally
     // here.
     var result=ShowSharedDialog!=null?ShowSharedDialog(window):window.ShowDialog();
     if(result==true&&window.SavedAccount is {} saved){AccountsChanged=true;ReloadAccounts(saved.StorageIdentity);Status.Text="Shared mailbox "+saved.EmailAddress+" added. Its folders download in the background; choose it in the folder pane.";}
 }
 private void Edit_Click(object s,RoutedEventArgs e){if(SelectedAccount is {} account)EditAccount(account);}
 /// <summary>
 /// A null account opens the settings window for a new account. On save, the list reloads with the
 /// saved account selected.
 /// </summary>
 private void EditAccount(AccountSettings? account){if(!CanChange())return;var window=new SettingsWindow(account,activateOnSave:false){Owner=this};if(window.ShowDialog()==true&&window.SavedAccount is {} saved){AccountsChanged=true;ReloadAccounts(saved.StorageIdentity);Status.Text="Account saved. Use Send / Receive in the main window to check mail.";}}
 private void Default_Click(object s,RoutedEventArgs e){
  var account=SelectedAccount;
  if(account==null||!CanChange())return;
  try{_store.SetDefault(account);AccountsChanged=true;ReloadAccounts(account.StorageIdentity);Status.Text="Default account saved.";}
  catch(Exception exception){MessageBox.Show(this,exception.Message,"Cannot set default");}}
        private void UpdateHideButton()
        {
            var account = SelectedAccount;
            if (account is null)
            {
                HideButton.Content = "Hide account";
                return;
            }
            HideButton.Content = account.Hidden ? "Show account" : "Hide account";
        }
        /// <summary>
        /// Toggles the hidden flag. Only invalid-operation, IO and access errors are caught and
        /// shown.
        /// </summary>
        private void Hide_Click(object sender, RoutedEventArgs e)
        {
            var account = SelectedAccount;
            if (account is null || !CanChange()) return;
            var hide = !account.Hidden;
            try
            {
                _store.SetHidden(account, hide);
                AccountsChanged = true;
                ReloadAccounts(account.StorageIdentity);
                Status.Text = hide
                    ? account.EmailAddress + " is hidden: it is not shown or synced. Its mail stays on this computer."
                    : account.EmailAddress + " is shown again and syncs as before.";
            }
            catch (InvalidOperationException exception)
            {
                MessageBox.Show(this, exception.Message,
                    hide ? "Cannot hide account" : "Cannot show account");
            }
            catch (IOException exception)
            {
                MessageBox.Show(this, exception.Message,
                    hide ? "Cannot hide account" : "Cannot show account");
            }
            catch (UnauthorizedAccessException exception)
            {
                MessageBox.Show(this, exception.Message,
                    hide ? "Cannot hide account" : "Cannot show account");
            }
        }
        /// <summary>
        /// The steps run in order: confirm, block other work, wait for the running info load, ask
        /// the host to stop mail work, optionally delete local data, then remove the account from
        /// the store and close.
        /// </summary>
        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            var account = SelectedAccount; if (account == null || !CanChange()) return;
            var confirm = new RemoveAccountWindow(account) { Owner = this };
            if (confirm.ShowDialog() != true) return;
            // Setting _removing also makes the Closing handler refuse to close while the removal
            // runs.
            _removing = true; _load?.Cancel(); AccountList.IsEnabled = false; ManageButtons.IsEnabled = false; AccountTabs.IsEnabled = false;
            try
            {
                // Waits for the running info load so it is not reading storage that is about to be
                // deleted.
                await _infoTask.ConfigureAwait(true);
                var stopped = StopMailWork is null || await StopMailWork("Stopping mail work before removing " + account.EmailAddress + "…");
                if (!stopped) { Status.Text = "Mail work is still finishing. Try Remove again in a moment."; return; }
                if (confirm.DeleteLocalData)
                {
                    Status.Text = "Removing the account and its mail from this computer…";
                    // The remaining accounts are passed to the deletion routine along with the
                    // account being removed.
                    var others=_store.Accounts().Where(a=>a.StorageIdentity!=account.StorageIdentity).ToArray();
                    await Task.Run(()=>AccountDataRemoval.Delete(account,others));
                }
                _store.RemoveAccount(account);
                AccountsChanged = true;
                RequestedAction = "Removed";
                // Cleared before Close, because otherwise the Closing handler would cancel the
                // close.
                _removing = false;
                Close();
            }
            catch (Exception exception)
            {
                // Deletion runs before the store entry is removed, so a failure can leave some
                // files deleted while the account is still listed.
                MessageBox.Show(this,
                    "Account removal could not finish. Some local files may have been removed if deletion was selected.\n\n" + exception.Message,
                    "Cannot remove account");
            }
            finally
            {
                // The finally block runs after a successful Close too. It re-enables the controls
                // and clears the flag on every path.
                _removing = false;
                AccountList.IsEnabled = true;
                ManageButtons.IsEnabled = true;
                AccountTabs.IsEnabled = true;
            }
        }
 private void SaveSync_Click(object sender,RoutedEventArgs e)
 {
     var account=SelectedAccount;if(account==null||!CanChange())return;
     var next=JsonSerializer.Deserialize<AccountSettings>(JsonSerializer.Serialize(account))!;
     // Commit pending cell and row edits before reading the folder choices.
     FolderGrid.CommitEdit(DataGridEditingUnit.Cell,true);FolderGrid.CommitEdit(DataGridEditingUnit.Row,true);
     // Folder choices are applied only when the user changed a tick. Untouched defaults, such as
     // Deleted Items and Junk, therefore stay unsaved.
     if(!account.IsPop&&FolderGrid.Items.Count>0&&FolderChoicesChanged())
     {
      next=AccountFolderChoice.Apply(next,FolderGrid.Items.OfType<AccountFolderChoice>());
     // Receives both the old and the new settings.
     SpecialFolderSyncWarning.Apply(account,next);
     }
     next.ManualReceiveOnly=ManualReceive.IsChecked==true;
     // Switching from manual receive back to automatic always re-enables automatic sync.
     if(!next.ManualReceiveOnly)next.AutoSyncEnabled=true;
     if(!account.IsPop)next.InboxFirstDownloads=InboxFirst.IsChecked==true;
     // The interval and AutoSyncEnabled are written only when push is not in effect. For example,
     // on an EWS account with push ticked, the saved AutoSyncMinutes stays as it was.
     if(!(account.IsNativeEas||account.IsEws)||Push.IsChecked!=true){next.AutoSyncEnabled=!next.ManualReceiveOnly;next.AutoSyncMinutes=(int)(Interval.SelectedItem??5);}
     if(account.IsNativeEas)next.EasPushEnabled=Push.IsChecked==true;
     if(account.IsNativeEas || account.IsEws)next.DownloadHeadersOnly=DownloadMode.SelectedIndex==1;
     if(account.IsEws)next.EwsPushEnabled=Push.IsChecked==true;
     Save(next,"Mail sync settings saved. They apply from the next check; saved mail and download progress are kept.");}
 /// <summary>
 /// On success, reloads the list with the same identity selected. On failure, shows the error and
 /// leaves the window's copy as it was.
 /// </summary>
 private void Save(AccountSettings next,string message){try{_store.SaveProfile(next);AccountsChanged=true;ReloadAccounts(next.StorageIdentity);Status.Text=message;}catch(Exception error){MessageBox.Show(this,error.Message,"Could not save account");}}
 /// <summary>
 /// Recomputes visibility from the selected account and the controls' current unsaved state, so it
 /// runs whenever those controls change.
 /// </summary>
 private void UpdateProtocolControls(){
  var account=SelectedAccount;if(account==null)return;
  InboxFirst.Visibility=InboxFirstHint.Visibility=account.IsPop||account.IsMicrosoft365?Visibility.Collapsed:Visibility.Visible;
  FoldersSection.Visibility=account.IsPop?Visibility.Collapsed:Visibility.Visible;
  DavSection.Visibility=account.IsMicrosoft365?Visibility.Collapsed:Visibility.Visible;
  Push.Visibility=account.IsNativeEas||account.IsEws?Visibility.Visible:Visibility.Collapsed;DownloadModePanel.Visibility=account.IsNativeEas || account.IsEws?Visibility.Visible:Visibility.Collapsed;
  // Push counts only for EAS and EWS accounts, even if the hidden checkbox is ticked.
  bool push=(account.IsNativeEas || account.IsEws)&&Push.IsChecked==true;
  ScheduledPanel.Visibility=push?Visibility.Collapsed:Visibility.Visible;
  // Manual receive disables both the schedule and the push option.
  bool automatic=ManualReceive.IsChecked!=true;ScheduledPanel.IsEnabled=Push.IsEnabled=automatic;
  DeliveryHint.Text=!automatic?"Automatic checks are off for this account. Mail arrives when you click Send / Receive.":push?"The server tells Triosync about new mail as it arrives.":"Triosync checks for new mail in the background at this interval.";
  OfflineMailHint.Text=(account.IsNativeEas || account.IsEws)&&DownloadMode.SelectedIndex==1?"Downloaded messages are available offline. Headers-only messages need a connection when opened.":"Downloaded messages and attachments are available on this computer, even without a connection.";
        SyncModeHint.Text ="Saving keeps all downloaded mail and download progress.";
  CapabilitiesHint.Text=account.IsPop ? "POP receives Inbox mail only. Leave-on-server and retention options are under Account → Edit Account. Calendar, contacts, tasks and notes stay on this computer unless you add a calendar or contacts server below." : account.IsMicrosoft365 ? "Microsoft 365 calendar, contacts and To Do tasks are read from your Microsoft account. Notes stay on this computer." : account.IsEws ? "Exchange/Kerio calendar is synchronized through the mail connection. Contacts use the contacts server below. Tasks and notes stay on this computer." : "Calendar and contacts use the server addresses below, if your provider has them. Tasks and notes stay on this computer.";
  // Visibility depends on the saved URLs, not on text typed but not yet saved.
  SyncModulesButton.Visibility=string.IsNullOrWhiteSpace(account.CalendarUrl) && string.IsNullOrWhiteSpace(account.ContactsUrl) ? Visibility.Collapsed : Visibility.Visible;
  InboxFirstHint.Text="Leave unticked to download every ticked folder: Inbox, Sent Items, then the rest.";}
 /// <summary>
 /// A Tag of "All" ticks every folder. Any other sender leaves only INBOX ticked
 /// (case-insensitive). The grid is then refreshed to redraw the rows.
 /// </summary>
 private void SelectFolders_Click(object sender,RoutedEventArgs e){
  var account=SelectedAccount;
  if(account==null || account.IsPop)return;
  foreach(var choice in FolderGrid.Items.OfType<AccountFolderChoice>())
   choice.Selected=(sender as FrameworkElement)?.Tag?.ToString()=="All"||choice.Name.Equals("INBOX",StringComparison.OrdinalIgnoreCase);
  FolderGrid.Items.Refresh();
 }
 /// <summary>
 /// Mail work is stopped first, then the list is locked while folders are discovered. A 30-second
 /// timeout token also serves as the cancel signal used by the Closing handler.
 /// </summary>
 private async void RefreshFolders_Click(object sender,RoutedEventArgs e){
  var account=SelectedAccount;if(account==null||!CanChange())return;
  if(StopMailWork!=null&&!await StopMailWork("Pausing mail briefly to read the folder list…")){Status.Text="Mail work is still finishing. Try again in a moment.";return;}
  _refreshing = true; AccountList.IsEnabled = false; Status.Text="Refreshing folder names for "+account.EmailAddress+"…";
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));_folderRefresh=timeout;
  try{ await Task.Run(()=>{
   // Task.Run unwraps the returned Task, so the await waits for discovery itself, not just for the
   // lambda to return.
   var storage=new MessageStorage(account);return _backend.DiscoverFoldersAsync(
    account,new MailIndex(storage,readOnly:true),timeout.Token);
  },timeout.Token); if(!_closed){ Status.Text="Server folder list refreshed.";await LoadSelectedAsync();}}
  catch(Exception error){ if(!_closed)Status.Text="Folder refresh failed: "+error.Message; }
  finally { _refreshing=false;_folderRefresh=null;AccountList.IsEnabled=true;if(_closeAfterRefresh)Close(); } }
 /// <summary>
 /// The button's Tag becomes RequestedAction for the caller to run after closing. "Folder" needs a
 /// selected grid row that the saved settings already sync, so a newly ticked but unsaved folder is
 /// refused.
 /// </summary>
 private void Request_Click(object sender,RoutedEventArgs e){
  if(SelectedAccount==null || !CanChange())return;
  RequestedAction=(sender as FrameworkElement)?.Tag?.ToString()??"";
  if(RequestedAction=="Folder"){
   if(FolderGrid.SelectedItem is not AccountFolderChoice choice){Status.Text="Select a folder first.";RequestedAction="";
   return;
   }
   if(!FolderSyncPolicy.IsEnabled(SelectedAccount,choice.Name,choice.Attributes)){Status.Text="Tick this folder and save before syncing it.";RequestedAction="";return;}
   RequestedFolder=choice.Name;
  }
  Close();
 }
}
