/*
 * Attaches an autocomplete popup to a recipient TextBox. Text and caret changes restart a short
 * debounce timer; when it fires, the loaded address book is matched against the term under the
 * caret and shown, then a directory search may add rows to the same list. A revision counter,
 * bumped on every edit, close and insert, lets each awaited step detect that its results are stale
 * and drop them. Selecting by Tab, Enter or click rewrites the box text through the core
 * completion logic.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using DesktopMail.Core;

namespace DesktopMail;

// Decoupled completion presentation. Core owns recipient parsing and ranking;
// this view only displays and inserts an explicitly selected contact.
public sealed class RecipientSuggestions : IDisposable
{
    private readonly TextBox target;
    private readonly RecipientSuggestionSource source;
    private readonly ListBox list = new()
    {
        MaxHeight = 240, MinWidth = 320, DisplayMemberPath = nameof(AddressBookEntry.SuggestionLabel),
    };
    private readonly Popup popup;
    /// <summary>
    /// Debounce: the popup appears only 180 ms after the last edit or caret move.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// inserting is true while Insert assigns text, so the resulting TextChanged and
    /// SelectionChanged don't reschedule and reopen the popup.
    /// </summary>
    private bool disposed, inserting;
    private int revision;
    /// <summary>
    /// The in-flight directory search; starting a new one cancels it.
    /// </summary>
    private CancellationTokenSource? lookup;

    public RecipientSuggestions(TextBox box, RecipientSuggestionSource source)
    {
        target = box;
        this.source = source;
        // StaysOpen = false lets a click outside the popup close it.
        popup = new Popup { PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false, Child = new Border
        {
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0xA9,0xC7,0xE4)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(3), Child = list,
        } };
        timer.Tick += Show;
        target.TextChanged += Changed;
        target.SelectionChanged += CaretChanged;
        target.PreviewKeyDown += Key;
        target.LostKeyboardFocus += LostFocus;
        // Maps the clicked element to its ListBoxItem, selects that item's data and inserts it in
        // one step.
        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem item)
            { list.SelectedItem = item.DataContext; Insert(); e.Handled = true; }
        };
        // Keys pressed while the list has focus get the same handling as in the text box.
        list.PreviewKeyDown += Key;
    }

    private void Changed(object sender, System.Windows.Controls.TextChangedEventArgs e) => Schedule();
    private void CaretChanged(object sender, RoutedEventArgs e) => Schedule();

    private void Schedule()
    {
        if (inserting || disposed) return;
        // Every change invalidates pending work and hides the popup; the timer only restarts for a
        // focused, editable box.
        revision++; timer.Stop(); popup.IsOpen = false;
        if (target.IsKeyboardFocused && !target.IsReadOnly) timer.Start();
    }

    /// <summary>
    /// Deferred so focus moving into the list has settled before deciding to close.
    /// </summary>
    private void LostFocus(object sender, KeyboardFocusChangedEventArgs e) => target.Dispatcher.BeginInvoke(
        () => { if (!target.IsKeyboardFocused && !list.IsKeyboardFocusWithin && !list.IsMouseOver) popup.IsOpen = false; });

    private async void Show(object? sender, EventArgs e)
    {
        timer.Stop();
        // Captured before awaiting; a later mismatch means the user edited, closed or inserted
        // meanwhile.
        int current = revision;
        // The catch below keeps failures from escaping this async void handler and just hides the
        // popup.
        if (disposed || !target.IsKeyboardFocused || target.IsReadOnly) { popup.IsOpen = false; return; }
        try
        {
            var entries = await source.LoadAsync();
            if (disposed || current != revision || !target.IsKeyboardFocused) return;
            var local = RecipientCompletion.Match(entries, target.Text, target.CaretIndex);
            list.ItemsSource = local;
            list.SelectedIndex = local.Length > 0 ? 0 : -1;
            popup.IsOpen = local.Length > 0;
            await AddDirectoryMatchesAsync(local, current);
        }
        catch { popup.IsOpen = false; }
    }

    // Directory rows are merged in after the local list is shown, keeping the
    // currently selected row: Enter inserts the selected contact rather than a prior list index.
    private async Task AddDirectoryMatchesAsync(AddressBookEntry[] local, int current)
    {
        // Returns when there is no directory or it is marked unavailable.
        if (source.Directory is not { Unavailable: false } directory) return;
        // Only the term under the caret is sent; results are dropped once the
        // user has edited or moved on.
        string text = target.Text;
        // Text and caret are captured before the await so the merge uses the state the query came
        // from.
        int caret = target.CaretIndex;
        string query = RecipientCompletion.Query(text, caret);
        if (query.Length < EwsDirectory.MinimumQuery) return;
        lookup?.Cancel();
        // Each search is bounded to 8 seconds; cancellation and network or parse errors silently
        // leave the local list.
        var cancellation = lookup = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        AddressBookEntry[] directoryRows;
        try { directoryRows = await directory.SearchAsync(query, cancellation.Token); }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or HttpRequestException or InvalidDataException or XmlException)
        { return; }
        if (disposed || current != revision || !target.IsKeyboardFocused || directoryRows.Length == 0) return;
        var merged = RecipientCompletion.Merge(local, directoryRows, text, caret, 10);
        // Same length means the directory added nothing new, so the shown list and selection stay
        // untouched.
        if (merged.Length == local.Length) return;
        object? selected = list.SelectedItem;
        list.ItemsSource = merged;
        list.SelectedItem = selected ?? merged[0];
        popup.IsOpen = true;
    }

    // While the popup is open: Escape closes it, Up/Down move the selection,
    // Tab or Enter inserts the selected contact.
    private void Key(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (!popup.IsOpen) return;
        if (e.Key == System.Windows.Input.Key.Escape)
        { popup.IsOpen = false; timer.Stop(); revision++; e.Handled = true; return; }
        if (e.Key is System.Windows.Input.Key.Down or System.Windows.Input.Key.Up)
        {
            // Clamped so Up on the first row and Down on the last stay put.
            list.SelectedIndex = Math.Clamp(list.SelectedIndex + (e.Key == System.Windows.Input.Key.Down ? 1 : -1), 0, list.Items.Count - 1);
            list.ScrollIntoView(list.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key is System.Windows.Input.Key.Tab or System.Windows.Input.Key.Enter)
        {
            // Handled so Enter adds no newline and Tab doesn't move focus away.
            Insert();
            e.Handled = true;
        }
    }

    private void Insert()
    {
        if (disposed || target.IsReadOnly || list.SelectedItem is not AddressBookEntry selected) return;
        var (text, caret) = RecipientCompletion.Insert(target.Text, target.CaretIndex, selected);
        // The finally resets the flag even if setting text or caret throws.
        inserting = true;
        try { target.Text = text; target.Focus(); target.CaretIndex = caret; }
        finally { inserting = false; }
        // Bumped after insertion so a load already awaiting discards its results.
        revision++;
        timer.Stop();
        popup.IsOpen = false;
    }

    public void Dispose()
    {
        // Marks disposed and bumps revision so pending async continuations return, then detaches
        // from the text box.
        disposed = true; revision++; timer.Stop(); popup.IsOpen = false; lookup?.Cancel();
        target.TextChanged -= Changed; target.SelectionChanged -= CaretChanged;
        target.PreviewKeyDown -= Key; target.LostKeyboardFocus -= LostFocus;
    }
}
