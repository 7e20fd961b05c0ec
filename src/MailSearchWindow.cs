/*
 * Searches an indexed mail store in pages of 100 rows, previews the selected message on the right,
 * and can build the search index for older mail in the background. Search reads the query, archive
 * checkbox and page offset on the UI thread, runs index.SearchText on the thread pool, and shows
 * the rows only if no newer search started in the meantime. Selecting a row loads the message file
 * with MimeKit off the UI thread, first awaiting the optional ensureBody callback for header-only
 * rows, and drops stale previews with a revision counter. Build and the window's Closed handler
 * share one cancellation source, so closing the window also stops indexing.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using MimeKit;
using DesktopMail.Core;

namespace DesktopMail;

public sealed class MailSearchWindow : Window
{
    readonly MailIndex index;
    readonly TextBox query = new() { MinWidth = 240 };
    readonly CheckBox archived = new() { Content = "Include retained archive", Margin = new(10), VerticalAlignment = VerticalAlignment.Center };
    readonly DataGrid results = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, EnableRowVirtualization = true };
    readonly HtmlPreview preview = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Non-null only while Build is running.
    /// </summary>
    CancellationTokenSource? cancellation;
    /// <summary>
    /// offset is the zero-based row offset of the current page and moves in steps of 100. revision
    /// is bumped on every selection change.
    /// </summary>
    int offset, revision;
    bool closed;
    /// <summary>
    /// Bumped per Search call so that only the latest search may write its results.
    /// </summary>
    int searchVersion;

    public MailSearchWindow(MailIndex mailIndex, Func<MailRow, Task>? ensureBody = null)
    {
        index = mailIndex;
        Title = "Search all saved mail";
        Width = 1100; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        bar.Children.Add(query); bar.Children.Add(archived);
        Button action(string title, RoutedEventHandler handler) { var b = new Button { Content = title, Margin = new Thickness(4), Padding = new Thickness(10, 6, 10, 6) }; b.Click += handler; bar.Children.Add(b); return b; }
        // Previous clamps at zero. Next advances only when the shown page is full (100 rows), so a
        // shorter page is treated as the last.
        action("Search", async (_, _) => { offset = 0; await Search(); }); action("Previous", async (_, _) => { offset = Math.Max(0, offset - 100); await Search(); }); action("Next", async (_, _) => { if (results.Items.Count == 100) { offset += 100; await Search(); } });
        // The button is created with an empty handler so that its own reference can be passed to
        // Build, which disables it while indexing.
        var build = action("Index older mail", (_, _) => { }); build.Click += async (_, _) => await Build(build);
        action("Stop indexing", (_, _) => cancellation?.Cancel());
        query.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Return) { offset = 0; await Search(); } };
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        var split = new Grid(); split.ColumnDefinitions.Add(new()); split.ColumnDefinitions.Add(new()); root.Children.Add(split);
        foreach (var (header, path) in new[] { ("Subject", "Subject"), ("Name", "CorrespondentName"), ("Email", "CorrespondentAddress"), ("Folder", "Folder"), ("Date", "DateDisplay") })
            results.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        split.Children.Add(results);
        Grid.SetColumn(preview, 1); preview.Margin = new Thickness(12, 0, 0, 0); split.Children.Add(preview);
        results.SelectionChanged += async (_, _) =>
        {
            // Each awaited step below writes to the preview only if this captured number is still
            // current, so a slow load for an earlier row cannot overwrite a newer selection.
            var current = ++revision;
            preview.Text = "";
            if (results.SelectedItem is not MailRow row)
                return;
            try
            {
                if (row.IsHeaderOnly)
                {
                    if (ensureBody == null)
                    {
                        preview.Text = "Headers only. Open this message from its account folder to download the body.";
                        return;
                    }
                    await ensureBody(row);
                }
                var rendered = await Task.Run(async () =>
                {
                    // Opening, parsing and HtmlMail.Preview all run on the thread pool. The tuple
                    // carries the preview and the plain-text body, which is empty when the message
                    // has none.
                    await using var stream = File.OpenRead(row.FilePath);
                    using var message = await MimeMessage.LoadAsync(MimeKit.ParserOptions.Default, stream, true);
                    var text = message.TextBody ?? "";
                    return (HtmlMail.Preview(message.HtmlBody, text), text);
                });
                if (!closed && current == revision) await preview.ShowAsync(rendered.Item1, rendered.Item2);
            }
            catch (Exception exception) { if (!closed && current == revision) preview.Text = exception.Message; }
        };
        status.Text = "Searches subject, sender, recipients and up to 500,000 body characters. Attachment contents are not indexed. Click Index older mail once for existing archives.";
        // Setting closed makes pending continuations skip UI writes, and Cancel stops any running
        // index build.
        Closed += (_, _) => { closed = true; cancellation?.Cancel(); };
    }

    async Task Search()
    {
        var current = ++searchVersion;
        // Inputs are copied on the UI thread because the query runs on a pool thread. Keeping page
        // also keeps the status text consistent if offset changes meanwhile.
        var text = query.Text; var include = archived.IsChecked == true; var page = offset;
        try
        {
            var rows = await Task.Run(() => index.SearchText(text, include, page, 100));
            if (closed || current != searchVersion)
                return;
            results.ItemsSource = rows;
            // Example: page 200 gives 200 / 100 + 1 = 3.
            status.Text = $"Page {page / 100 + 1} · {rows.Count} matches · all typed words must match.";
        }
        catch (Exception exception) { if (!closed && current == searchVersion) status.Text = exception.Message; }
    }

    async Task Build(Button build)
    {
        // A live source means indexing is already running, so a second click does nothing.
        if (cancellation != null)
            return;
        // Whether indexing finishes, stops or fails, finally disposes and clears this source so
        // that a later click can start a new run.
        cancellation = new CancellationTokenSource();
        build.IsEnabled = false;
        try
        {
            var progress = new Progress<string>(s => { if (!closed) status.Text = s; });
            var token = cancellation.Token;
            // Item1 and Item2 of the result are reported as the indexed and unreadable counts.
            var result = await Task.Run(() => index.BuildSearchAsync(progress, token), token);
            if (!closed) status.Text = $"Indexed {result.Item1:N0}; unreadable {result.Item2:N0}. Search is ready.";
        }
        catch (OperationCanceledException) { if (!closed) status.Text = "Indexing stopped. Completed entries retained; click Index older mail to resume."; }
        catch (Exception exception) { if (!closed) status.Text = exception.Message; }
        finally { cancellation.Dispose(); cancellation = null; if (!closed) build.IsEnabled = true; }
    }
}
