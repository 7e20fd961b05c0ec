/*
 * Builds a WPF window entirely in code that shows a message's stored header text in a read-only
 * monospaced box, with the subject above it and a footer of Close, Copy and Save buttons beside a
 * status line. The constructor reads the subject and file path from the row and the text and
 * truncation flag from the headers object. Both click handlers capture the same status TextBlock
 * and overwrite its text with a success message or the exception message.
 */
using System.IO;
using System.Windows;
using DesktopMail.Core;
using Microsoft.Win32;

namespace DesktopMail;

/// <summary>Original RFC 5322 headers, folding and encoded MIME words intact.</summary>
public sealed class MessageHeadersWindow : Window
{
    /// <summary>
    /// The row supplies only the subject line and the EML path used by the save guard; all
    /// displayed and exported text comes from headers.
    /// </summary>
    public MessageHeadersWindow(MailRow row, HeaderText headers)
    {
        Title = "Message headers"; Width = 950; Height = 640; MinWidth = 620; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xed, 0xf3, 0xfa));
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        var root = new System.Windows.Controls.DockPanel { Margin = new Thickness(20) };
        Content = root;
        var header = new System.Windows.Controls.StackPanel();
        // In a DockPanel, docked children must be added before the final child, which fills the
        // remaining space. That is why the header and footer go in first and the TextBox last.
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Message headers", FontSize = 23, FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x59, 0xa6))
        });
        header.Children.Add(new System.Windows.Controls.TextBlock { Text = row.Subject, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 6, 0, 12) });
        var footer = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);
        root.Children.Add(footer);
        // No Click handler is attached here; the button relies on WPF's IsCancel behaviour, which
        // also binds it to the Escape key.
        var closeButton = new System.Windows.Controls.Button { Content = "Close", IsCancel = true };
        // Right-docked items stack inward in the order they are added, so Close ends up rightmost,
        // then Copy, then Save. The status text, added last, fills what is left of the footer.
        System.Windows.Controls.DockPanel.SetDock(closeButton, System.Windows.Controls.Dock.Right);
        footer.Children.Add(closeButton);
        var copyButton = new System.Windows.Controls.Button { Content = "Copy headers" };
        System.Windows.Controls.DockPanel.SetDock(copyButton, System.Windows.Controls.Dock.Right);
        footer.Children.Add(copyButton);
        var saveButton = new System.Windows.Controls.Button { Content = "Save headers…" };
        System.Windows.Controls.DockPanel.SetDock(saveButton, System.Windows.Controls.Dock.Right);
        footer.Children.Add(saveButton);
        // The initial text reflects whether the header text was cut short. Later copy or save
        // results replace it.
        var status = new System.Windows.Controls.TextBlock
        {
            Text = headers.Truncated ? "Header display limited to 1 MB. Full source remains in the EML." : "Original headers from the saved EML · folded lines and encoded values preserved",
            Foreground = System.Windows.Media.Brushes.SlateGray, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        footer.Children.Add(status);
        // NoWrap with horizontal scrolling keeps each raw header line, including folded
        // continuation lines, on one visual line as stored.
        root.Children.Add(new System.Windows.Controls.TextBox
        {
            Text = headers.Text, IsReadOnly = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 13,
            TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, Background = System.Windows.Media.Brushes.White, Padding = new Thickness(12)
        });
        // Any exception from the clipboard call is caught and shown in the status line rather than
        // propagated.
        copyButton.Click += (_, _) => { try { Clipboard.SetText(headers.Text); status.Text = "Headers copied."; } catch (Exception ex) { status.Text = ex.Message; } };
        saveButton.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog { FileName = "message-headers.txt", Filter = "Text file|*.txt", OverwritePrompt = true };
            // ShowDialog returns a nullable bool, so both false and null mean the user cancelled.
            if (dialog.ShowDialog(this) != true) return;
            try
            {
                // Comparing full paths case-insensitively makes a relative or differently cased
                // name for the source EML still count as the same file. The throw is routed to the
                // catch below, which displays its message.
                if (Path.GetFullPath(dialog.FileName).Equals(Path.GetFullPath(row.FilePath), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Choose a different file; the original EML must be preserved.");
                // This writes headers.Text exactly as displayed, so a truncated display also
                // produces a truncated file.
                File.WriteAllText(dialog.FileName, headers.Text);
                status.Text = "Headers saved.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
    }
}
