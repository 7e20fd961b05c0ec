/*
 * Builds a WPF dialog entirely in code that collects a bug description, optional steps and two
 * opt-in choices, then exposes them through read-only properties for the caller to read after it
 * closes. The constructor takes the technical-detail text, a picture path that may be null, and a
 * flag that picks between wording for preparing an email or saving a file. The OK button and
 * Accept share one validation path: a blank description keeps the dialog open with a message,
 * otherwise the dialog closes as accepted when shown modally. Internal accessors to the two text
 * boxes and the OK button let other code in the assembly drive the dialog without clicking.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace DesktopMail;

/// <summary>
/// "Report a bug" dialog. The person describes their problem; they can optionally
/// include a picture of the Quatevik window and some technical detail.
/// </summary>
public sealed class BugReportWindow : Window
{
    private readonly TextBox problem;
    private readonly TextBox steps;
    private readonly CheckBox picture;
    private readonly CheckBox details;
    private readonly TextBlock status;

    /// <summary>
    /// The null-forgiving initializer is always replaced in the constructor by the technical-detail
    /// text, which is also shown in the expander.
    /// </summary>
    public string Details { get; } = null!;
    public string Problem => problem.Text;
    public string Steps => steps.Text;
    /// <summary>
    /// Requires the box to be both checked and enabled, so when no picture path was given the
    /// result is false even if IsChecked were changed later.
    /// </summary>
    public bool IncludePicture => picture.IsChecked == true && picture.IsEnabled;
    /// <summary>
    /// Depends only on the check box, unlike IncludePicture, because the detail text is always
    /// supplied.
    /// </summary>
    public bool IncludeDetails => details.IsChecked == true;

    internal TextBox ProblemBox => problem;

    internal TextBox StepsBox => steps;

    internal Button OkButton { get; }

    /// <summary>
    /// picturePath is only tested for null here; canSend changes just the intro sentence and the OK
    /// button label.
    /// </summary>
    public BugReportWindow(string technicalDetails, string? picturePath, bool canSend)
    {
        Details = technicalDetails;
        Title = "Quatevik · Report a bug";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 13;
        Background = new SolidColorBrush(Color.FromRgb(243, 246, 250));
        var soft = new SolidColorBrush(Color.FromRgb(82, 102, 125));
        var heading = new SolidColorBrush(Color.FromRgb(21, 78, 125));

        problem = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            MaxHeight = 160,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(5),
            Margin = new Thickness(0, 4, 0, 10)
        };
        steps = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 60,
            MaxHeight = 120,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(5),
            Margin = new Thickness(0, 4, 0, 10)
        };
        picture = new CheckBox
        {
            Content = "Attach a picture of the Quatevik window",
            IsChecked = true,
            Margin = new Thickness(0, 2, 0, 4)
        };
        details = new CheckBox
        {
            Content = "Include technical details",
            IsChecked = true,
            Margin = new Thickness(0, 2, 0, 2)
        };

        status = new TextBlock
        {
            Foreground = Brushes.Firebrick,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0)
        };

        var layout = new StackPanel { Margin = new Thickness(20) };
        layout.Children.Add(new TextBlock { Text = "Report a bug", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = heading });
        layout.Children.Add(new TextBlock
        {
            Text = canSend
                ? "Tell us what went wrong. Quatevik prepares an email to support@mailhelp.example in a tab; you can check it before you press Send."
                : "Tell us what went wrong. Without an account Quatevik saves the report as a file for you to email to support@mailhelp.example.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = soft,
            Margin = new Thickness(0, 6, 0, 14)
        });
        layout.Children.Add(new TextBlock { Text = "What went wrong?" });
        layout.Children.Add(problem);
        layout.Children.Add(new TextBlock { Text = "What were you doing just before? (optional)" });
        layout.Children.Add(steps);
        layout.Children.Add(picture);
        // With no picture the box is unchecked, disabled and relabelled, which makes
        // IncludePicture false.
        if (picturePath is null)
        {
            picture.IsChecked = false;
            picture.IsEnabled = false;
            picture.Content = "A picture of the window could not be taken";
        }
        layout.Children.Add(details);

        var evidence = new Expander
        {
            Header = "What is included",
            Margin = new Thickness(20, 0, 0, 0),
            Foreground = soft
        };
        // Shows the same detail text the caller receives through Details, followed on a new line
        // by a fixed note on what is left out.
        var evidenceText = new TextBlock
        {
            Text = string.Concat(technicalDetails, Environment.NewLine, "No email addresses, server names, passwords or message content."),
            TextWrapping = TextWrapping.Wrap,
            Foreground = soft,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 12
        };
        evidence.Content = evidenceText;
        layout.Children.Add(evidence);

        layout.Children.Add(status);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // IsDefault lets Enter trigger OK from controls that do not consume it; the two text boxes
        // accept returns, so Enter inside them adds a new line instead.
        OkButton = new Button
        {
            Content = canSend ? "Create email" : "Save report",
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true,
            MinWidth = 100
        };
        // IsCancel lets Escape or this button close a modal dialog with DialogResult false,
        // without running Accept.
        Button cancel = new()
        {
            Content = "Cancel",
            Padding = new Thickness(14, 6, 14, 6),
            IsCancel = true,
            MinWidth = 80
        };

        buttons.Children.Add(OkButton);
        buttons.Children.Add(cancel);
        layout.Children.Add(buttons);
        Content = layout;

        OkButton.Click += new RoutedEventHandler((_, _) => Accept());
        // Focus is set once the window has loaded, so the person can start typing the description
        // at once.
        Loaded += new RoutedEventHandler((_, _) => problem.Focus());
    }

    /// <summary>
    /// Validates and closes the dialog as a committed result.
    /// Returns whether the dialog accepted (was allowed to close).
    /// </summary>
    internal bool Accept()
    {
        // Whitespace-only text counts as empty; the message appears in the red status line and the
        // dialog stays open.
        if (string.IsNullOrWhiteSpace(problem.Text))
        {
            status.Text = "Describe what went wrong first.";
            problem.Focus();
            return false;
        }
        // Setting DialogResult is only valid on a window shown with ShowDialog, so when Accept
        // runs on a hidden or non-modal window it returns true without closing anything.
        if (IsVisible && ComponentDispatcher.IsThreadModal)
        {
            DialogResult = true;
        }
        return true;
    }
}
