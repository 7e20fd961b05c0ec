using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>The drafts saved on this computer, newest first; Open hands the chosen one back on
/// <see cref="SelectedDraft"/>.</summary>
public sealed class DraftsWindow : Window
{
    public SavedDraft? SelectedDraft { get; private set; }

    public DraftsWindow(DraftStore drafts)
    {
        Title = "Drafts";
        Width = 760;
        Height = 460;
        MinWidth = 480;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        var list = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.None,
            Background = Brushes.White,
        };
        list.Columns.Add(new DataGridTextColumn { Header = "Saved", Binding = new Binding(nameof(SavedDraft.Updated)) { StringFormat = "g", ConverterCulture = System.Globalization.CultureInfo.CurrentCulture }, Width = 140 });
        list.Columns.Add(new DataGridTextColumn { Header = "Subject", Binding = new Binding(nameof(SavedDraft.SubjectLabel)), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        list.Columns.Add(new DataGridTextColumn { Header = "To", Binding = new Binding(nameof(SavedDraft.RecipientLabel)), Width = 220 });
        var status = new TextBlock { Foreground = Brushes.DimGray, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var open = new Button { Content = "Open", Width = 90, Height = 28, IsDefault = true, IsEnabled = false };
        var close = new Button { Content = "Close", Width = 90, Height = 28, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        var bar = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(open);
        buttons.Children.Add(close);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(status);
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(list);
        Content = root;

        var items = drafts.List(out _).OrderByDescending(d => d.Updated).ToArray();
        list.ItemsSource = items;
        status.Text = items.Length == 0 ? "There are no saved drafts." : $"{items.Length:N0} draft(s).";
        void Open()
        {
            if (list.SelectedItem is not SavedDraft draft) return;
            SelectedDraft = draft;
            DialogResult = true;
        }
        list.SelectionChanged += (_, _) => open.IsEnabled = list.SelectedItem is SavedDraft;
        list.MouseDoubleClick += (_, _) => Open();
        open.Click += (_, _) => Open();
    }
}
