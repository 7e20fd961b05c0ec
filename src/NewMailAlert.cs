/*
 * Announces a new-mail batch with a sound and a borderless corner toast. NewMailSound plays the
 * MailBeep alias asynchronously and falls back to the asterisk sound when that fails or winmm
 * cannot be reached. DesktopAlertWindow shows the batch's title, text and account line beside a
 * mail glyph. It opens at the bottom-right of the work area without taking focus and closes itself
 * after eight seconds unless the pointer rests on it. A click on the toast closes it and then runs
 * the supplied open callback.
 */
using System;
using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>The notification sound. The new-mail sound alias can be replaced from
/// Windows Sound settings, unlike the hard-wired asterisk.</summary>
internal static class NewMailSound
{
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool PlaySound(string sound, IntPtr module, uint flags);

    public static void Play()
    {
        try
        {
            // SND_ASYNC | SND_NODEFAULT | SND_ALIAS
            if (!PlaySound("MailBeep", IntPtr.Zero, 0x00010003)) SystemSounds.Asterisk.Play();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            SystemSounds.Asterisk.Play();
        }
    }
}

/// <summary>
/// The desktop toast for a new-mail batch.
/// </summary>
internal sealed class DesktopAlertWindow : Window
{
    internal NewMailBatch Batch { get; }
    /// <summary>
    /// Lifetime countdown: started on load and on mouse leave, stopped on hover and on close, and
    /// each tick closes the window.
    /// </summary>
    private readonly DispatcherTimer life = new() { Interval = TimeSpan.FromSeconds(8) };

    public DesktopAlertWindow(NewMailBatch batch, Action open)
    {
        Batch = batch;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ShowActivated = false;          // never steal focus from the user's work
        Width = 380;
        // Height follows the content, so ActualHeight is only known after layout, which is why
        // positioning waits for Loaded.
        SizeToContent = SizeToContent.Height;
        Title = "New mail";             // also the accessible name for the window object

        // An explicit dismissal: most notifications offer one, where a bare
        // toast-shaped box gives no sign it can be closed.
        var close = new Button
        {
            Content = "\u2715",         // a plain ✕, not the Segoe MDL2 caption glyph
            Width = 24, Height = 24, Padding = new Thickness(0),
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Close", Name = "AlertClose",
        };
        close.Click += (_, e) => { e.Handled = true; Close(); };

        var body = new StackPanel { Margin = new Thickness(12, 10, 4, 12) };
        body.Children.Add(new TextBlock { Text = batch.Title, FontWeight = FontWeights.SemiBold,
            FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(36, 36, 36)),
            TextTrimming = TextTrimming.CharacterEllipsis });
        // The body text wraps but is capped at 60 units tall and trimmed with an ellipsis beyond
        // that, keeping the toast compact.
        body.Children.Add(new TextBlock { Text = batch.Text, FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(50, 49, 48)),
            TextWrapping = TextWrapping.Wrap, MaxHeight = 60,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });
        body.Children.Add(new TextBlock { Text = batch.Accounts, FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(96, 94, 92)),
            Margin = new Thickness(0, 6, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });

        var icon = new TextBlock
        {
            Text = "\uE715",            // the mail icon: the alert's identity
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 22, Foreground = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
            Margin = new Thickness(14, 14, 0, 0), VerticalAlignment = VerticalAlignment.Top,
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(icon);
        Grid.SetColumn(body, 1);
        row.Children.Add(body);
        Grid.SetColumn(close, 2);
        close.Margin = new Thickness(0, 6, 6, 0);
        row.Children.Add(close);

        var box = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(200, 198, 196)),
            BorderThickness = new Thickness(1), Margin = new Thickness(10),
            Cursor = Cursors.Hand,
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.25 },
        };
        // The 4-unit accent bar docks to the left by DockPanel's default, and the last child, the
        // content row, fills the remaining width.
        var stack = new DockPanel();
        stack.Children.Add(new Border { Width = 4, Background = new SolidColorBrush(Color.FromRgb(0, 120, 212)) });
        stack.Children.Add(row);
        box.Child = stack;
        box.ToolTip = "Open Triosync";
        Content = box;

        // The toast closes before the open callback runs.
        MouseLeftButtonUp += (_, _) => { Close(); open(); };
        MouseEnter += (_, _) => life.Stop();   // so a read is still deliberate
        // Restarting gives a fresh eight-second interval after the pointer leaves.
        MouseLeave += (_, _) => life.Start();
        life.Tick += (_, _) => Close();

        Loaded += (_, _) =>
        {
            // Bottom-right, above the taskbar.
            var wa = SystemParameters.WorkArea;
            // Example: a work area whose right edge is at 1920 and a window 380 wide give Left =
            // 1920 - 380 - 4 = 1536; Top is found the same way from the bottom edge and the
            // measured height.
            Left = wa.Right - ActualWidth - 4;
            Top = wa.Bottom - ActualHeight - 4;
            // The countdown starts only after placement, so the eight seconds count from when the
            // toast appears.
            life.Start();
        };
        // Stopping the timer on close keeps a pending tick from calling Close on a window that has
        // already closed.
        Closed += (_, _) => life.Stop();
    }
}
