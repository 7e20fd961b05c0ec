/*
 * Handles mail actions in the main window: opening drafts, starting replies, moving or copying
 * messages, running delete, archive and read-state changes on the server, building message
 * previews, marking messages read, and previewing or opening attachments. Slow work such as
 * parsing, server calls and index writes runs inside Task.Run, and the awaits return to the UI
 * thread before controls are touched. Several fields are shared across calls. _workingCts allows
 * one server action at a time. _previewVersion lets a newer selection discard an older preview
 * load. _readSends keeps at most one pending EWS read-status send per account identity.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;
using MimeKit;

namespace DesktopMail;

public partial class MainWindow
{
    /// <summary>
    /// Returns silently during an archive operation or when no account or storage is loaded. A
    /// compose tab opens only if the drafts dialog returns true and a draft is selected; the draft
    /// goes in as the fourth ComposeWindow argument.
    /// </summary>
    void OpenDrafts_Click(object sender, RoutedEventArgs e)
    {
        if (_archiveOperation || _account == null || _storage == null) return;
        try
        {
            var drafts = new DraftStore(_storage);
            var window = new DraftsWindow(drafts) { Owner = this };
            if (window.ShowDialog() != true || window.SelectedDraft is not { } d) return;
            OpenComposeTab(new ComposeWindow(_account, _storage, null, d, null, _settings.VisibleAccounts()), _account, _storage);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot open draft"); }
    }

    /// <summary>
    /// The reply kind comes from the sender's Tag parsed as a ResponseKind. A sender that is not a
    /// FrameworkElement, or a Tag that does not parse, ends the handler without a message. Nothing
    /// happens while the PST host is visible.
    /// </summary>
    async void Response_Click(object sender, RoutedEventArgs e)
    {
        if (PstHost.Visibility == Visibility.Visible) return;
        if (_archiveOperation) return;
        if (_account is null || _storage is null || MessageGrid.SelectedItem is not MailRow selected) return;
        if (sender is not FrameworkElement element || !Enum.TryParse(element.Tag?.ToString(), out ResponseKind kind)) return;
        try
        {
            // Account and storage are copied before the first await, so the reply is built for the
            // account that was current at click time even if the user switches accounts meanwhile.
            var account = _account;
            var storage = _storage;
            // Awaited before the file is parsed, so MimeMessage.LoadAsync reads FilePath only
            // after EnsureMessageBodyAsync has finished.
            await EnsureMessageBodyAsync(selected);
            var draft = await Task.Run(async () =>
            {
                using var message = await MimeMessage.LoadAsync(selected.FilePath);
                return ResponseDraft.Create(message, account.EmailAddress, kind, selected.FilePath);
            });
            // Any failure here is swallowed, so a problem in the cleanup store never blocks the
            // reply.
            try { new CleanupReviewStore(storage).Protect(selected.FilePath, true); } catch { }
            if (CanComposeInline())
            {
                // An open inline compose must close first. If CloseInlineComposeAsync returns
                // false, the reply is abandoned.
                if (_inlineCompose != null && !await CloseInlineComposeAsync()) return;
                await ShowInlineComposeAsync(new ComposeWindow(account, storage, draft, null, null, _settings.VisibleAccounts()), account, storage, selected.FilePath);
            }
            else OpenComposeTab(new ComposeWindow(account, storage, draft, null, null, _settings.VisibleAccounts()), account, storage);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Cannot prepare message", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Builds a modal folder picker in code. The list offers only folders for which CanDropMail
    /// accepts these rows. The OK button sets DialogResult only when a folder is selected, so
    /// clicking it with nothing selected leaves the dialog open.
    /// </summary>
    internal async Task ChooseTransferAsync(MailRow[] rows,bool copy)
    {
        if(!CanChangeMail(rows)||PstHost.Visibility==Visibility.Visible)return;
        var account=_account!;
        var window=new Window{Title=copy?"Copy to folder":"Move to folder",Width=460,Height=440,Owner=this,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var panel=new DockPanel{Margin=new(16)};
        window.Content=panel;
        var ok=new Button{Content=copy?"Copy":"Move",Padding=new(10)};
        DockPanel.SetDock(ok,Dock.Bottom);panel.Children.Add(ok);
        var list=new ListBox{ItemsSource=Folders.Where(f=>CanDropMail(rows,f)).ToList(),DisplayMemberPath="FriendlyName"};
        panel.Children.Add(list);
        ok.Click+=(_,_)=>{if(list.SelectedItem!=null)window.DialogResult=true;};
        if(window.ShowDialog()==true&&list.SelectedItem is FolderRow folder)
        {
            // The rows belong to the account captured before the dialog opened. If the user
            // switched accounts while it was open, staging is refused.
            if(!ReferenceEquals(_account,account)){StatusText.Text="Account changed. Select the messages again.";return;}
            await StageFolderRowsAsync(rows,folder.FullName,copy);
        }
    }

    /// <summary>
    /// Only Delete, Archive, Read and Unread are acted on; any other action returns without a
    /// message. Rows from the local imported-mail folder are rejected. A non-null _workingCts means
    /// another action is still running. Each action gets a two-minute timeout.
    /// </summary>
    async Task ExecuteMailActionAsync(MailRow selected,string action)
    {
        if (selected.Folder == "[Local] Imported mail") { StatusText.Text = "Imported mail is kept on this computer only; server actions do not apply."; return; }
        if (_workingCts != null || _account == null || _index == null) { StatusText.Text = "Wait for the current task to finish, then try again."; return; }
        if (action is not ("Delete" or "Archive" or "Read" or "Unread")) return;
        var account = _account;
        var index = _index;
        _workingCts = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var ct = _workingCts.Token;
        ToggleWorking(true, true);
        BusyBar.Visibility = Visibility.Collapsed;
        StatusText.Text = action is "Read" or "Unread" ? "Updating read status…" : action=="Delete"?"Deleting: moving to Deleted Items…":"Moving message…";
        // Set once the server step returns, so the catch block can tell the user whether the
        // server was already changed.
        bool serverConfirmed = false;
        try
        {
            if (action is "Read" or "Unread")
            {
                var read = action == "Read";
                // The server is updated first and the local index second. If the server call
                // throws, the index and the row stay unchanged.
                await Task.Run(() => _mailService.SetReadAsync(account, selected, read, ct), ct);
                serverConfirmed = true;
                // The index write is not given ct, so once the server has confirmed, the
                // two-minute timeout cannot cancel the local update.
                await Task.Run(() => index.SetRead(selected.Folder, selected.UidValidity, selected.Uid, read, true));
                selected.IsRead = read;
                RefreshFavoriteCounts();
                // Wording depends on the account type: Microsoft 365 reports a pending local
                // change, POP reports a local-only change, and other accounts report a server
                // change.
                StatusText.Text = "Marked " + (read ? "read" : "unread") + " " + (account.IsMicrosoft365 ? "locally; pending Microsoft changes apply on sync." : account.IsPop ? "locally (POP)." : "on the server.");
                return;
            }
            // The boolean is true for Archive and false for Delete. The returned destination
            // folder name is used in the status text below.
            var destination = await Task.Run(() => _mailService.MoveAsync(account, selected, action == "Archive", ct), ct);
            serverConfirmed = true;
            await Task.Run(() => index.HideMovedMessage(selected));
            // The folder refresh is skipped while a row delete is pending.
            if (!_rowDeletePending) RefreshFolders();
            // Example: on a Microsoft 365 account, a destination equal to the message's own folder
            // produces the deleted-and-removed message; any other destination produces the moved
            // message.
            StatusText.Text = LocalSpecialMail.Applies(account,selected,destination)
                ?"Moved to "+destination+". Pending folder changes remain on this computer until synchronization is enabled."
                :account.IsMicrosoft365?(selected.Folder==destination?"Deleted from Microsoft 365 and removed locally.":"Moved to "+destination+". Microsoft 365 mailbox updated."):(account.IsNativeEas||account.IsEws||account.IsPop?"Moved to "+destination+".":"Moved to "+destination+". Open that folder to see it.");
        }
        catch (Exception ex)
        {
            // serverConfirmed picks between two texts: server done but display stale, or not
            // confirmed at all, which asks the user to sync before retrying.
            StatusText.Text = serverConfirmed ? "the server updated; local display needs a sync." : "The server did not confirm this. Use Send / Receive, then check before trying again.";
            MessageBox.Show(this, (serverConfirmed ? "The server operation completed, but the local display could not be updated. Sync to refresh it.\n\n" : "The operation was not confirmed. If the connection failed, check the server folders or sync before retrying.\n\n") + ex.Message, "Mail operation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _workingCts.Dispose(); _workingCts = null; ToggleWorking(false, true); }
    }

    /// <summary>
    /// Parses the .eml into PreviewData. Preview text comes from the plain-text body, or from a
    /// contact summary when the body is a vCard, or else from the HTML with its tags stripped. The
    /// HTML is bounded by a size cap and regex timeouts.
    /// </summary>
    static async Task<PreviewData> LoadPreviewAsync(string filePath,bool images=false,bool links=true,bool incoming=true)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
        // With persistent: true, MimeKit reads part content from the stream on demand, so the
        // stream stays open until the method returns.
        var message = await MimeMessage.LoadAsync(ParserOptions.Default, stream, persistent: true);
        var text = message.TextBody ?? "";
        // When the whole body is a single vCard part, the first Contact row parsed from it
        // replaces the text. An empty email shows as "Not provided".
        if (message.Body is TextPart part && part.ContentType.MimeType.ToLowerInvariant() is "text/vcard" or "text/x-vcard")
        {
            var row=GroupwareParser.Parse(part.Text,filePath).FirstOrDefault(r=>r.Kind=="Contact");
            if(row is not null)text=$"Contact: {row.Title}\nEmail: {(row.Email.Length==0?"Not provided":row.Email)}\nPhone: {row.Phone}\nCompany: {row.Location}\n\n{row.Details}";
        }
        if (string.IsNullOrWhiteSpace(text))
        {
            string? html = message.HtmlBody;
            if (html != null)
            {
                // The HTML is cut to 1,000,000 characters before any regex runs. Each regex also
                // has a 200 ms timeout, and hitting it yields a fixed message instead of text.
                html = html.Length > 1_000_000 ? html[..1_000_000] : html;
                try
                {
                    // Script and style elements are removed with their contents first. The
                    // backreference \1 makes the closing tag match the opening name. The remaining
                    // tags then become spaces, and HTML entities are decoded.
                    html = Regex.Replace(html, @"<(script|style)\b[^>]*>[\s\S]*?</\1>", " ", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
                    text = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ", RegexOptions.Singleline, TimeSpan.FromMilliseconds(200)));
                }
                catch (RegexMatchTimeoutException) { text = "HTML preview was too complex to display safely."; }
            }
        }
        text ??= "";
        // Example: a 250,000-character body keeps its first 200,000 characters and gets the
        // truncation note appended.
        if (text.Length > 200_000) text = text[..200_000] + "\n\n[Preview truncated; complete content is retained in the .eml file.]";
        // Index i is the position in message.Attachments. The preview and open handlers use it to
        // find the same part again. The name falls back from the disposition file name to the
        // content-type name to "attachment-1", "attachment-2" and so on.
        var attachments = message.Attachments.Select((a, i) => new AttachmentDisplay(i, a.ContentDisposition?.FileName ?? a.ContentType.Name ?? $"attachment-{i + 1}",ReadingHeader.EstimatedSize(a))).ToList();
        var sender = SenderIdentity.Read(message,incoming);
        var from = message.From.Mailboxes.FirstOrDefault();
        // To and Cc recipients are combined, each shown by display name or else by address, and
        // joined with "; ".
        string to = string.Join("; ", message.To.Mailboxes.Concat(message.Cc.Mailboxes).Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Address : m.Name));
        // The remote-pictures flag can be true only while images are not allowed.
        bool remote = !images && ReadingHeader.HasRemotePictures(message.HtmlBody);
        var previewHtml = HtmlMail.Preview(message.HtmlBody, text, images,links);
        // A Date equal to DateTimeOffset.MinValue becomes null. A missing Message-ID becomes an
        // empty string. The read-receipt address is a string, or null when none is requested.
        return new PreviewData(previewHtml,text,attachments,sender.Item1,sender.Item2,from?.Name??"",from?.Address??"",to,message.Date==DateTimeOffset.MinValue?null:message.Date,remote,message.MessageId??"",DesktopMail.Core.ReadReceipts.RequestedBy(message.Headers)?.ToString());
    }

    /// <summary>
    /// Marks the row read at once and then persists the change in the background. IOException,
    /// SqliteException and InvalidOperationException reset IsRead to false. A row that is already
    /// read returns immediately.
    /// </summary>
    internal async void MarkOpenedRead(AccountSettings account,MessageStorage? storage,MailIndex index,MailRow row)
    {
        if (row.IsRead) return;
        row.IsRead = true;
        try
        {
            await Task.Run(()=>
            {
                // With storage, MailReadState.MarkOpened handles the change; without storage, only
                // the index is marked read.
                if(storage!=null)MailReadState.MarkOpened(account,storage,index,row);else index.MarkRead(row.Folder,row.UidValidity,row.Uid);
            });
            // Favorite counts refresh only if the window is not closing and this index is still
            // the current one.
            if (!_closing && ReferenceEquals(index, _index)) RefreshFavoriteCounts();
            if (account.IsEws && storage!=null) SendReadsSoon(account);
        }
        catch (Exception ex) when (ex is IOException or SqliteException or InvalidOperationException)
        {
            row.IsRead=false;
            if (!_closing) StatusText.Text="Could not mark the message read: "+ex.Message;
        }
    }

    /// <summary>
    /// Debounces EWS read-status sends per StorageIdentity. Each call cancels the pending one and
    /// waits 2 seconds, so only the last call in a burst sends. Example: three reads within one
    /// second lead to a single send two seconds after the third.
    /// </summary>
    async void SendReadsSoon(AccountSettings account)
    {
        string key = account.StorageIdentity;
        // Cancelling the previous token makes its Task.Delay throw OperationCanceledException,
        // which that call catches silently.
        if (_readSends.Remove(key, out var previous)) { previous.Cancel(); previous.Dispose(); }
        var cts = new CancellationTokenSource();
        _readSends[key] = cts;
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cts.Token);
            using var operation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            // The send has its own two-minute timeout and does not use cts, so once the delay has
            // passed, a newer call cannot cancel a send already under way.
            await Task.Run(() => new EwsMailBackend(null).SendReadsNowAsync(account, operation.Token));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The failure is logged only while this account is still the current one. An
            // IOException while logging is ignored.
            try { if (_account?.StorageIdentity == key) SyncLog.Note(new MessageStorage(account).Root, "Read status will be sent with the next mail check: "+ex.Message); } catch (IOException) { }
        }
        finally { if (_readSends.TryGetValue(key, out var current) && ReferenceEquals(current, cts)) { _readSends.Remove(key); cts.Dispose(); } }
    }

    /// <summary>
    /// Each selection cancels the previous body download and increments _previewVersion. The
    /// captured revision is checked after each await, so a slow load never overwrites a newer
    /// selection.
    /// </summary>
    async void Message_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_restoringMessages) return;
        CloseInlineComposeForSelection();
        // The flag is read and cleared together, so it applies only to this selection change.
        bool userSelected = _cleanupUserSelection;
        _cleanupUserSelection = false;
        FinishCleanupRead(userSelected && MessageGrid.SelectedItem is MailRow);
        // Every newly selected message starts with images blocked and links allowed.
        AllowImages.IsChecked = false;AllowLinks.IsChecked=true;
        SenderWarning.Visibility=Visibility.Collapsed;
        _previewBodyCts?.Cancel();_previewBodyCts?.Dispose();_previewBodyCts=new();
        var revision = ++_previewVersion;
        if (MessageGrid.SelectedItem is not MailRow selected) return;
        RememberUnreadOpening(selected);
        PreviewSubject.Text = selected.Subject;
        // Contact rows show the correspondent's name and address without the From or To labels.
        PreviewFrom.Text = selected.ItemKind=="Contact"?selected.CorrespondentName:"From: " + (string.IsNullOrWhiteSpace(selected.From) ? "Not provided" : selected.From);
        PreviewTo.Text = selected.ItemKind=="Contact"?selected.CorrespondentAddress:selected.RecipientRole + ": " + (string.IsNullOrWhiteSpace(selected.To) ? "Not provided" : selected.To);
        PreviewDate.Text = selected.DateDisplay;
        ShowSenderAvatar(selected.ItemKind=="Contact"?selected.CorrespondentName:selected.From,"");
        PicturesBar.Visibility = Visibility.Collapsed;
        PreviewBody.Clear();
        AttachmentList.ItemsSource = null;
        AttachmentPanel.Visibility = Visibility.Collapsed;
        try
        {
            if (selected.IsHeaderOnly)
            {
                PreviewBody.Text = "Downloading message body and attachments…";
                await EnsureMessageBodyAsync(selected, _previewBodyCts.Token);
            }
            if (revision != _previewVersion) return;
            var info = await Task.Run(() => LoadPreviewAsync(selected.FilePath,false,true,SenderIdentity.IsIncomingFolder(selected.Folder)));
            // Marking read happens before the second revision check, so a message whose preview
            // loaded counts as opened even if the selection has already moved on.
            if (!selected.IsRead && _account != null && _index != null) MarkOpenedRead(_account, _storage, _index, selected);
            if (revision != _previewVersion) return;
            selected.PreviewLine = MailListPreview.FirstLine(info.Body);
            selected.NeedsPreview = false;
            ShowReadingHeader(selected,info);
            SenderWarning.Text = info.Warning;
            SenderWarning.Visibility = info.Warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            await PreviewBody.ShowAsync(info.Html, info.Body, false, true);
            if (_closing || revision != _previewVersion) return;
            AttachmentList.ItemsSource = info.Attachments;
            // BeginCleanupRead runs only for selections made by the user, and only after the body
            // is displayed.
            if (userSelected) BeginCleanupRead(selected);
            AttachmentList.SelectedIndex = info.Attachments.Count > 0 ? 0 : -1;
            AttachmentPanel.Visibility = info.Attachments.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { if (revision == _previewVersion) { PreviewBody.Text = (selected.IsHeaderOnly ? "Headers are saved. Connect to the server to download this message: " : "Cannot open saved .eml: ")+ex.Message; } }
    }

    async void PreviewAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (MessageGrid.SelectedItem is not MailRow mail || AttachmentList.SelectedItem is not AttachmentDisplay attachment) return;
        try
        {
            var value=await Task.Run(async()=> {
                await using var file=File.OpenRead(mail.FilePath);
                using var message=await MimeMessage.LoadAsync(ParserOptions.Default,file,true);
                if(message.Attachments.ElementAt(attachment.Index) is not MimePart part)throw new InvalidOperationException("Save this attached message to open it separately.");
                var mime=part.ContentType.MimeType.ToLowerInvariant();
                if(!mime.StartsWith("text/")&&mime is not ("image/png" or "image/jpeg" or "image/gif" or "image/bmp"))throw new InvalidOperationException("Preview supports text and common images. Save this attachment to open it separately.");
                using var decoded=part.Content.Open();
                using var buffer=new MemoryStream();
                var chunk=new byte[64*1024];
                int read;
                while((read=await decoded.ReadAsync(chunk))>0)
                {
                    // The limit is checked before each write, so the buffer never goes past
                    // 8,388,608 bytes. Example: with 8,380,000 bytes buffered, a further
                    // 65,536-byte chunk throws instead of being written.
                    if(buffer.Length+read>8*1024*1024)throw new InvalidOperationException("Preview limit is 8 MB; save this attachment instead.");
                    buffer.Write(chunk,0,read);
                }
                return (MimeType:mime,Data:buffer.ToArray());
            });
            new AttachmentPreviewWindow(attachment.FileName,value.MimeType,value.Data){Owner=this}.ShowDialog();
        }
        catch(Exception ex){MessageBox.Show(this,ex.Message,"Attachment preview");}
    }

    /// <summary>
    /// The button is disabled while the file is prepared, which blocks repeated clicks, and the
    /// finally block re-enables it. The prepared path is opened through the shell's "open" verb.
    /// </summary>
    async void OpenAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (MessageGrid.SelectedItem is not MailRow mail || AttachmentList.SelectedItem is not AttachmentDisplay attachment) return;
        var button = sender as Button;
        try
        {
            if (button is not null) button.IsEnabled = false;
            var path = await Task.Run(() => AttachmentFiles.PrepareOpenAsync(mail.FilePath, attachment.Index, attachment.FileName));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "open" });
            StatusText.Text = "Attachment opened in its default application.";
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode is 31 or 1155)
        {
            // These two native error codes are reported as a missing default application rather
            // than by the exception text.
            MessageBox.Show(this, "No default application is available for this file type. Choose an application in Windows, or use Save as.", "Open attachment");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Open attachment");
        }
        finally
        {
            if (button is not null) button.IsEnabled = true;
        }
    }
}
