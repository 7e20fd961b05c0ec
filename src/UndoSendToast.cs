using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DesktopMail;

/// <summary>A small notice in the corner of the main window while a sent message waits out its
/// undo delay: Undo withdraws it; at the deadline the notice closes by itself.</summary>
public sealed class UndoSendToast : Window
{
    public UndoSendToast(Window owner, string subject, DateTimeOffset deadline, Func<Task> undo)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B));
        Foreground = Brushes.White;

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MaxWidth = 320, TextTrimming = TextTrimming.CharacterEllipsis };
        var button = new Button { Content = "Undo", Padding = new Thickness(14, 3, 14, 3), Margin = new Thickness(14, 0, 0, 0) };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 10, 10) };
        panel.Children.Add(text);
        panel.Children.Add(button);
        Content = panel;

        var label = string.IsNullOrWhiteSpace(subject) ? "(no subject)" : subject;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        void Tick()
        {
            var left = deadline - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero && IsLoaded) { timer.Stop(); Close(); return; }
            text.Text = $"Sending “{label}” in {Math.Max(0, Math.Ceiling(left.TotalSeconds)):0} s";
        }
        timer.Tick += (_, _) => Tick();
        Tick();
        timer.Start();
        Closed += (_, _) => timer.Stop();
        button.Click += async (_, _) =>
        {
            timer.Stop();
            button.IsEnabled = false;
            try { await undo(); }
            finally { Close(); }
        };
        // Bottom right of the owner, clear of its status bar.
        Loaded += (_, _) =>
        {
            Left = owner.Left + Math.Max(0, owner.ActualWidth - ActualWidth - 24);
            Top = owner.Top + Math.Max(0, owner.ActualHeight - ActualHeight - 48);
        };
    }
}
