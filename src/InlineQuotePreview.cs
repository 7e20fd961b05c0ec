/*
 * Shows the quoted original under a reply as an editable WebView2 document, or in a read-only text
 * box when the caller asks for plain text or the browser can't be started. ShowAsync creates the
 * browser lazily through ReadyAsync and Start, which use the program-wide environment from
 * HtmlPreview and inject a script that makes the body editable and posts messages back. Those
 * messages raise the Edited, EditorFocused and SaveRequested events and size the control to its
 * content. FlushAsync reads the body's HTML and text by script and raises ContentChanged only when
 * either differs from the last values seen. EditCommandAsync runs formatting commands on the
 * selection, and ClosePreview disposes the browser so the next ShowAsync builds a new one.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopMail.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DesktopMail;

/// <summary>The original message under a reply, editable in place: HTML in an editable WebView2
/// document, or plain text for plain-text replies. Edits are reported as they happen
/// (<see cref="Edited"/>) and handed back as HTML and text on <see cref="FlushAsync"/>.</summary>
public sealed class InlineQuotePreview : UserControl
{
    /// <summary>
    /// Runs before each document's own content. On DOMContentLoaded it makes the body editable and
    /// posts plain strings: "edited" on input, "focus", "save" on Ctrl+S (the browser's own save is
    /// suppressed), and "height:N" once at load and whenever the body resizes. The
    /// WebMessageReceived handler in Start parses exactly these strings.
    /// </summary>
    private const string EditorScript = """
        document.addEventListener('DOMContentLoaded', () => {
          document.body.contentEditable = 'true';
          const post = m => window.chrome.webview.postMessage(m);
          document.addEventListener('input', () => post('edited'));
          window.addEventListener('focus', () => post('focus'));
          document.addEventListener('keydown', e => { if (e.ctrlKey && (e.key === 's' || e.key === 'S')) { e.preventDefault(); post('save'); } });
          const size = () => post('height:' + document.documentElement.scrollHeight);
          new ResizeObserver(size).observe(document.body);
          size();
        });
        """;

    private readonly TextBox plain = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
        Background = Brushes.White, Foreground = Brushes.DimGray,
    };
    private readonly Grid host = new();
    private WebView2? web;
    private Task? ready;
    /// <summary>
    /// lastHtml and lastText are the values last shown or reported, which FlushAsync compares
    /// against to skip unchanged content. document holds the file URI of a large quote so that
    /// NavigationStarting lets that navigation through.
    /// </summary>
    private string lastHtml = "", lastText = "", document = "";

    public event Action? Edited;
    public event Action<string, string>? ContentChanged;
    public event Action? SaveRequested;
    public event Action? EditorFocused;

    /// <summary>True while the HTML editor (not the plain text) is showing.</summary>
    public bool EditingHtml { get; private set; }

    public InlineQuotePreview()
    {
        host.Children.Add(plain);
        Content = host;
    }

    public async Task ShowAsync(string html, string text)
    {
        lastText = text;
        try
        {
            await ReadyAsync();
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            ShowPlain(text);
            return;
        }
        // Clearing lastHtml makes the next FlushAsync report the new document, unless its HTML
        // comes back empty and its text is unchanged.
        lastHtml = "";
        plain.Visibility = Visibility.Collapsed;
        web!.Visibility = Visibility.Visible;
        // NavigateToString takes up to 2 MB; a quote with large inline pictures is opened from a
        // file of its own instead.
        if (html.Length < 1_500_000) web.NavigateToString(html);
        else
        {
            // Each large quote gets a uniquely named file. Its URI is stored in document before
            // Navigate is called, otherwise the NavigationStarting handler would cancel the load.
            var folder = Path.Combine(Path.GetTempPath(), "DesktopMail", "Quotes");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".html");
            await File.WriteAllTextAsync(file, html);
            document = new Uri(file).AbsoluteUri;
            web.CoreWebView2.Navigate(document);
        }
        EditingHtml = true;
    }

    public void ShowPlain(string text)
    {
        EditingHtml = false;
        lastText = text;
        plain.Text = text;
        plain.Visibility = Visibility.Visible;
        if (web != null) web.Visibility = Visibility.Collapsed;
    }

    /// <summary>Reads the edited document and raises <see cref="ContentChanged"/> with its HTML
    /// (image sources restored) and text when they changed.</summary>
    public async Task FlushAsync()
    {
        if (!EditingHtml || web?.CoreWebView2 == null) return;
        var json = await web.ExecuteScriptAsync("JSON.stringify([document.body ? document.body.innerHTML : '', document.body ? document.body.innerText : ''])");
        // ExecuteScriptAsync returns the script's result as JSON, so the stringified array arrives
        // as a JSON string literal. The first Deserialize unwraps that string and the second reads
        // the array; any other shape is ignored.
        var parts = JsonSerializer.Deserialize<string[]>(JsonSerializer.Deserialize<string>(json) ?? "[]") ?? [];
        if (parts.Length != 2) return;
        var html = QuotePresentation.EditableHtml(parts[0]);
        if (html == lastHtml && parts[1] == lastText) return;
        lastHtml = html;
        lastText = parts[1];
        ContentChanged?.Invoke(html, parts[1]);
    }

    /// <summary>An editing command on the selection: a document.execCommand name, or
    /// fontSizePixels (a CSS size such as "14px"), increaseFontSize or decreaseFontSize.</summary>
    public async Task EditCommandAsync(string command, string? value = null)
    {
        if (!EditingHtml || web?.CoreWebView2 == null) return;
        // Serialising turns the command and value into quoted JavaScript string literals, and a
        // null value into null, before they are spliced into the script.
        var c = JsonSerializer.Serialize(command);
        var v = JsonSerializer.Serialize(value);
        var script = command switch
        {
            "fontSizePixels" => $$"""
                document.execCommand('fontSize', false, '7');
                for (const f of document.querySelectorAll('font[size="7"]')) { f.removeAttribute('size'); f.style.fontSize = {{v}}; }
                """,
            "increaseFontSize" or "decreaseFontSize" => $$"""
                { const n = parseInt(document.queryCommandValue('fontSize') || '3', 10);
                  document.execCommand('fontSize', false, String(Math.min(7, Math.max(1, n + ({{c}} === 'increaseFontSize' ? 1 : -1))))); }
                """,
            _ => $"document.execCommand({c}, false, {v});",
        };
        await web.ExecuteScriptAsync(script);
        Edited?.Invoke();
    }

    /// <summary>Releases the browser when the compose window closes.</summary>
    public void ClosePreview()
    {
        if (web == null) return;
        host.Children.Remove(web);
        web.Dispose();
        web = null;
        ready = null;
        EditingHtml = false;
    }

    private Task ReadyAsync()
    {
        // ready is set and cleared together with web, so it is never null here. A failed Start
        // stays cached, so later calls rethrow the same failure and ShowAsync falls back to text.
        if (web != null) return ready!;
        web = new WebView2 { Visibility = Visibility.Collapsed, MinHeight = 60 };
        host.Children.Add(web);
        return ready = Start(web);
    }

    private async Task Start(WebView2 view)
    {
        await view.EnsureCoreWebView2Async(await HtmlPreview.Environment());
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        await core.AddScriptToExecuteOnDocumentCreatedAsync(EditorScript);
        // The quote is edited, never navigated: link clicks and new windows are refused.
        core.NavigationStarting += (_, e) =>
        {
            // Allows only the data: document from NavigateToString, about:blank and the
            // large-quote file; every other navigation is cancelled.
            if (!e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && e.Uri != "about:blank" && e.Uri != document) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += (_, e) =>
        {
            var message = e.TryGetWebMessageAsString();
            if (message == "edited") Edited?.Invoke();
            else if (message == "focus") EditorFocused?.Invoke();
            else if (message == "save") SaveRequested?.Invoke();
            else if (message.StartsWith("height:") && double.TryParse(message[7..], System.Globalization.NumberStyles.Float,
                         System.Globalization.CultureInfo.InvariantCulture, out var height))
                view.Height = Math.Max(60, height + 4);
        };
    }
}
