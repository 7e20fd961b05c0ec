using DesktopMail.Core;

namespace DesktopMail;

public sealed partial class SenderMailWindow
{
    /// <summary>Shows the selected message on the right: subject, date and size, and its body.
    /// A later selection makes an earlier, slower load drop its result.</summary>
    private async Task ShowSelectedAsync()
    {
        var revision = ++previewRevision;
        if (grid.SelectedItem is not ReviewMail item)
        {
            subject.Text = "";
            meta.Text = "";
            preview.Clear();
            return;
        }
        var row = item.Mail;
        subject.Text = row.Subject.Length > 0 ? row.Subject : "(no subject)";
        meta.Text = row.DateDisplay + (row.Size > 0 ? " · " + MailRow.SizeText(row.Size) : "");
        if (row.IsHeaderOnly || !File.Exists(row.FilePath))
        {
            preview.Text = "Only the headers of this message are on this computer. Open it from the Inbox to download it.";
            return;
        }
        try
        {
            var info = await MainWindow.LoadDailyPreviewAsync(row.FilePath);
            if (revision == previewRevision) await preview.ShowAsync(info.Html, info.Body, false, true);
        }
        catch (Exception ex) when (ex is IOException or FormatException or UnauthorizedAccessException)
        {
            if (revision == previewRevision) preview.Text = "This message could not be opened: " + ex.Message;
        }
    }
}
