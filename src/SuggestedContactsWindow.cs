/*
 * Lists the people an account has written to who are not yet in its contacts, and lets the user
 * add some or all of them to Contacts or hide them from the list. LoadAsync runs once the window
 * is loaded and does the reading on a background thread. It reads the account's contact rows and
 * outbox items, falling back to an empty list when either read fails. It then passes both, with
 * the hidden addresses, to SuggestedContacts.List. The result is stored in people, which is the
 * grid's source. Each action changes that list and then calls Show, which rebinds the grid and
 * rewrites the status line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopMail.Core;
using MimeKit;

namespace DesktopMail;

/// <summary>
/// The Suggested Contacts screen: the people you wrote to who are not in Contacts, offered to be added.
/// </summary>
internal sealed class SuggestedContactsWindow : Window
{
    private readonly AccountMailSource source;
    private readonly DataGrid grid;
    private readonly TextBlock status;
    private readonly Button add;
    private readonly Button addAll;
    private readonly Button remove;
    /// <summary>
    /// Replaced on each load and shrunk by AddPeople and Remove; the grid shows this instance
    /// directly.
    /// </summary>
    private List<SuggestedContact> people = [];

    internal IReadOnlyList<SuggestedContact> People => people;

    public SuggestedContactsWindow(AccountMailSource source)
    {
        this.source = source;
        Title = "Suggested Contacts";
        Width = 820;
        Height = 580;
        MinWidth = 600;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;

        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = source.Account.EmailAddress, FontWeight = FontWeights.SemiBold, FontSize = 15 });
        header.Children.Add(new TextBlock
        {
            Text = "Everyone you have replied to, forwarded to or written to who is not in Contacts yet. They already appear when you type an address; add them to keep them in Contacts.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)),
            Margin = new Thickness(0, 4, 0, 10),
        });

        grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            SelectionMode = DataGridSelectionMode.Extended,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(230, 230, 230)),
            Background = Brushes.White,
            RowHeight = 28,
            Name = "SuggestedList",
        };
        // Each tuple gives a header, a property path on SuggestedContact and a width; the paths
        // are strings, so renaming those properties leaves the columns blank rather than failing
        // to compile.
        foreach (var (columnHeader, path, width) in new[] { ("Name", "Display", 220.0), ("Email", "Address", 260.0), ("Times written", "Count", 100.0), ("Last written", "LastText", 120.0) })
        {
            grid.Columns.Add(new DataGridTextColumn { Header = columnHeader, Binding = new System.Windows.Data.Binding(path), Width = width });
        }

        var split = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(split, Dock.Bottom);
        root.Children.Add(split);

        var close = new Button { Content = "Close", Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        DockPanel.SetDock(close, Dock.Right);
        split.Children.Add(close);
        close.Click += (_, _) => Close();

        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        split.Children.Add(actions);
        add = new Button { Content = "Add to Contacts", Padding = new Thickness(12, 4, 12, 4), IsEnabled = false };
        actions.Children.Add(add);
        addAll = new Button { Content = "Add all", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(addAll);
        remove = new Button { Content = "Remove from list", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsEnabled = false };
        actions.Children.Add(remove);

        status = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)), Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);

        // Added last so the DockPanel fills the space left between the header and the two
        // bottom-docked panels with the grid; status was docked after split, so it sits just above
        // the buttons.
        root.Children.Add(grid);
        grid.SelectionChanged += (_, _) => add.IsEnabled = remove.IsEnabled = grid.SelectedItems.Count > 0;
        // The selection is copied to an array because AddPeople changes people and then rebinds
        // the grid, which clears the selection.
        add.Click += (_, _) => AddPeople(grid.SelectedItems.OfType<SuggestedContact>().ToArray());
        addAll.Click += (_, _) =>
        {
            // The copy passed on matters too: AddPeople removes from people while looping, and a
            // foreach over the live list would throw.
            if (people.Count > 0 && MessageBox.Show(this, $"Add all {people.Count:N0} people to Contacts?", "Suggested Contacts", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                AddPeople(people.ToArray());
        };
        remove.Click += (_, _) => Remove(grid.SelectedItems.OfType<SuggestedContact>().ToArray());

        Loaded += async (_, _) => await LoadAsync();
    }

    internal async Task LoadAsync()
    {
        status.Text = "Reading Sent Items…";
        try
        {
            // The contact, outbox and sent-mail reads run off the UI thread; only the exception
            // types listed are swallowed, and any other exception reaches the outer catch or
            // escapes.
            var found = await Task.Run(() =>
            {
                IReadOnlyList<GroupwareRow> contactRows = Array.Empty<GroupwareRow>();
                // If contacts cannot be read, nobody counts as known, so everyone written to is
                // suggested.
                try { contactRows = new DavService().Read(source.Storage, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException) { }
                var knownAddresses = contactRows.Select(c => MailboxAddress.TryParse(c.Email, out var email) ? email.Address : "").Where(a => a.Contains('@')).ToArray();
                IEnumerable<OutboxItem> drafts = Array.Empty<OutboxItem>();
                try { drafts = new OutboxStore(source.Storage).List(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
                return SuggestedContacts.List(source, knownAddresses, new SuggestedContactsHidden(source.Storage).Load(), drafts);
            });
            // After the await the code is back on the UI thread, where people and the controls may
            // be changed.
            people = found.ToList();
            Show();
        }
        catch (Exception ex) when (ex is IOException or Microsoft.Data.Sqlite.SqliteException)
        {
            status.Text = "Sent Items could not be read: " + ex.Message;
        }
    }

    private void Show()
    {
        // The grid is reset to null first because people is the same List instance each time and
        // does not report changes, so assigning it again alone would not refresh the rows.
        grid.ItemsSource = null;
        grid.ItemsSource = people;
        status.Text = people.Count == 0 ? "Everyone you have written to is already in Contacts." : $"{people.Count:N0} people. Select one or more (Ctrl or Shift for several).";
        addAll.IsEnabled = people.Count > 0;
    }

    private void AddPeople(SuggestedContact[] picked)
    {
        int added = 0;
        // Holds only the last failure; people who failed stay in the list and can be tried again.
        string failure = "";
        foreach (var person in picked)
        {
            try
            {
                SuggestedContacts.AddToContacts(source.Storage, person);
                // A person is removed only after AddToContacts returns without throwing.
                people.Remove(person);
                added++;
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or InvalidDataException or UnauthorizedAccessException)
            {
                failure = "Could not add " + person.Address + ": " + ex.Message;
            }
        }
        // Show() overwrites the status line, so a per-person failure message from the loop is kept
        // and put back in front afterwards; the count is put in front of the list
        // summary.
        Show();
        if (added > 0)
            status.Text = $"{added:N0} added to Contacts (on this computer). " + status.Text;
        if (failure.Length > 0)
            status.Text = failure + " " + status.Text;
    }

    private void Remove(SuggestedContact[] picked)
    {
        try
        {
            // The hidden addresses are saved before the list changes, so if saving throws
            // IOException the screen still shows everyone.
            new SuggestedContactsHidden(source.Storage).Add(picked.Select(p => p.Address));
            foreach (var person in picked)
                people.Remove(person);
            Show();
        }
        catch (IOException ex)
        {
            status.Text = "Could not save: " + ex.Message;
        }
    }
}
