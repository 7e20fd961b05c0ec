/*
 * Builds the WPF editor for an account's two signatures, one for new messages and one for replies
 * and forwards. Each rich-text tab loads the stored signature and gets its own formatting, image,
 * import and spacing controls. Save writes both tabs as plain text and as rich content through the
 * settings store. SignatureWindow hosts the editor as a dialog. SpecialFolderSyncWarning adds
 * trash and junk folders to an account's sync selection when syncing deleted items or spam is
 * newly switched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using DesktopMail.Core;
using MailKit;
using Microsoft.Win32;

namespace DesktopMail;

/// <summary>
/// The layout is built entirely in the constructor: a bottom bar holds the status text and the
/// action buttons, and a tab control holds one editor per signature kind.
/// </summary>
public sealed class SignatureEditor : DockPanel
{
    readonly AccountSettings account;
    readonly SettingsStore settings;
    /// <summary>
    /// fresh holds the new-message signature and reply holds the reply and forward signature; both
    /// are created in the constructor, so Save can rely on them.
    /// </summary>
    readonly RichTextBox fresh, reply;
    readonly TextBlock status;
    /// <summary>
    /// Raised only after SaveSignatures succeeds; SignatureWindow uses it to end the dialog.
    /// </summary>
    public event Action? Saved;
    internal AccountSettings Account => account;
    internal RichTextBox NewMessageEditor => fresh;
    internal RichTextBox ReplyEditor => reply;
    internal Button SaveButton { get; }
    /// <summary>
    /// Nullable because it is assigned inside the local Editor function; after construction each
    /// holds the checkbox of its own tab.
    /// </summary>
    internal CheckBox? NewSingleLine { get; private set; }
    internal CheckBox? ReplySingleLine { get; private set; }

    /// <summary>
    /// With showCancel, Save becomes the default button and a Cancel button calls cancel. A null
    /// settings makes Save use a new SettingsStore.
    /// </summary>
    public SignatureEditor(AccountSettings account, SettingsStore? settings = null, bool showCancel = false, Action? cancel = null)
    {
        this.account = account;
        this.settings = settings;
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(82, 102, 125)) };
        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The bar is added before the tabs because a DockPanel lets its last child fill the
        // remaining space, which here is the tab control.
        DockPanel.SetDock(buttons, Dock.Bottom);
        Children.Add(buttons);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        // The actions dock right, so the status text added afterwards takes the width to their
        // left.
        DockPanel.SetDock(actions, Dock.Right);
        buttons.Children.Add(actions);
        SaveButton = new Button { Content = "Save signatures", IsDefault = showCancel, MinWidth = 80, Padding = new Thickness(10, 4, 10, 4) };
        actions.Children.Add(SaveButton);
        if (showCancel)
        {
            var cancelButton = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(6, 0, 0, 0) };
            cancelButton.Click += (_, _) => cancel?.Invoke();
            actions.Children.Add(cancelButton);
        }
        status.Text = "Replies and forwards use their own signature. Images are embedded in HTML mail; plain-text mail uses the text only.";
        buttons.Children.Add(status);
        var tabs = new TabControl();
        Children.Add(tabs);
        // The order of these calls sets the tab order, with new messages first.
        fresh = Editor("New messages", false);
        reply = Editor("Replies and forwards", true);
        SaveButton.Click += (_, _) => Save();

        // Builds one tab with a toolbar docked on top and the editor filling the rest. Every
        // handler captures only this tab's editor, so commands never act on the other tab.
        RichTextBox Editor(string title, bool forReply)
        {
            var panel = new DockPanel();
            tabs.Items.Add(new TabItem { Header = title, Content = panel });
            // forReply selects which stored package and which plain-text signature feed the loaded
            // document.
            var editor = new RichTextBox
            {
                Document = SignatureContent.Load(account.SignaturePackageFor(forReply), account.SignatureFor(forReply)),
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(12),
                Background = System.Windows.Media.Brushes.White,
                MinHeight = 160
            };
            var toolbar = new WrapPanel { Margin = new Thickness(4) };
            DockPanel.SetDock(toolbar, Dock.Top);
            panel.Children.Add(toolbar);
            // CommandTarget routes the command to the editor from outside it. Focusable false
            // keeps focus and the selection in the editor while the button is clicked.
            void Command(string label, System.Windows.Input.ICommand command)
            {
                toolbar.Children.Add(new Button
                {
                    Content = label,
                    Command = command,
                    CommandTarget = editor,
                    Focusable = false,
                    Padding = new Thickness(7, 4, 7, 4),
                    Margin = new Thickness(2)
                });
            }
            Command("Bold", EditingCommands.ToggleBold);
            Command("Italic", EditingCommands.ToggleItalic);
            Command("Underline", EditingCommands.ToggleUnderline);
            var font = new ComboBox
            {
                ItemsSource = new[] { "Segoe UI", "Arial", "Calibri", "Times New Roman" },
                SelectedIndex = 0,
                Width = 115,
                Margin = new Thickness(3),
                ToolTip = "Font"
            };
            toolbar.Children.Add(font);
            // The choice is applied to the current selection only. The box is never updated from
            // the selection, so it can show a font other than the text's.
            font.SelectionChanged += (_, _) =>
            {
                if (font.SelectedItem is string family)
                    editor.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, new System.Windows.Media.FontFamily(family));
            };
            var size = new ComboBox
            {
                ItemsSource = new[] { 10, 11, 12, 14, 16, 18, 24 },
                SelectedItem = 14,
                Width = 55,
                Margin = new Thickness(3),
                ToolTip = "Font size"
            };
            toolbar.Children.Add(size);
            size.SelectionChanged += (_, _) =>
            {
                if (size.SelectedItem is int points)
                    editor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, (double)points);
            };
            toolbar.Children.Add(SignatureColors.Button(editor, forReply));
            var menu = new ContextMenu();
            var toText = new MenuItem { Header = "Picture in the text…" };
            var left = new MenuItem { Header = "Picture left of the text…" };
            var right = new MenuItem { Header = "Picture right of the text…" };
            var swap = new MenuItem { Header = "Move picture to the other side" };
            swap.Click += (_, _) =>
            {
                SignatureLayout.Swap(editor.Document);
                editor.Focus();
            };
            menu.Items.Add(toText);
            menu.Items.Add(left);
            menu.Items.Add(right);
            menu.Items.Add(new Separator());
            menu.Items.Add(swap);
            // Swap is re-evaluated each time the menu opens and is enabled only when the document
            // already has a side-by-side layout.
            menu.Opened += (_, _) => swap.IsEnabled = SignatureLayout.Find(editor.Document) != null;
            var placeImage = new Button
            {
                Content = "Insert image ▾",
                Padding = new Thickness(7, 4, 7, 4),
                Focusable = false,
                Margin = new Thickness(2),
                ToolTip = "A picture in the text, or beside it (left or right) in a table with no borders",
                Name = forReply ? "ReplyImage" : "NewImage"
            };
            var split = placeImage;
            menu.PlacementTarget = split;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            split.ContextMenu = menu;
            // A left click opens the same context menu below the button, so both clicks offer the
            // three placements and swap.
            split.Click += (_, _) => menu.IsOpen = true;
            toolbar.Children.Add(split);
            var clear = new Button { Content = "Clear", Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(2) };
            toolbar.Children.Add(clear);
            clear.Click += (_, _) => editor.Document.Blocks.Clear();
            var import = new Button { Content = "Import Outlook signature…", Padding = new Thickness(7, 4, 7, 4), Margin = new Thickness(2) };
            toolbar.Children.Add(import);
            import.Click += (_, _) =>
            {
                var open = new OpenFileDialog
                {
                    Title = "Import Outlook signature with its matching HTML and image files",
                    Filter = "Outlook rich-text signature|*.rtf",
                    InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Signatures")
                };
                if (open.ShowDialog(Window.GetWindow(this)) != true)
                    return;
                // The whole document is replaced. If the import throws, the assignment never
                // happens, the editor keeps its content and the message is shown.
                try { editor.Document = SignatureContent.ImportOutlook(open.FileName); }
                catch (Exception ex) { System.Windows.MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot import signature"); }
            };
            var single = new CheckBox
            {
                Content = "Single line spacing",
                IsChecked = SignatureSpacing.IsSingle(editor.Document),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 3, 3, 3),
                ToolTip = "Enter starts the next line directly below, without an empty line between them",
                Name = forReply ? "ReplySingleLine" : "NewSingleLine"
            };
            toolbar.Children.Add(single);
            single.Click += (_, _) => ApplySpacing();
            void ApplySpacing()
            {
                if (single.IsChecked == true)
                    SignatureSpacing.MakeSingle(editor.Document);
                else
                    SignatureSpacing.MakeDefault(editor.Document);
            }
            // Normalises the loaded document at once when the box starts ticked.
            if (single.IsChecked == true)
                SignatureSpacing.MakeSingle(editor.Document);
            // Runs after every edit, so paragraphs created by Enter also get single spacing.
            // DropEmptyPicture then runs on every change, whatever the spacing setting.
            editor.TextChanged += (_, _) =>
            {
                if (single.IsChecked == true)
                    SignatureSpacing.MakeSingle(editor.Document);
                SignatureLayout.DropEmptyPicture(editor.Document);
            };
            SignatureLayout.Attach(editor);
            if (forReply)
                ReplySingleLine = single;
            else
                NewSingleLine = single;
            toText.Click += (_, _) =>
            {
                var image = PickImage();
                if (image != null)
                {
                    // Constructing an InlineUIContainer at a TextPointer inserts it there; the
                    // forward insertion position gives a valid spot at the caret.
                    new InlineUIContainer(image, editor.CaretPosition.GetInsertionPosition(LogicalDirection.Forward));
                    editor.Focus();
                }
            };
            left.Click += (_, _) =>
            {
                var image = PickImage();
                if (image != null)
                {
                    SignatureLayout.PlaceBeside(editor.Document, image, true);
                    editor.Focus();
                }
            };
            right.Click += (_, _) =>
            {
                var image = PickImage();
                if (image != null)
                {
                    SignatureLayout.PlaceBeside(editor.Document, image, false);
                    editor.Focus();
                }
            };
            panel.Children.Add(editor);
            return editor;
        }
        // Returns null when the dialog is cancelled or reading fails; the error is shown, so the
        // callers simply insert nothing.
        Image? PickImage()
        {
            var open = new OpenFileDialog { Title = "Insert signature image", Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp" };
            if (open.ShowDialog(Window.GetWindow(this)) != true) return null;
            try { return RichContent.ReadImage(open.FileName, 240); }
            catch (Exception ex) { System.Windows.MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot insert image"); return null; }
        }
    }
    /// <summary>
    /// Saves the plain text of both editors, taken from TextRange.Text, and their rich packages,
    /// new messages before replies. On any exception it shows the message, returns false and does
    /// not raise Saved.
    /// </summary>
    internal bool Save()
    {
        try
        {
            (settings ?? new SettingsStore()).SaveSignatures(account,
                new TextRange(fresh.Document.ContentStart, fresh.Document.ContentEnd).Text,
                new TextRange(reply.Document.ContentStart, reply.Document.ContentEnd).Text, RichContent.Save(fresh.Document), RichContent.Save(reply.Document));
            status.Text = "Signatures saved. New messages, replies and forwards from " + account.EmailAddress + " use them.";
            Saved?.Invoke();
            return true;
        }
        catch (Exception ex) { System.Windows.MessageBox.Show(Window.GetWindow(this), ex.Message, "Cannot save signatures"); return false; }
    }
}

/// <summary>
/// Cancel closes through Close. A successful save sets DialogResult to true, which closes the
/// window; WPF throws if DialogResult is set on a window not opened with ShowDialog.
/// </summary>
public sealed class SignatureWindow : Window
{
    public SignatureWindow(AccountSettings account, SettingsStore? settings = null)
    {
        Title = "Signatures · " + account.EmailAddress;
        Width = 740; Height = 620; MinWidth = 620; MinHeight = 480; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 13;
        var editor = new SignatureEditor(account, settings, true, Close) { Margin = new Thickness(16) };
        editor.Saved += () => DialogResult = true;
        Content = editor;
    }
}

/// <summary>
/// Decides whether a settings change newly turns on syncing of deleted items or spam, and adds the
/// matching special folders to the sync selection.
/// </summary>
public static class SpecialFolderSyncWarning
{
    // Tick the folders whose special role is being turned on.
    internal static void IncludeEnabledFolders(
        AccountSettings? before, AccountSettings after,
        IReadOnlyDictionary<string, FolderAttributes> folders)
    {
        // Without an explicit folder selection there is no list to extend, so SyncFolders is left
        // untouched.
        if (!after.FolderSelectionConfigured)
            return;
        // A null list counts as empty. The ordinal set keeps the existing choices and drops exact
        // duplicates.
        var selected = (after.SyncFolders ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        foreach (var pair in folders)
        {
            // Attributes reported for the folder are combined with those inferred from its path
            // using '/' as the separator.
            var attributes = pair.Value | FolderSyncPolicy.SpecialAttributes(pair.Key, '/');
            if (LocalSpecialMail.IsLocal(pair.Key))
                continue;
            // A folder is added only for a setting that has just been turned on. For example,
            // before null and SyncSpam now true adds a Junk folder. If before already had SyncSpam
            // true, nothing is added, and a Trash folder is not added when only spam changed.
            if (!((after.SyncDeletedItems && before?.SyncDeletedItems != true
                        && attributes.HasFlag(FolderAttributes.Trash))
                    || (after.SyncSpam && before?.SyncSpam != true
                        && attributes.HasFlag(FolderAttributes.Junk))))
                continue;
            selected.Add(pair.Key);
        }
        // The array is rebuilt from the set, so its order can differ from the previous list.
        after.SyncFolders = selected.ToArray();
    }

    /// <summary>
    /// A null before counts as off, so a new account with either option enabled returns true.
    /// &amp;&amp; binds tighter than ||, so each pair is tested on its own.
    /// </summary>
    public static bool TurnsOn(AccountSettings? before, AccountSettings after)
        => after.SyncDeletedItems && before?.SyncDeletedItems != true
           || after.SyncSpam && before?.SyncSpam != true;

    public static void Apply(AccountSettings? before, AccountSettings after)
    {
        // The cheap checks come first, so the folder index is only built when a folder could be
        // added.
        if (!TurnsOn(before, after) || !after.FolderSelectionConfigured)
            return;
        IncludeEnabledFolders(before, after,
            new MailIndex(new MessageStorage(after), null, true).FolderAttributesForSelection());
    }
}
