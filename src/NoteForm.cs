using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>A borderless sticky note: one textbox holding plain text, a pale sticky-note face, and a
/// small footer showing when the note was last saved.</summary>
/// <remarks>Every save goes through the injected <see cref="Persist"/> when it is set; otherwise the note is saved to
/// the local store. Closing saves a note with changes.</remarks>
internal sealed class NoteForm : Window
{
    private readonly OrganizerStore store;
    private readonly OrganizerItem original;
    private readonly TextBox text = new()
    {
        Name = "NoteText",
        AcceptsReturn = true,
        AcceptsTab = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        BorderThickness = new Thickness(0),
    };
    private readonly Button more;
    private bool done;

    /// <summary>True once the note was saved or deleted.</summary>
    internal bool Saved { get; private set; }

    /// <summary>Writes the saved note through to its owner; when null the note is saved to the local store.</summary>
    internal Func<OrganizerItem, Task<bool>?>? Persist { get; set; }

    /// <summary>Deletes the underlying server message when set. Without it, Delete archives the note in the local
    /// store.</summary>
    internal Func<OrganizerItem, Task<bool>?>? Remove { get; set; }

    private static Button StripButton(string glyph, string tip)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 12 },
            Width = 32, Height = 28, ToolTip = tip, Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5C, 0x4B, 0x00)),
            Template = (System.Windows.Controls.ControlTemplate)System.Windows.Markup.XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>\n"
                + " <Border x:Name='C' Background='Transparent'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>\n"
                + " <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='C' Property='Background' Value='#F2D86B'/></Trigger></ControlTemplate.Triggers></ControlTemplate>"),
        };
        // The button face is only an icon glyph, so the tooltip text also serves as the name that
        // screen readers announce.
        System.Windows.Automation.AutomationProperties.SetName(button, tip);
        return button;
    }

    public NoteForm(OrganizerStore store, OrganizerItem item)
    {
        this.store = store;
        original = item;
        // An item with an empty title shows "Note" in the window title.
        Title = item.Title.Length > 0 ? item.Title : "Note";
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        Width = 320;
        Height = 320;
        MinWidth = 200;
        MinHeight = 160;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = OrganizerView.NoteFill;
        BorderBrush = OrganizerView.NoteEdge;
        BorderThickness = new Thickness(1);
        // Escape saves and closes like the ✕ button, so an accidental Escape never loses a typed note.
        InputBindings.Add(new KeyBinding(new GroupwareEditWindow.RelayCommand(CloseNote), Key.Escape, ModifierKeys.None));

        var root = new DockPanel();
        Content = root;
        // A 28px strip at the top drags the window and holds the menu button on the left and the close and save
        // buttons on the right.
        var chrome = new DockPanel { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFB, 0xE3, 0x8E)), Height = 28 };
        chrome.MouseLeftButtonDown += (_, e) =>
        {
            // Clicks on a button's glyph text are skipped so that the buttons still receive their
            // clicks. Any other press on the strip starts a window drag.
            if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is not System.Windows.Controls.TextBlock { Parent: Button })
            {
                try
                {
                    // DragMove throws InvalidOperationException when the left button is no longer
                    // down by the time it runs.
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                    // Released during a menu close; ignore.
                }
            }
        };
        DockPanel.SetDock(chrome, Dock.Top);
        root.Children.Add(chrome);
        more = StripButton("\uE712", "Note menu");
        DockPanel.SetDock(more, Dock.Left);
        chrome.Children.Add(more);
        more.Click += (_, _) => OpenMenu();
        var close = StripButton("\uE711", "Close (the note is saved)");
        DockPanel.SetDock(close, Dock.Right);
        chrome.Children.Add(close);
        close.Click += (_, _) => CloseNote();
        var save = StripButton("\uE73E", "Save and close");
        save.Name = "OrganizerSave";
        DockPanel.SetDock(save, Dock.Right);
        chrome.Children.Add(save);
        save.Click += (_, _) => SaveAndClose(true);
        // As the last child of the DockPanel, this border takes the remaining width between the
        // menu button and the right-hand buttons.
        chrome.Children.Add(new Border()); // fills the rest of the strip as the drag handle
        // The footer shows when the note was last saved, in the viewer's local time.
        var footer = new TextBlock
        {
            Name = "NoteFooter",
            Text = FormatSaved(item.UpdatedAt),
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7A, 0x6A, 0x2A)),
            FontSize = 11,
            Margin = new Thickness(10, 2, 24, 6),
        };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        // Added last, the textbox fills the space left between the strip and the footer.
        root.Children.Add(text);
        text.Background = System.Windows.Media.Brushes.Transparent;
        text.FontSize = 14;
        text.Padding = new Thickness(10, 8, 10, 8);
        text.Text = item.NoteText;
        text.TextChanged += (_, _) =>
        {
            // The window title follows the first part of the note as split by SplitNote. It falls
            // back to "Note" when that part is empty.
            var (title, _) = OrganizerItem.SplitNote(text.Text);
            Title = title.Length > 0 ? title : "Note";
        };
        Loaded += (_, _) =>
        {
            // Focus the text and put the caret at its end.
            text.Focus();
            // The caret goes to the end so that typing continues the existing note.
            text.CaretIndex = text.Text.Length;
        };
        Closing += (_, e) =>
        {
            // Setting done stops a second save here. Setting DialogResult or calling Close raises
            // Closing again after SaveAndClose or Delete has already handled the note. Without the
            // flag, closing from the system or the taskbar would lose unsaved text.
            if (!done && Changed)
            {
                // A note with text that could not be saved stays open, so the typed text is kept.
                if (!TrySave() && OrganizerItem.SplitNote(text.Text).Item1.Length > 0)
                {
                    e.Cancel = true;
                }
            }
        };
    }

    /// <summary>
    /// Changed compares the text with the text the note opened with. Edits that are typed and then
    /// undone count as no change, so closing does not save.
    /// </summary>
    private bool Changed => text.Text != original.NoteText;

    /// <summary>Save the edited note now, built from the original item so everything else carries across unchanged;
    /// through <see cref="Persist"/> when it is set, otherwise to the local store. True when it saved.</summary>
    private bool TrySave()
    {
        var (title, body) = OrganizerItem.SplitNote(text.Text);
        if (title.Length == 0)
        {
            // An empty title means there is no text to keep. Callers treat false as "not saved",
            // and SaveAndClose keeps the window open.
            return false; // a note without text is not saved
        }
        if (Persist != null)
        {
            // Persist replaces the local store entirely when it is set. The note is reported as
            // saved only when the callback has answered true; its callers answer at once.
            if (Persist(original with { Title = title, Body = body }) is not { IsCompletedSuccessfully: true, Result: true }) return false;
            Saved = true;
            return true;
        }
        try
        {
            // The with-expression copies the original and changes only the title and body.
            // Revision, server file and the other fields carry across unchanged.
            store.Save(original with { Title = title, Body = body });
            Saved = true;
            return true;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException)
        {
            MessageBox.Show(this, e.Message, "Cannot save the note");
            return false;
        }
    }

    /// <summary>Saves a note with changes (or any note on an explicit save) and closes. A note without text that never
    /// had any just closes; one that had text asks for text or for Delete in the menu.</summary>
    private void SaveAndClose(bool explicitSave)
    {
        var (title, _) = OrganizerItem.SplitNote(text.Text);
        if (title.Length == 0)
        {
            // Revision 0 marks a note that has never been stored. It can close empty without
            // leaving anything behind.
            if (original.Revision == 0)
            {
                done = true;
                // Setting DialogResult closes the window, so this path only works when the note
                // was opened with ShowDialog.
                DialogResult = false; // never had text: nothing to save
                return;
            }
            // A stored note is not emptied by a save. Emptying it this way would leave an untitled
            // item, so removal has to go through Delete.
            MessageBox.Show(this, "A note needs some text. To remove the note, use Delete in the note menu.", "Note");
            return;
        }
        // When a needed save fails, the window stays open so the typed text is not lost. An
        // explicit save writes the note even when the text is unchanged.
        if ((Changed || explicitSave) && !TrySave())
        {
            return;
        }
        done = true;
        DialogResult = true;
    }

    /// <summary>The title-stripe ✕: save what is there and close.</summary>
    private void CloseNote()
    {
        // An unchanged note just closes without a save. A changed note takes the same path as Save
        // and Close, but without forcing a save.
        if (Changed)
        {
            SaveAndClose(false);
        }
        else
        {
            done = true;
            Close();
        }
    }

    /// <summary>The ▾ menu under the stripe: Save & Close, Copy all text, Delete.</summary>
    private void OpenMenu()
    {
        var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        void Item(string header, Action action, bool enabled = true)
        {
            var i = new MenuItem { Header = header, IsEnabled = enabled };
            i.Click += (_, _) => action();
            menu.Items.Add(i);
        }
        Item("Save & Close", () => SaveAndClose(true));
        Item("Copy all text", () =>
        {
            try
            {
                Clipboard.SetText(text.Text);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Another application holds the clipboard busy; the user can retry.
            }
        }, text.Text.Length > 0);
        // Delete is offered only for a note that exists somewhere: one stored locally at least
        // once, or one backed by a server file.
        Item("Delete", Delete, original.Revision > 0 || original.ServerFile != null);
        menu.IsOpen = true;
    }

    /// <summary>After a confirmation, deletes this note: through <see cref="Remove"/> for a note with a server file,
    /// otherwise by archiving it in the local store.</summary>
    private void Delete()
    {
        // The server path needs both a server file and a Remove callback. A note that has a server
        // file but no callback falls through to the local archive.
        var onServer = original.ServerFile is not null && Remove != null;
        if (MessageBox.Show(this, onServer
                ? "Delete this note from the server? It goes to Deleted Items there."
                : "Delete this note? A recovery copy is kept on this computer.",
            "Delete note", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        if (onServer)
        {
            // Saved and done are set once Remove has answered true, and the dialog closes with
            // true; otherwise it stays open.
            if (Remove!(original) is not { IsCompletedSuccessfully: true, Result: true }) return;
            Saved = true;
            done = true;
            DialogResult = true;
            return;
        }
        try
        {
            // Delete only marks the item Archived in the local store, so a recovery copy stays on
            // this computer.
            store.Save(original with { Archived = true });
            Saved = true;
            done = true;
            DialogResult = true;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException)
        {
            MessageBox.Show(this, e.Message, "Cannot delete the note");
        }
    }

    /// <summary>UpdatedAt in the viewer's local time, "d t"; never-saved notes say when they opened.</summary>
    private static string FormatSaved(DateTimeOffset? updatedAt)
    {
        // A note with no UpdatedAt shows the time the window opened.
        var t = updatedAt ?? DateTimeOffset.Now;
        var local = t.LocalDateTime;
        // Both the short date and the short time follow the current culture's patterns.
        return $"{local:d} {local:t}";
    }
}
