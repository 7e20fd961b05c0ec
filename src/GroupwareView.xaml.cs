/*
 * Shows one account's contacts, server tasks or calendar items from rows saved on this computer,
 * filters them by a search box, and syncs or deletes them through Microsoft 365 (Graph), EWS or
 * DAV services. Configure sets the mode and clears the view, then Reload reads the saved rows and
 * Filter rebuilds the grid, contact panes and calendar. SyncNowAsync and RemoveRow share the
 * cancellation field, which is also the busy flag, and SetBusy turns the commands on and off to
 * match it. When Microsoft 365 raises a consent error, the user is asked to confirm, access is
 * granted, and the operation is retried once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using DesktopMail.Core;

namespace DesktopMail;

public partial class GroupwareView : UserControl
{
 /// <summary>
 /// Busy exactly while a sync or server delete holds a cancellation source; both clear it in their
 /// finally blocks.
 /// </summary>
 public bool IsBusy => cancellation != null;
 /// <summary>
 /// Only requests cancellation of the sync/delete token and the calendar token; it does not wait
 /// for the work to end.
 /// </summary>
 public void Stop() { cancellation?.Cancel(); calendarCancellation?.Cancel(); }
 /// <summary>
 /// Replaceable hooks for showing the dialogs; by default each window is shown modally.
 /// </summary>
 internal Func<RecurrenceWindow, bool?> ShowRecurrenceDialog { get; set; } = w => w.ShowDialog();
 internal Func<GroupwareEditWindow, bool?> ShowOccurrenceEditor { get; set; } = w => w.ShowDialog();
 double timeScroll = -1;
 /// <summary>
 /// Compared case-insensitively, so calendar names that differ only in letter case count as one.
 /// </summary>
 readonly HashSet<string> hiddenCalendars = new(StringComparer.OrdinalIgnoreCase);
 Dictionary<string,string> calendarOfFile = [];
 List<string> calendarNames = [];

 readonly Dictionary<int, Button> viewButtons = [];
 readonly List<(CalendarEntry Entry,Border Border,TextBlock Text)> chipVisuals = [];
 readonly List<(DateTime Day,Border Cell,System.Windows.Media.Brush Brush)> dayCells = [];
 string contactFolder = "All", contactView = PeopleView;
 readonly Dictionary<string,Button> contactViewButtons = [];
 /// <summary>
 /// Loaded reloads only if no offline load has happened yet; becoming visible reloads every time
 /// unless a sync is running, since a finished sync reloads on its own.
 /// </summary>
 public GroupwareView() { InitializeComponent(); BuildCalendarChrome(); Loaded += (_,_)=>{ if(IsVisible && !offlineLoaded && storage!=null) Reload(); }; IsVisibleChanged += (_,_)=>{ if(IsVisible && storage!=null && !IsBusy) Reload(); }; }
 readonly DavService service = new();
 IReadOnlyList<GroupwareRow> rows = Array.Empty<GroupwareRow>();
 DateTime displayDay = DateTime.Today;
 IReadOnlyList<CalendarEntry> calendarEntries = Array.Empty<CalendarEntry>();
 internal Func<AccountSettings,CancellationToken,Task> GrantMicrosoftOrganizerAccess { get; set; } =
  (a,ct)=> Microsoft365Auth.AcquireAsync(a,true,ct,Microsoft365Auth.OrganizerScopes);
 /// <summary>
 /// With this default, consent counts as granted without asking the user unless the hook is
 /// replaced.
 /// </summary>
 internal Func<bool> ConfirmMicrosoftConsent { get; set; } = () => true;

 /// <summary>
 /// Throws while busy so a running sync cannot keep writing for the previous account; pending
 /// calendar work is invalidated and cancelled before the account is swapped.
 /// </summary>
 public void Configure(AccountSettings settings, MessageStorage local, bool people, bool serverTasks = false)
 {
  IsEnabled = true;
  if(IsBusy) throw new InvalidOperationException("Wait for Calendar/People sync to finish before changing accounts.");
  calendarRevision++; calendarCancellation?.Cancel();
  account=settings; storage=local; contacts=people; tasks=serverTasks;
  Heading.Text=people?"Contacts":tasks?"Server Tasks":"Calendar";
  Status.Text=people?"Select a person to see their details. Double-click to edit; Sync gets the latest contacts from the server.":"Double-click an appointment to open it. Meetings you organize can be changed here; invitations from others are changed by their organizer.";
  // Calendar controls and the reminder button are hidden for contacts and tasks, the email button
  // appears only for contacts, and contacts use the card instead of the details text.
  ContactMode.Visibility=Visibility.Collapsed; CalendarControls.Visibility=people||tasks?Visibility.Collapsed:Visibility.Visible; ReminderAction.Visibility=people||tasks?Visibility.Collapsed:Visibility.Visible; EmailAction.Visibility=people?Visibility.Visible:Visibility.Collapsed; ContactsSummary.Visibility=ContactCard.Visibility=people?Visibility.Visible:Visibility.Collapsed; Details.Visibility=people?Visibility.Collapsed:Visibility.Visible;
  // Column 0 is hidden for contacts; headers and the New button text change per mode.
  ItemsGrid.Columns[0].Visibility=people?Visibility.Collapsed:Visibility.Visible; ItemsGrid.Columns[1].Header=people?"Name":"Name / Subject"; ItemsGrid.Columns[5].Header=people?"Company":"Location / Company"; NewAction.Content=people?"Add contact…":"New…";
  // Column 2 is hidden for contacts, and columns 3 and 4 are shown only for contacts.
  ItemsGrid.Columns[2].Visibility=people?Visibility.Collapsed:Visibility.Visible; ItemsGrid.Columns[3].Visibility=ItemsGrid.Columns[4].Visibility=people?Visibility.Visible:Visibility.Collapsed;
   // Clearing offlineLoaded lets the Loaded handler reload later if the control is not visible
   // yet.
   SearchBox.Text=""; ItemsGrid.SelectedItem=null; offlineLoaded=false; ApplyCalendarChrome(); if(!people && !tasks) CalendarMode.SelectedIndex=4; rows=Array.Empty<GroupwareRow>(); ItemsGrid.ItemsSource=null; ContactCard.DataContext=null; Details.Text="";
  // When hidden, the reload waits for the Loaded or IsVisibleChanged handlers.
  if(IsVisible) Reload();
 }

 public void RefreshData() => Reload();
 public void ClearAccount()
 {
  // IsEnabled=false disables the whole control until Configure turns it back on.
  Stop(); calendarRevision++; account=null; storage=null; rows=Array.Empty<GroupwareRow>(); calendarEntries=Array.Empty<CalendarEntry>(); ItemsGrid.ItemsSource=null; ContactCard.DataContext=null; Details.Text=""; CalendarHost.Children.Clear(); selectedEntry=null; Status.Text="Add an account to use this view."; IsEnabled=false;
 }

 /// <summary>
 /// Reads synchronously from storage; on failure the previous rows stay and only the status text
 /// changes.
 /// </summary>
 void Reload()
 {
  try
  {
   // The flag picks contact rows or calendar rows; events and tasks both arrive here and Filter
   // separates them by Kind.
   rows=storage==null?Array.Empty<GroupwareRow>():service.Read(storage,contacts);
   calendarEntries=Array.Empty<CalendarEntry>();
   offlineLoaded=true;
   Filter();
  }
  catch(Exception ex) { Status.Text="Cannot read the saved items: "+ex.Message; }
 }
 void Filter()
 {
  // Event handlers can fire during InitializeComponent, before the named elements exist.
  if(ItemsGrid is null || SearchBox is null) return;
  var query=SearchBox.Text.Trim();
  // In contacts mode every row kind passes; otherwise only Kind "Task" or "Event" rows pass. The
  // search is a case-insensitive substring over the joined fields, so an empty query matches all,
  // and "REVIEW" matches a title "Budget review".
  IEnumerable<GroupwareRow> visible=rows.Where(r=>(contacts || (tasks?r.Kind=="Task":r.Kind=="Event")) && (r.Title+" "+r.Email+" "+r.Phone+" "+r.When+" "+r.Location+(r.Card is {} c?" "+c.JobTitle+" "+c.BusinessPhone+" "+c.HomePhone+" "+c.MobilePhone+" "+c.Email2+" "+c.Email3:"")).Contains(query,StringComparison.OrdinalIgnoreCase));
  // Contacts are also limited to the chosen folder and sorted by name, culture-aware and ignoring
  // case; other modes keep storage order.
  if(contacts) { RenderContactFolders(); visible=visible.Where(InContactFolder).OrderBy(r=>r.Title,StringComparer.CurrentCultureIgnoreCase); }
  ItemsGrid.ItemsSource=visible.ToList();
  if(contacts) RefreshPeople();
  if(contacts) { EditAction.IsEnabled=ItemsGrid.SelectedItem is not null && !IsBusy; EmailAction.IsEnabled=ItemsGrid.SelectedItem is not null && !IsBusy; }
  // The first count covers only the filtered contacts, while the email count covers every loaded
  // row regardless of the search.
  if(contacts) { ContactsSummary.Text=$"{ItemsGrid.Items.Count:N0} contacts · {rows.Count(r=>!string.IsNullOrWhiteSpace(r.Email)):N0} with email"; UpdateContactCommands(); }
  RenderCalendar();
 }
 void CalendarMode_Changed(object sender,SelectionChangedEventArgs e) { if(CalendarSurface is not null) Filter(); }
 void Search_Changed(object sender, TextChangedEventArgs e) => Filter();
 void Selection_Changed(object sender,SelectionChangedEventArgs e)
 {
  if(RemoveAction is not null) RemoveAction.IsEnabled=ItemsGrid.SelectedItem is not null && !IsBusy;
  if(ReminderAction is not null) ReminderAction.IsEnabled=ItemsGrid.SelectedItem is not null && !IsBusy;
  // Hides the detail pane (height 0) when nothing is selected, in a visual calendar mode, or in
  // the contacts People view; otherwise it is 130 pixels tall.
  if(DetailRow is not null) DetailRow.Height=new System.Windows.GridLength(ItemsGrid.SelectedItem is null || CalendarVisual || (contacts && contactView==PeopleView)?0:130);
  if(EditAction is not null) EditAction.IsEnabled=ItemsGrid.SelectedItem is not null && !IsBusy;
  if(contacts) EmailAction.IsEnabled=ItemsGrid.SelectedItem is not null && !IsBusy;
  if(Details is not null) Details.Text=(ItemsGrid.SelectedItem as GroupwareRow) is {} r?r.Title+"\n"+r.When+"\n"+r.Details:"";
  UpdateContactCommands();
 }
 /// <summary>
 /// SyncNowAsync handles its own exceptions, so none escape this async void handler.
 /// </summary>
 async void Sync_Click(object sender,RoutedEventArgs e) => await SyncNowAsync(interactive:true);

 internal Func<AccountSettings,GraphSession?>? MicrosoftSessionFactory { get; set; }

 /// <summary>
 /// Returns false with no account or storage, while another sync runs, or on any failure. The
 /// linked token lets both the parent token and Stop cancel the run.
 /// </summary>
 public async Task<bool> SyncNowAsync(CancellationToken parent = default, bool interactive = false)
 {
  if(account==null || storage==null || cancellation!=null) return false;
  cancellation=CancellationTokenSource.CreateLinkedTokenSource(parent); SetBusy(true);
  // Local copies keep the sync on the original account even if ClearAccount nulls the fields
  // meanwhile.
  var current=account; var local=storage;
  try
  {
   // Progress is created on the UI thread, so its reports come back there to set Status.
   var ct=cancellation.Token; var progress=new Progress<string>(s=>Status.Text=s);
   if(current.IsMicrosoft365)
   {
    GraphOrganizerResult result;
    try
    {
     result=await Task.Run(()=>new GraphOrganizerService().SyncAsync(current,local,contacts,progress,ct,MicrosoftSessionFactory?.Invoke(current)),ct);
    }
    catch(OrganizerConsentRequiredException) when(interactive)
    {
     if(!ConfirmMicrosoftConsent()) { Status.Text="Microsoft 365 Calendar, Contacts and Tasks were not synchronized. Permission was not granted."; return false; }
     Status.Text="Waiting for Microsoft sign-in to allow Calendar, Contacts and Tasks…";
     // After access is granted the sync is retried once; a second consent error reaches the outer
     // catch.
     await GrantMicrosoftOrganizerAccess(current,ct);
     result=await Task.Run(()=>new GraphOrganizerService().SyncAsync(current,local,contacts,progress,ct,MicrosoftSessionFactory?.Invoke(current)),ct);
    }
    // Any warnings from the service are joined with spaces onto the end of the message.
    Reload(); Status.Text=$"{result.Items:N0} {(contacts?"contacts":"calendar items and tasks")} synchronized from Microsoft 365"+(contacts?" (read-only in this version; change contacts in Outlook on the web).":". Appointments can be created and changed here; To Do tasks are read-only.")+(result.Warnings.Count>0?" "+string.Join(" ",result.Warnings):""); return true;
   }
   // EWS accounts use the EWS service only for the calendar; contacts and tasks on an EWS account
   // still go through the DAV service, and with no calendar address only its task lists (as DavTaskSource syncs them).
   var count=await Task.Run(()=>current.IsEws && !contacts && !tasks ? new EwsCalendarService().SyncAsync(current,local,progress,ct) : service.SyncAsync(current,local,contacts,progress,ct,tasksOnly:tasks && current.IsEws && string.IsNullOrWhiteSpace(current.CalendarUrl)),ct);
   // The note about pending items is added only when the service still reports locally saved items
   // as pending.
   Status.Text=$"{count:N0} {(contacts?"contacts":tasks?"tasks":"calendar items")} synced from the server."+(service.PendingAccepted(local,contacts)>0?" Items you just saved are shown until the server confirms them.":"");
   Reload();
   return true;
  }
  catch(OperationCanceledException) { Status.Text="Sync stopped. What was already on this computer is kept."; }
  catch(OrganizerConsentRequiredException ex) { Status.Text=ex.Message; }
  catch(Exception ex) { Status.Text="Sync failed: "+ex.Message; }
  finally { cancellation.Dispose(); cancellation=null; SetBusy(false); }
  return false;
 }
 internal Func<AccountSettings,CancellationToken,Task> GrantMicrosoftCalendarWrite { get; set; } =
  (a,ct)=> Microsoft365Auth.AcquireAsync(a,true,ct,GraphCalendarWriter.WriteScopes);

 void Remove_Click(object sender,RoutedEventArgs e)
 {
  // In calendar mode the active calendar entry takes precedence over the grid selection.
  if(!contacts && !tasks && ActiveEntry is {} visiblyDeleted) { DeleteEntry(visiblyDeleted); return; }
  if(ItemsGrid.SelectedItem is GroupwareRow row) RemoveRow(row);
 }
 /// <summary>
 /// Checked in order: calendar entries stored only locally, local contacts, Microsoft 365, then the
 /// EWS or DAV server. The local cases need no network and never set the busy state.
 /// </summary>
 async void RemoveRow(GroupwareRow row)
 {
  if(account==null || storage==null || IsBusy) return;
  if(!contacts && !tasks && LocalCalendar.Contains(storage,row.File))
  {
   if(MessageBox.Show(Window.GetWindow(this), "Delete "+row.Title+"? It is saved on this computer only.","Delete calendar entry",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
   LocalCalendar.Remove(storage,row.File); Reload(); return;
  }
  if(contacts && LocalContacts.Contains(storage,row.File))
  {
   if(MessageBox.Show(Window.GetWindow(this), "Remove this local contact?","Remove contact",MessageBoxButton.YesNo)!=MessageBoxResult.Yes) return;
   LocalContacts.Remove(storage,row.File); Reload(); return;
  }
  if(account.IsMicrosoft365)
  {
   if(!contacts && !tasks)
   {
    var eventId=GraphEventId(row);
    // No Graph event id means the row has not come from a Microsoft 365 sync yet.
    if(eventId==null) { Status.Text="Sync the calendar before deleting this item."; return; }
    // Uses ConfirmCalendar when set, otherwise DefaultConfirm.
    if(!(ConfirmCalendar??DefaultConfirm)("Delete calendar entry","Delete "+row.Title+" from your Microsoft 365 calendar? Outlook and your phone will also see the removal. For a meeting you organized, Microsoft 365 tells the attendees.")) return;
    var acc=account;
    await RunCalendarActionAsync("Deleting from Microsoft 365…",row.Title+" deleted from your Microsoft 365 calendar.",ct=>GraphWriteAsync(acc,(w,t)=>w.DeleteAsync(eventId,t),ct),resyncDav:true);
    return;
   }
   // Microsoft 365 contacts and tasks cannot be deleted here; only an information box is shown.
   MessageBox.Show(Window.GetWindow(this), MicrosoftReadOnlyMessage,"Read-only Microsoft 365 item",MessageBoxButton.OK,MessageBoxImage.Information); return;
  }
  // The whole file is read to detect a recurring series so the prompt can warn that all
  // occurrences go; contacts are never checked.
  var series=!contacts && CalendarSeries.IsSeries(File.ReadAllText(row.File));
  if(MessageBox.Show(Window.GetWindow(this), (series?"Delete the entire recurring series ":"Delete ")+row.Title+" from the server and this list? Other clients will also see the removal. For meetings, the server may notify participants. The saved original file remains on this computer.","Delete "+(contacts?"contact":tasks?"task":"calendar entry"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
  // A fresh, unlinked source; Stop can still cancel it through the shared field.
  cancellation=new CancellationTokenSource(); SetBusy(true);
  try
  {
  // Items that EwsCalendarService finds are deleted through EWS; all others go through the DAV
  // resource lookup.
  var ewsReminder=EwsCalendarService.Item(storage,row.File);
  if(ewsReminder!=null){ await new EwsCalendarService().DeleteAsync(account,storage,ewsReminder,cancellation.Token); selectedEntry=null; Reload(); Status.Text=calendarNotice="Deleted on the server.";}
  else
  {
  // A row with no server resource throws, and the catch below shows "Sync this entry before
  // removing it."
  var remove=service.Resource(storage,contacts,row.File) ?? throw new InvalidOperationException("Sync this entry before removing it.");
  await service.RemoveAsync(account,storage,contacts,remove,cancellation.Token,tasks);selectedEntry=null;
  Reload(); Status.Text=calendarNotice="Deleted from the server and this list.";
  }
  }
  catch(Exception ex){ Status.Text="The server did not confirm the delete: "+ex.Message; }
  finally { cancellation.Dispose(); cancellation=null; SetBusy(false); }
 }
 /// <summary>
 /// Edit, email, remove and reminder need a selection as well as not being busy; Cancel is enabled
 /// only while busy.
 /// </summary>
 void SetBusy(bool busy) { NewAction.IsEnabled=ImportAction.IsEnabled=!busy; SyncAction.IsEnabled=!busy; EditAction.IsEnabled=EmailAction.IsEnabled=RemoveAction.IsEnabled=!busy && ItemsGrid.SelectedItem!=null; ReminderAction.IsEnabled=!busy && ItemsGrid.SelectedItem!=null; CancelAction.IsEnabled=busy; UpdateCalendarCommands(); UpdateContactCommands(); }
 void Item_DoubleClick(object sender, MouseButtonEventArgs e) { if(IsBusy || e.OriginalSource is not DependencyObject source) return; // in-progress sync will refresh this view and may remove the selected row
            // ContainerFromElement finds the row holding the clicked element, so double-clicks on
            // headers or empty space do nothing.
            if(sender is ItemsControl list && ItemsControl.ContainerFromElement(list,source) is FrameworkElement {DataContext:GroupwareRow item}) {e.Handled=true; EditItem(item);} }
 void New_Click(object sender, RoutedEventArgs e) => EditItem();
 /// <summary>
 /// Reminders exist only in calendar mode.
 /// </summary>
 void Reminder_Click(object sender,RoutedEventArgs e) { if(!contacts && !tasks && ItemsGrid.SelectedItem is GroupwareRow item) EditItem(item,focusReminder:true); }
 void Edit_Click(object sender, RoutedEventArgs e)
 {
  if(ItemsGrid.SelectedItem is GroupwareRow item) EditItem(item);
  else Status.Text="Select an item first.";
 }
 void Import_Click(object sender, RoutedEventArgs e)
 {
  if(IsBusy) return;
  var dialog=new OpenFileDialog { Filter=contacts?"vCard|*.vcf":"iCalendar|*.ics" };
  if(dialog.ShowDialog(Window.GetWindow(this))!=true) return;
  // The limit is 4 × 1024 × 1024 = 4,194,304 bytes, checked before reading; the text opens in the
  // editor as a new item.
  try { if(new FileInfo(dialog.FileName).Length>4L*1024*1024) throw new InvalidOperationException("Choose a resource smaller than 4 MB."); EditItem(null,File.ReadAllText(dialog.FileName)); }
  catch(Exception ex) { Status.Text="Import failed: " + ex.Message; }
 }

	/// <summary>
	/// True only when the first ORGANIZER line holds "mailto:" and the address after it differs,
	/// ignoring case, from the account's address. No organizer, no account or no mailto gives
	/// false; adding 7 skips the seven characters of "mailto:".
	/// </summary>
	internal bool IsMicrosoftInvitation(string ics)
 {
  var organizer=GroupwareEditor.Lines(ics).FirstOrDefault(l=>l.StartsWith("ORGANIZER",StringComparison.OrdinalIgnoreCase));
  if(organizer==null || account==null) return false;
  var address=organizer.IndexOf("mailto:",StringComparison.OrdinalIgnoreCase); return address >= 0 && !organizer[(address+7)..].Trim().Equals(account.EmailAddress,StringComparison.OrdinalIgnoreCase);
 }

 /// <summary>
 /// A requested Teams meeting with no join URL adds a note that none was added; the invitation note
 /// appears only for a newly created item with attendees.
 /// </summary>
 internal static string TeamsSaveStatus(GroupwareEdit edit,string? joinUrl,bool created)
 {
  var status="Saved to Microsoft 365.";
  if(edit.TeamsMeeting) status+=joinUrl!=null?" Teams meeting added.":" Microsoft 365 did not add a Teams meeting (Teams may not be available for this account).";
  if(EwsCalendarService.HasAttendees(edit) && created) status+=" Microsoft 365 sends the invitations.";
  return status;
 }

 internal async Task GraphWriteAsync(AccountSettings current,Func<GraphCalendarWriter,CancellationToken,Task> write,CancellationToken ct)
 {
  try
  {
   // The session factory is optional; when it is null the writer gets a null session.
   await write(new GraphCalendarWriter(current,MicrosoftWriteSessionFactory?.Invoke(current)),ct);
  }
  catch(OrganizerConsentRequiredException)
  {
   var allowed=false;
   // Asks on the UI thread through the Dispatcher, since the write may be running off it.
   await Dispatcher.InvokeAsync(()=>{ allowed=ConfirmMicrosoftConsent(); Status.Text="Waiting for Microsoft sign-in to allow changes to your calendar…"; });
   if(!allowed) throw new InvalidOperationException("Microsoft 365 did not get permission to change your calendar, so nothing was changed.");
   await GrantMicrosoftCalendarWrite(current,ct);
   // Retried once with a new writer; a second consent error propagates to the caller.
   await write(new GraphCalendarWriter(current,MicrosoftWriteSessionFactory?.Invoke(current)),ct);
  }
 }

 /// <summary>
 /// Syncs calendar items only, since the contacts flag is false.
 /// </summary>
 internal Task RefreshMicrosoftCalendarAsync(AccountSettings current,MessageStorage local,IProgress<string>? progress,CancellationToken ct)
  => new GraphOrganizerService().SyncAsync(current,local,false,progress,ct,MicrosoftSessionFactory?.Invoke(current));
}
