/*
 * Drives the reading pane for the selected message. It re-renders the preview when the picture or
 * link options change, and it fills the sender, recipient and date header and the meeting-join
 * button from parsed preview data. It also opens the reading menus and attachment actions. A
 * shared revision counter, _previewVersion, lets a newer preview request make older in-flight ones
 * drop their results. _joinLink, set while the header is shown, is what the join button and
 * ReadingPaneJoinLink later read.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;


public partial class MainWindow
{
    private async void PreviewOptions_Click(object sender, RoutedEventArgs e)
    {
        if (MessageGrid.SelectedItem is not MailRow row) return;
        // Bumping the counter marks this request as the newest; an earlier request still awaiting
        // sees a different number and discards both its result and its error.
        var revision = ++_previewVersion;
        // The checkbox states are captured now, on the UI thread, so the background load and the
        // later ShowAsync use the same values even if the user toggles again meanwhile.
        var images = AllowImages.IsChecked;
        var links = AllowLinks.IsChecked;
        try
        {
            // Passing default means this body fetch cannot be cancelled; a stale result is dropped
            // by the revision check instead.
            await EnsureMessageBodyAsync(row, default);
            var preview = await Task.Run(() => LoadPreviewAsync(row.FilePath, images, links, true));
            // A later request has bumped the counter, so this older preview must not overwrite the
            // one being shown.
            if (revision != _previewVersion) return;
            PicturesBar.Visibility = preview.BlockedPictures ? Visibility.Visible : Visibility.Collapsed;
            await PreviewBody.ShowAsync(preview.Html, preview.Body, images, links);
        }
        catch (Exception error)
        {
            // Errors from a superseded request are swallowed without a message box.
            if (revision == _previewVersion) MessageBox.Show(this, error.Message, "Cannot update preview");
        }
    }

    // Reading header: sender initials on a stable color so a contact is the
    // same tone each time.
    private void ShowSenderAvatar(string name, string address)
    {
        SenderInitials.Text = ReadingHeader.Initials(name, address);
        SenderAvatar.Background = new SolidColorBrush(ReadingHeader.AvatarColor(
            address.Length > 0 ? address : name));
    }

    private void ShowReadingHeader(MailRow selected, PreviewData info)
    {
        // Contacts never offer a meeting link; for other items the HTML is searched first, and the
        // plain body only when the HTML yields nothing.
        _joinLink = selected.ItemKind != "Contact"
            ? OnlineMeeting.Find(info.Html) ?? OnlineMeeting.Find(info.Body) : null;
        JoinMeetingButton.Visibility = _joinLink == null ? Visibility.Collapsed : Visibility.Visible;
        if (_joinLink != null)
        {
            JoinMeetingLabel.Text = _joinLink.JoinLabel;
            JoinMeetingButton.ToolTip = _joinLink.Url;
        }
        ShowReceiptBar(selected, info.MessageId, info.ReceiptTo, info.SenderAddress);
        // For contacts the sender, recipient, date and pictures-bar updates below are skipped and
        // keep their previous state.
        if (selected.ItemKind == "Contact") return;

        // Real display name with the address in angle brackets, when the
        // message carried one.
        if (info.SenderName.Length + info.SenderAddress.Length > 0)
        {
            PreviewFrom.Text = ReadingHeader.SenderLine(info.SenderName, info.SenderAddress);
            ShowSenderAvatar(info.SenderName, info.SenderAddress);
        }
        else PreviewFrom.Text = info.From;
        // "To  name <address>, …" with the role muted and the recipients dark.
        PreviewTo.Inlines.Clear();
        var role = selected.RecipientRole;
        // Any non-empty role other than "To" is shown as it is, for example "Cc"; a null or empty
        // role shows "To".
        PreviewTo.Inlines.Add(new Run(role is { Length: > 0 } and not "To" ? role : "To")
        {
            Foreground = new SolidColorBrush(Color.FromRgb(97, 97, 97))
        });
        // The recipient text falls back from the parsed ToText, to the row's To, to "Not
        // provided".
        PreviewTo.Inlines.Add(new Run("   " + (info.ToText.Length > 0 ? info.ToText
            : (string.IsNullOrWhiteSpace(selected.To) ? "Not provided" : selected.To))));
        // Date + time together, with the full local timestamp on hover.
        if (info.Sent is { } sent)
        {
            PreviewDate.Text = ReadingHeader.TimeText(sent);
            // "F" is the current culture's full date and long time pattern.
            PreviewDate.ToolTip = sent.LocalDateTime.ToString("F");
        }
        PicturesBar.Visibility = info.BlockedPictures ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The online-meeting link offered on the open message (null when
    /// there is none).</summary>
    internal OnlineMeetingLink? ReadingPaneJoinLink => _joinLink;

    private void JoinMeeting_Click(object sender, RoutedEventArgs e)
    {
        if (_joinLink == null) return;
        try
        {
            OnlineMeeting.Open(_joinLink.Url);
            StatusText.Text = "Opening the meeting in " + (_joinLink.Provider == "Teams"
                ? "Microsoft Teams" : _joinLink.Provider) + "…";
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "Cannot open the meeting"); }
    }

    private void ReadingMore_Click(object sender, RoutedEventArgs e)
    {
        // This is re-evaluated on each open, so Save all is enabled only while attachments are
        // listed.
        SaveAllAttachmentsItem.IsEnabled = AttachmentList.Items.Count > 0;
        ReadingMoreMenu.PlacementTarget = ReadingMore;
        ReadingMoreMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        ReadingMoreMenu.IsOpen = true;
    }

    private void ShowPictures_Click(object sender, RoutedEventArgs e)
    {
        AllowImages.IsChecked = true;
        PicturesBar.Visibility = Visibility.Collapsed;
        // The checkbox is set first because the options handler reads AllowImages when it starts.
        PreviewOptions_Click(AllowImages, e);
    }

    private void AttachmentCard_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only double-clicks landing inside an attachment item open it; clicks on empty list space
        // do nothing.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(AttachmentList, source) is ListBoxItem)
            OpenAttachment_Click(sender, e);
    }

    private void AttachmentMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AttachmentDisplay attachment } source)
            return;
        var menu = AttachmentMenu(attachment, source, false);
        menu.IsOpen = true;
        // Marks the click handled so it stops routing after the menu opens.
        e.Handled = true;
    }
}
