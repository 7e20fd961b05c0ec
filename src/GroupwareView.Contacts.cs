/*
 * Runs the contacts workspace of the groupware view: it switches the shared grid and ribbon
 * between contact and non-contact layouts, builds the folder buttons that filter contacts by where
 * they are stored, and offers three layouts (a grouped people list with a detail card, business
 * cards, and a phone-style grid). The people list and the grid share one selection through a
 * two-way binding on ItemsGrid.SelectedItem, and the person card always reads that selection. The
 * chrome is built lazily on the first ApplyContactsChrome call, and the people view on the first
 * ApplyContactView call in contacts mode. Busy state, account and storage decide which commands
 * are enabled.
 */
namespace DesktopMail;

using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DesktopMail.Core;

/// <summary>Contact workspace chrome and people list.</summary>
public partial class GroupwareView
{
    /// <summary>
    /// Lays out the shared grid and ribbon for whichever mode is active, building the contact
    /// chrome on first use, since every control it touches stays null until then.
    /// </summary>
    private void ApplyContactsChrome()
    {
        if (contactNew == null)
        {
            BuildContactsChrome();
        }

        Visibility full = contacts ? Visibility.Visible : Visibility.Collapsed;
        ContactsNav.Visibility = AddContactRow.Visibility = ContactsRibbon.Visibility = full;
        // In contacts mode, columns 0 to 5 are hidden and columns from 6 onward are shown. Outside
        // contacts mode, only columns from 6 onward are hidden; the first six keep whatever
        // visibility the other modes gave them.
        for (int column = 0; column < ItemsGrid.Columns.Count; column++)
        {
            if (contacts)
            {
                ItemsGrid.Columns[column].Visibility = column >= 6 ? Visibility.Visible : Visibility.Collapsed;
            }
            else if (column >= 6)
            {
                ItemsGrid.Columns[column].Visibility = Visibility.Collapsed;
            }
        }

        ItemsGrid.RowHeight = contacts ? 30 : 48;
        ItemsGrid.AlternatingRowBackground = contacts ? Brushes.White : new SolidColorBrush(Color.FromRgb(246, 249, 253));
        ItemsGrid.BorderThickness = new Thickness(1);
        // Every mode switch resets the folder filter to "All"; RenderContactFolders falls back to
        // the first listed folder if "All" is not offered.
        contactFolder = "All";
        UpdateContactCommands();
        if (contacts)
        {
            ApplyContactView();
        }
        else if (peopleHost != null)
        {
            peopleHost.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Rebuilds the folder buttons from the current rows. With 10 rows of which 3 are local, the
    /// list is "Everything" (10), "All" (7), "Local" (3). With no local rows, only "All" (10) is
    /// shown.
    /// </summary>
    private void RenderContactFolders()
    {
        if (contactFolders == null || !contacts)
        {
            return;
        }

        contactFolders.Children.Clear();
        // With no storage, no row can be local, so the count is zero and only "All" appears.
        int local = storage == null ? 0 : rows.Count(r => LocalContacts.Contains(storage, r.File));
        List<(string Key, string Text, int Count)> items = [("All", "Contacts - " + (string.IsNullOrWhiteSpace(account?.EmailAddress) ? "this account" : account.EmailAddress), rows.Count - local)];
        if (local > 0)
        {
            items.Add(("Local", "Contacts - On this computer", local));
        }

        // The "Everything" entry is added only when a "Local" entry exists, which is the only way
        // to get more than one entry.
        if (items.Count > 1)
        {
            items.Insert(0, ("Everything", "All contacts", rows.Count));
        }

        // Keeps the selection valid after the list changes, for example when the last local
        // contact disappears while "Local" was selected.
        if (!items.Any(e => e.Key == contactFolder))
        {
            contactFolder = items[0].Key;
        }

        foreach ((string key, string text, int count) in items)
        {
            bool selected = key == contactFolder;
            var content = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            // Text before " - " is the folder name, shown bold when selected, and the rest is
            // shown muted. "All contacts" has no separator, so it is set as plain text.
            int split = text.IndexOf(" - ", StringComparison.Ordinal);
            if (split > 0)
            {
                content.Inlines.Add(new Run(text[..split]) { FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal });
                content.Inlines.Add(new Run(text[split..]) { Foreground = Muted, FontSize = 12 });
            }
            else
            {
                content.Text = text;
            }

            var button = new Button
            {
                Content = content,
                Style = RibbonStyle,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 6, 6, 6),
                Tag = selected ? "on" : null,
                ToolTip = $"{count:N0} contacts"
            };
            AutomationProperties.SetName(button, text);
            // The click only stores the key and re-runs Filter, which reads the key through
            // InContactFolder.
            string captured = key;
            button.Click += (_, _) =>
            {
                contactFolder = captured;
                Filter();
            };
            contactFolders.Children.Add(button);
        }
    }

    /// <summary>
    /// Folder filter for one row. "Local" passes only rows stored locally. "All" passes rows that
    /// are not local, but when every row is local (or there are no rows) it passes everything, so
    /// the list is not left empty. Any other key, such as "Everything", passes every row.
    /// </summary>
    private bool InContactFolder(GroupwareRow row) => contactFolder switch
    {
        "Local" => storage != null && LocalContacts.Contains(storage, row.File),
        "All" => storage == null || !LocalContacts.Contains(storage, row.File) || !rows.Any(r => !LocalContacts.Contains(storage, r.File)),
        _ => true
    };

    /// <summary>
    /// Does nothing until BuildContactsChrome has created the command buttons.
    /// </summary>
    private void UpdateContactCommands()
    {
        if (contactNew == null)
        {
            return;
        }

        // Commands that act on one contact need a selected row as well as an account, storage and
        // no running operation.
        bool ready = account != null && storage != null && !IsBusy, one = ready && ItemsGrid?.SelectedItem is GroupwareRow;
        contactNew.IsEnabled = contactImport.IsEnabled = contactSync.IsEnabled = ready;
        AddContactRow.IsEnabled = ready;
        contactOpen.IsEnabled = contactDelete.IsEnabled = contactEmail.IsEnabled = contactExport.IsEnabled = one;
        // The stop button appears only while an operation runs, so it can cancel it.
        contactStop.IsEnabled = IsBusy;
        contactStop.Visibility = IsBusy ? Visibility.Visible : Visibility.Collapsed;
    }

    internal string ContactView => contactView;

    internal ListBox PeopleList => peopleList;

    internal Border PersonCard => personCard;

    /// <summary>Section letter, with digits and punctuation filed under '#'.</summary>
    internal static string LetterOf(string name)
    {
        // Leading whitespace is ignored and the letter is uppercased with the current culture, so
        // "  émile" files under "É", while "3M", "" and null file under "#".
        string n = (name ?? "").TrimStart();
        return n.Length > 0 && char.IsLetter(n[0]) ? char.ToUpper(n[0], CultureInfo.CurrentCulture).ToString() : "#";
    }

    /// <summary>
    /// Records each view button under its view name so that ApplyContactView can mark the active
    /// one with the "on" tag.
    /// </summary>
    private void AddContactViewButtons(Panel panel)
    {
        RibbonSeparator(panel);
        foreach ((string view, string icon, string tip) in new[]
                 {
                     (PeopleView, "\uE716", "People: names with a contact card"),
                     (CardView, "\uE8D4", "Business cards"),
                     (PhoneView, "\uE717", "Phone list with Outlook's columns")
                 })
        {
            string captured = view;
            contactViewButtons[view] = Ribbon(icon, view, tip, () => SetContactView(captured), target: panel);
        }
    }

    /// <summary>
    /// The choice is stored even outside contacts mode; it takes effect the next time
    /// ApplyContactView runs.
    /// </summary>
    internal void SetContactView(string view)
    {
        contactView = view;
        if (contacts)
        {
            ApplyContactView();
        }
    }

    /// <summary>
    /// Creates the people layout once: a list column of at least 220 wide, an auto-width splitter
    /// column, and a card column that takes the remaining space.
    /// </summary>
    private void BuildPeopleView()
    {
        peopleHost = new Grid { Margin = new Thickness(16, 0, 8, 0) };
        // Compact list down the left edge, a contact card of your own to the right.
        peopleHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340), MinWidth = 220 });
        peopleHost.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        peopleHost.ColumnDefinitions.Add(new ColumnDefinition());
        // Spans both rows of column 1 of ContentHost, so it covers the same area the grid and card
        // views use.
        Grid.SetRow(peopleHost, 0);
        Grid.SetRowSpan(peopleHost, 2);
        Grid.SetColumn(peopleHost, 1);
        ContentHost.Children.Add(peopleHost);

        // IsSynchronizedWithCurrentItem keeps the collection view's current item in step with the
        // selection.
        peopleList = new ListBox
        {
            Name = "PeopleItems",
            Background = White,
            BorderBrush = Line,
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsSynchronizedWithCurrentItem = true
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(peopleList, ScrollBarVisibility.Disabled);
        // Grouping by letter would otherwise turn off virtualization, and every contact would get
        // its own container.
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(peopleList, true);
        // The avatar colour comes from converting Title through PeopleConverters.Avatar. Title,
        // Initials and Subtitle are read from each bound row.
        peopleList.ItemTemplate = (DataTemplate)XamlReader.Parse("""
            <DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' xmlns:local='clr-namespace:DesktopMail;assembly=DesktopMail'>
             <DockPanel Margin='4,5,4,5'>
              <Border DockPanel.Dock='Left' Width='40' Height='40' CornerRadius='20' Background='{Binding Title, Converter={x:Static local:PeopleConverters.Avatar}}' Margin='0,0,12,0'>
               <TextBlock Text='{Binding Initials}' Foreground='White' FontWeight='SemiBold' FontSize='14' HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>
              <StackPanel VerticalAlignment='Center'>
               <TextBlock Text='{Binding Title}' FontSize='14' Foreground='#1B1B1B' TextTrimming='CharacterEllipsis'/>
               <TextBlock Text='{Binding Subtitle}' FontSize='12' Foreground='#616161' TextTrimming='CharacterEllipsis'/>
              </StackPanel></DockPanel></DataTemplate>
            """);
        peopleList.ItemContainerStyle = (Style)XamlReader.Parse("""
            <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ListBoxItem'>
             <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'>
              <Border x:Name='Chrome' Background='Transparent' Padding='8,0,8,0'><ContentPresenter/></Border>
              <ControlTemplate.Triggers>
               <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Chrome' Property='Background' Value='#F5F5F5'/></Trigger>
               <Trigger Property='IsSelected' Value='True'><Setter TargetName='Chrome' Property='Background' Value='#CDE6F7'/></Trigger>
              </ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>
            """);
        // Group headers show the group name, which is the section letter produced by grouping
        // Title through LetterConverter in RefreshPeople.
        peopleList.GroupStyle.Add(new GroupStyle
        {
            HeaderTemplate = (DataTemplate)XamlReader.Parse("""
                <DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
                 <Border BorderBrush='#E1E1E1' BorderThickness='0,0,0,1' Margin='12,10,12,2' Padding='0,0,0,3'>
                  <TextBlock Text='{Binding Name}' FontSize='15' FontWeight='SemiBold' Foreground='#0F6CBD'/></Border></DataTemplate>
                """)
        });
        // Shares the selection with the grid in both directions, so a selection made here is the
        // one that grid commands and ShowPersonCard act on.
        peopleList.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedItem") { Source = ItemsGrid, Mode = BindingMode.TwoWay });
        peopleList.SelectionChanged += (_, _) => ShowPersonCard();
        peopleList.MouseDoubleClick += (s, e) =>
        {
            // Only a double-click on a contact row opens it; the empty space below the list must not steal the edit form.
            if (e.OriginalSource is System.Windows.DependencyObject source && System.Windows.Controls.ItemsControl.ContainerFromElement(peopleList, source) is ListBoxItem)
            {
                Item_DoubleClick(s, e);
            }
        };
        peopleHost.Children.Add(peopleList);

        // The splitter sits in the auto-width middle column and resizes the list column against
        // the card column.
        var splitter = new GridSplitter { Width = 6, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(splitter, 1);
        peopleHost.Children.Add(splitter);

        personCard = new Border { Background = White, BorderBrush = Line, BorderThickness = new Thickness(1) };
        Grid.SetColumn(personCard, 2);
        peopleHost.Children.Add(personCard);
        // Fills the card with its empty-state placeholder until a contact is selected.
        ShowPersonCard();
    }

    /// <summary>
    /// Points the people list at the grid's current rows through a view grouped by first letter.
    /// </summary>
    private void RefreshPeople()
    {
        if (peopleList == null)
        {
            return;
        }

        // Without a list source, the list and the cached source are cleared and the card falls
        // back to its placeholder.
        if (ItemsGrid.ItemsSource is not System.Collections.IList source)
        {
            peopleList.ItemsSource = null;
            peopleSource = null;
            ShowPersonCard();
            return;
        }

        // Same source: keep the grouped view as it is.
        if (ReferenceEquals(source, peopleSource))
        {
            ShowPersonCard();
            return;
        }

        // A new source gets a new grouped view. Keeping the source in peopleSource lets later
        // calls with the same list skip this rebuild.
        peopleSource = source;
        var view = new ListCollectionView(source);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(GroupwareRow.Title), new LetterConverter()));
        peopleList.ItemsSource = view;
        // Binds the selection again once the new view is assigned, so the two-way link with the
        // grid applies to the new items.
        peopleList.SetBinding(Selector.SelectedItemProperty, new Binding("SelectedItem") { Source = ItemsGrid, Mode = BindingMode.TwoWay });
        ShowPersonCard();
    }

    /// <summary>True when contacts are open and the cached copy is older than the refresh age.</summary>
    internal bool ContactsSyncDue()
    {
        // Never due outside contacts mode, without an account or storage, or while another
        // operation is running.
        if (!contacts || account == null || storage == null || IsBusy)
        {
            return false;
        }

        if (account.IsPop && string.IsNullOrWhiteSpace(account.ContactsUrl))
        {
            return false; // This server has no contacts support; an empty folder is not a failure.
        }

        // The age of active.json under the store's Contacts folder decides freshness: a missing
        // file is always due, and a file last written two hours ago is due whenever
        // ContactsRefreshAge is shorter than two hours.
        string marker = Path.Combine(storage.Root, "Contacts", "active.json");
        return !File.Exists(marker) || DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) > ContactsRefreshAge;
    }

    /// <summary>
    /// Shows exactly one of the people list, business cards or phone grid. If contactView matches
    /// none of the three, all of them stay collapsed.
    /// </summary>
    private void ApplyContactView()
    {
        if (peopleHost == null)
        {
            // The handler is attached only on the first call, when the people view has not yet
            // been built, so one sync check runs each time the view becomes visible.
            IsVisibleChanged += async (_, _) =>
            {
                if (IsVisible && ContactsSyncDue())
                {
                    await SyncNowAsync(interactive: true);
                }
            };
            BuildPeopleView();
        }

        bool people = contactView == PeopleView, cards = contactView == CardView, phone = contactView == PhoneView;
        peopleHost.Visibility = people ? Visibility.Visible : Visibility.Collapsed;
        ItemsGrid.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        ContactCards.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
        // The add-contact row belongs to the phone grid only, which overrides the visibility
        // ApplyContactsChrome gave it.
        AddContactRow.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
        // The people view shows details in its own person card, so the shared contact card is
        // hidden and the detail row is collapsed to zero height.
        if (people)
        {
            ContactCard.Visibility = Visibility.Collapsed; // The person card is the reading pane on this view.
            if (DetailRow != null)
            {
                DetailRow.Height = new GridLength(0);
            }
        }
        else
        {
            ContactCard.Visibility = Visibility.Visible;
        }

        foreach (KeyValuePair<string, Button> pair in contactViewButtons)
        {
            pair.Value.Tag = pair.Key == contactView ? "on" : null;
        }

        // Only the people view needs its grouped list refreshed.
        if (people)
        {
            RefreshPeople();
        }
    }

    /// <summary>Fill the contact card with the selected person's full details.</summary>
    private void ShowPersonCard()
    {
        // Returns early until BuildPeopleView has created the card.
        if (personCard == null)
        {
            return;
        }

        // With no selected contact, a placeholder is shown instead; its wording depends on whether
        // any contacts exist at all.
        if (ItemsGrid.SelectedItem is not GroupwareRow row)
        {
            personCard.Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "\uE77B", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 44, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) },
                    new TextBlock { Text = rows.Count == 0 ? "No contacts yet" : "Select a contact to see the details", FontSize = 18, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center }
                }
            };
            return;
        }

        // Rows without a parsed card still get a minimal card made from the row's title and email.
        ContactCard card = row.Card ?? new ContactCard { FullName = row.Title, Email = row.Email };
        var panel = new StackPanel { Margin = new Thickness(32, 26, 32, 26) };

        var header = new DockPanel();
        var avatar = new Border
        {
            Width = 76,
            Height = 76,
            CornerRadius = new CornerRadius(38),
            Background = new SolidColorBrush(ReadingHeader.AvatarColor(row.Title)),
            Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = row.Initials, Foreground = White, FontSize = 26, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        DockPanel.SetDock(avatar, Dock.Left);
        header.Children.Add(avatar);

        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Name = "PersonName", Text = row.Title, FontSize = 24, FontWeight = FontWeights.SemiBold, Foreground = Ink, TextWrapping = TextWrapping.Wrap });
        // Joins only non-blank parts, so a job title "Engineer", an empty department and a company
        // "Sales" give "Engineer, Sales". When all three are blank, no role line is added.
        string role = string.Join(", ", new[] { card.JobTitle, card.Department, card.Company }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (role.Length > 0)
        {
            names.Children.Add(new TextBlock { Text = role, Foreground = Muted, FontSize = 14, Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The card is rebuilt on every selection change, so each button's busy state is fixed at
        // the moment the card is built.
        void AddAction(string icon, string action, string tip, Action run, bool enabled)
        {
            var button = Ribbon(icon, action, tip, run, target: actions);
            button.IsEnabled = enabled && !IsBusy;
        }

        // Email is offered only when the row has an address.
        AddAction("\uE715", "Email", "Write an email to " + row.Title, () => ComposeTo(row), !string.IsNullOrWhiteSpace(row.Email));
        AddAction("\uE70F", "Edit", "Edit this contact", () => EditRow(row), true);
        names.Children.Add(actions);
        header.Children.Add(names);
        panel.Children.Add(header);

        // Field grid, skipping whatever is empty.
        var section = new Grid { Margin = new Thickness(0, 24, 0, 0) };
        section.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        section.ColumnDefinitions.Add(new ColumnDefinition());
        // Counts the fields actually shown. Headings do not count toward it.
        int fields = 0;
        // Each heading and field appends one auto-height row and places its text in that new last
        // row, so items appear in call order.
        void Heading(string text)
        {
            section.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var heading = new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Accent, Margin = new Thickness(0, 8, 0, 6) };
            Grid.SetRow(heading, section.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(heading, 2);
            section.Children.Add(heading);
        }

        // Blank values add no row at all, which keeps empty fields off the card.
        void Field(string label, string value, bool copyable)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            fields++;
            section.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int line = section.RowDefinitions.Count - 1;
            var name = new TextBlock { Text = label, Foreground = Muted, FontSize = 14, Margin = new Thickness(0, 3, 10, 3), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetRow(name, line);
            section.Children.Add(name);
            var text = new TextBlock { Text = value, Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3), Cursor = copyable ? System.Windows.Input.Cursors.IBeam : null };
            // Only fields flagged copyable get the copy menu. Both menu items raise the standard
            // Copy command, and the second passes the full value as its parameter.
            if (copyable)
            {
                text.ToolTip = "Right-click to copy";
                text.ContextMenu = new ContextMenu { Items = { new MenuItem { Header = "Copy " + label.TrimEnd(':'), Command = ApplicationCommands.Copy }, new MenuItem { Header = "Copy full value", Command = ApplicationCommands.Copy, CommandParameter = value } } };
            }

            Grid.SetRow(text, line);
            Grid.SetColumn(text, 1);
            section.Children.Add(text);
        }

        Heading("Contact information");
        // card.Email must be non-null here because its Length is read directly. An empty card
        // email falls back to the row's email.
        Field("Email", card.Email.Length > 0 ? card.Email : row.Email, true);
        Field("Email 2", card.Email2, false);
        Field("Email 3", card.Email3, false);
        Field("Mobile", card.MobilePhone, false);
        Field("Work phone", card.BusinessPhone, false);
        Field("Home phone", card.HomePhone, false);
        Field("Work fax", card.BusinessFax, false);
        Field("Work address", card.BusinessAddress, false);
        Field("Home address", card.HomeAddress, false);
        Field("Other address", card.OtherAddress, false);
        Field("Website", card.WebPage, false);
        Field("IM address", card.ImAddress, false);
        Field("Categories", card.Categories, false);
        // When the card holds nothing, the row's phone is shown instead, labelled with the phone
        // view's name.
        if (fields == 0 && !string.IsNullOrWhiteSpace(row.Phone))
        {
            Field(PhoneView, row.Phone, false);
        }

        // Still nothing to show: a single line takes the place of the fields.
        if (fields == 0)
        {
            section.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var empty = new TextBlock { Text = "No email address or phone number saved.", Foreground = Muted };
            Grid.SetRow(empty, section.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(empty, 2);
            section.Children.Add(empty);
        }

        if (!string.IsNullOrWhiteSpace(card.Notes))
        {
            Heading("Notes");
            section.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Line breaks are normalised to "\n" before display.
            var notes = new TextBlock { Text = card.Notes.Replace("\r\n", "\n"), Foreground = Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            Grid.SetRow(notes, section.RowDefinitions.Count - 1);
            Grid.SetColumnSpan(notes, 2);
            section.Children.Add(notes);
        }

        panel.Children.Add(section);
        // The whole card scrolls, since long notes or many fields can exceed the pane's height.
        personCard.Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Settable factory that turns account settings into a GraphSession.
    /// </summary>
    internal Func<AccountSettings, GraphSession> MicrosoftWriteSessionFactory { get; set; }

    /// <summary>
    /// True only for Microsoft 365 accounts while neither contacts nor tasks are open.
    /// </summary>
    private bool MicrosoftCalendar => account?.IsMicrosoft365 == true && !contacts && !tasks;

    /// <summary>
    /// Returns null without storage. Otherwise it resolves the row's file through the service and
    /// reads the event id from the result with GraphCalendarWriter.EventId.
    /// </summary>
    internal string GraphEventId(GroupwareRow row)
    {
        return storage == null ? null : GraphCalendarWriter.EventId(service.Resource(storage, false, row.File));
    }
}
