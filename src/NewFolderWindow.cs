/*
 * Collects a new folder's name and its parent location in a modal form. The constructor builds a
 * two-row form plus an error line, fills the location list from the account's folder tree, and
 * wires Create to validate the name through FolderCreation.ValidateName. FolderName and
 * ParentFolder are set, and DialogResult made true, only when validation succeeds. A rejected name
 * leaves the dialog open with the exception message shown. The other constructor wraps a folder
 * list and label in a StoredAccount and delegates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DesktopMail.Core;
using Microsoft.Win32;

namespace DesktopMail;

/// <summary>
/// Create a server folder: name it and choose where it goes. Returns the validated,
/// unqualified name on <c>FolderName</c>, and the parent path (or null for the root)
/// on <c>ParentFolder</c> when the dialog is accepted.
/// </summary>
public sealed class NewFolderWindow : Window
{
    /// <summary>
    /// Holds the value returned by ValidateName, not the raw text box contents, and stays empty
    /// unless Create succeeded.
    /// </summary>
    public string FolderName { get; private set; } = "";

    /// <summary>The existing folder to create inside, or null to create at the top level.</summary>
    public string? ParentFolder { get; private set; }

    public NewFolderWindow(IEnumerable<FolderRow> folders, string accountLabel) : this(new StoredAccount(folders.ToArray(), accountLabel))
    {
    }

    public NewFolderWindow(StoredAccount account)
    {
        // Icon loading and screen snapping only affect appearance, so any failure in them is
        // swallowed and the dialog still opens.
        try { Icon = IconTools.WindowIconFromEmbedded(); } catch { }
        Title = "New folder";
        Width = 400;
        Height = 156;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        try { SnapTo.Screen(this, 0.4); } catch { }

        var name = new TextBox { Width = 300, Height = 26, MaxLength = 120,
            VerticalContentAlignment = VerticalAlignment.Center };
        var parent = new ComboBox { Width = 300, Height = 26, Margin = new Thickness(0, 6, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center };
        // This first entry has no Tag, so choosing it yields a null ParentFolder, which means the
        // top level.
        parent.Items.Add(new ComboBoxItem { Content = "(top level)" });
        // Folders whose full name begins with [Local], in any letter case, are not offered as
        // parents; every other folder's full name goes into Tag and is returned unchanged.
        if (account.FolderTree != null)
            foreach (var f in account.FolderTree)
                if (!f.FullName.StartsWith("[Local]", StringComparison.OrdinalIgnoreCase))
                    parent.Items.Add(new ComboBoxItem { Content = f.FullName, Tag = f.FullName });
        parent.SelectedIndex = 0;

        var error = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap,
            Height = 16, Margin = new Thickness(0, 5, 0, 0) };
        var ok = new Button { Content = "Create", Width = 100, Height = 30, IsDefault = false,
            Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Content = "Cancel", Width = 100, Height = 30, IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0) };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Each call appends one auto-height row, so calls must run in order 0, 1, 2 for the index
        // to match the row just added.
        void Row(int r, UIElement label, UIElement field)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(label, r); Grid.SetColumn(label, 0); grid.Children.Add(label);
            Grid.SetRow(field, r); Grid.SetColumn(field, 1); grid.Children.Add(field);
        }
        Row(0, new TextBlock { Text = "Folder name:", VerticalAlignment = VerticalAlignment.Center }, name);
        Row(1, new TextBlock { Text = "Location:", VerticalAlignment = VerticalAlignment.Center }, parent);
        // The error line sits in the field column under an empty label, so its message lines up
        // with the inputs.
        Row(2, new TextBlock(), error);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        Content = new StackPanel { Margin = new Thickness(14), Children = { grid, buttons } };

        ok.Click += (_, _) =>
        {
            try
            {
                // ValidateName throws ArgumentException for an unacceptable name, and the catch
                // below then shows its message instead of closing.
                FolderName = FolderCreation.ValidateName(name.Text, '\0');
                ParentFolder = (parent.SelectedItem as ComboBoxItem)?.Tag as string;
                // Setting DialogResult to true closes a dialog opened with ShowDialog and reports
                // acceptance to the caller.
                DialogResult = true;
            }
            catch (ArgumentException ex)
            {
                error.Text = ex.Message;
                name.Focus();
            }
        };
        // The name box gets focus once the window is shown, so typing starts there.
        Loaded += (_, _) => name.Focus();
    }
}
