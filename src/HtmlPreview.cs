using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using DesktopMail.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MimeKit;

namespace DesktopMail;

/// <summary>The reading pane's view of a message: sanitised HTML in WebView2, or plain text.
/// Links never navigate the view; a web link opens in the browser when links are allowed.
/// Without the WebView2 runtime the plain text is shown instead.</summary>
public sealed class HtmlPreview : UserControl
{
    private static Task<CoreWebView2Environment>? environment;
    private readonly TextBox plain = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Brushes.White, Padding = new Thickness(12),
    };
    private WebView2? web;
    private Task? ready;
    private string html = "";
    private bool links = true;
    private Action<string>? openLink;

    public HtmlPreview()
    {
        Content = new Grid { Children = { plain } };
    }

    /// <summary>One browser profile for all the program's web views, in its local data folder.</summary>
    internal static Task<CoreWebView2Environment> Environment() =>
        environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(AppIdentity.LocalRoot, "WebView2"));

    /// <summary>Plain text shown instead of any HTML.</summary>
    public string Text
    {
        get => plain.Text;
        set
        {
            html = "";
            plain.Text = value ?? "";
            plain.Visibility = Visibility.Visible;
            if (web != null) web.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>The HTML on show; setting it shows that document (empty clears the view).</summary>
    public string Html
    {
        get => html;
        set => _ = ShowAsync(value ?? "", "");
    }

    public void Clear() => Text = "";

    public async Task ShowAsync(string html, string text, bool images = false, bool links = true)
    {
        this.links = links;
        openLink = null;
        if (string.IsNullOrEmpty(html)) { Text = text; return; }
        // NavigateToString takes up to 2 MB of markup; anything larger shows as text.
        if (html.Length > 1_500_000 || !await ReadyAsync()) { Text = text; return; }
        this.html = html;
        plain.Visibility = Visibility.Collapsed;
        web!.Visibility = Visibility.Visible;
        web.NavigateToString(html);
    }

    /// <summary>A saved message: its body, shortened to <paramref name="foldLimit"/> characters of
    /// text when longer.</summary>
    public async Task ShowAsync(MessageStorage storage, Window owner, MailRow mail, int foldLimit)
    {
        if (mail.IsHeaderOnly || !File.Exists(mail.FilePath))
        {
            Text = "Only the headers of this message are on this computer.";
            return;
        }
        var (body, text) = await Task.Run(async () =>
        {
            using var message = await MimeMessage.LoadAsync(mail.FilePath);
            var plainText = message.TextBody ?? HtmlMail.ToPlainText(message.HtmlBody ?? "");
            return (HtmlMail.Preview(message.HtmlBody, message.TextBody), plainText);
        });
        if (text.Length > foldLimit)
        {
            text = text[..foldLimit] + "\n…";
            body = HtmlMail.Preview(null, text);
        }
        await ShowAsync(body, text, false, true);
    }

    /// <summary>Renders a message's own HTML (sanitised here) unless a newer render has started
    /// meanwhile; longer content than <paramref name="foldContentLimit"/> shows as shortened text.</summary>
    public async Task RenderAsync(string html, string mimeBase, Func<string, string> resolve, Action<string>? openLink,
        double? zoom, Action<string>? save, int foldContentLimit, Func<bool> isRevisionCurrent)
    {
        var shown = await Task.Run(() =>
        {
            var text = HtmlMail.ToPlainText(html);
            return text.Length > foldContentLimit
                ? HtmlMail.Preview(null, text[..foldContentLimit] + "\n…")
                : HtmlMail.Preview(html, text, false, true);
        });
        if (!isRevisionCurrent()) return;
        await ShowAsync(shown, HtmlMail.ToPlainText(html), false, true);
        this.openLink = openLink;
        if (web?.CoreWebView2 != null && zoom is { } factor) web.ZoomFactor = factor;
    }

    public void Print()
    {
        if (web?.CoreWebView2 != null && web.Visibility == Visibility.Visible)
        {
            web.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            return;
        }
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;
        var document = new FlowDocument(new Paragraph(new Run(plain.Text))) { PagePadding = new Thickness(48), ColumnWidth = double.PositiveInfinity };
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Message");
    }

    /// <summary>Releases the browser; the control shows text only afterwards.</summary>
    public void ClosePreview()
    {
        if (web == null) return;
        ((Grid)Content).Children.Remove(web);
        web.Dispose();
        web = null;
        ready = null;
        Text = "";
    }

    private async Task<bool> ReadyAsync()
    {
        try
        {
            if (web == null)
            {
                web = new WebView2 { Visibility = Visibility.Collapsed };
                ((Grid)Content).Children.Add(web);
                ready = Start(web);
            }
            await ready!;
            return true;
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }

    private async Task Start(WebView2 view)
    {
        await view.EnsureCoreWebView2Async(await Environment());
        var core = view.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsScriptEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.NavigationStarting += (_, e) =>
        {
            // NavigateToString loads a data: document; everything else is a click on a link.
            if (e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || e.Uri == "about:blank") return;
            e.Cancel = true;
            Follow(e.Uri);
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            Follow(e.Uri);
        };
    }

    private void Follow(string uri)
    {
        if (!links || !HtmlMail.IsWebUrl(uri)) return;
        if (openLink != null) { openLink(uri); return; }
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
