/*
 * Shows a two-page welcome dialog and records that it was seen. ShowOnce skips the dialog when its
 * marker file exists, unless an install path is given, shows it modally, then writes the marker.
 * Inside the window, ShowPage swaps the texts and feature cards for page 0 or 1, and the Next,
 * Back and Skip handlers drive it.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>First-install welcome.</summary>
public partial class WelcomeWindow : Window
{
    /// <summary>
    /// Only 0 and 1 are used: 0 is the features page and 1 the advantages page.
    /// </summary>
    private int _page;

    public WelcomeWindow(string? installedPath = null)
    {
        InitializeComponent();
        InstallNote.Text = installedPath is null
            ? "Your email. Your data. Your control."
            : "Installation complete. Open Quatevik from the Start menu.\nInstalled to: " + installedPath;
        // Fills the first page before the window is shown.
        ShowPage();
    }

    private void ShowPage()
    {
        var features = _page == 0;
        SlideLabel.Text = features ? "01 / KEY FEATURES" : "02 / YOUR ADVANTAGES";
        SlideTitle.Text = features ? "Your everyday email, together." : "Your email. Your data. Your control.";
        SlideSubtitle.Text = features
            ? "A familiar workspace for your accounts, messages and follow-ups."
            : "Keep a copy you own, choose where it lives, and take it with you.";
        Cards.ItemsSource = features
        ? new[]
        {
            new FeatureCard("Connect your accounts", "Set up compatible POP, IMAP and Exchange ActiveSync accounts in one app."),
            new FeatureCard("Work in a familiar layout", "Folders, search, a reading pane and familiar keyboard shortcuts keep everyday mail close at hand."),
            new FeatureCard("Compose with confidence", "Choose your sending account, use address autocomplete and add formatted signatures with images."),
            new FeatureCard("Stay on top of your mail", "Use local drafts, follow-up dates, reminders and colour categories to organise your work.")
        }
        : new[]
        {
            new FeatureCard("Keep your own copy", "Downloaded emails and attachments are retained as original EML files, even after server deletion."),
            new FeatureCard("Choose where your data lives", "Select your archive location. Each email is a separate file, rather than one growing mailbox file."),
            new FeatureCard("Move with your data", "Back up and restore your Quatevik archive on another Windows computer. Export EML for compatible mail tools."),
            new FeatureCard("Choose what to load", "Remote images and links stay off until you enable them for a message. You stay in control of that choice.")
        };
        // Back is disabled on the first page, since there is nothing to go back to.
        BackButton.IsEnabled = !features;
        NextButton.Content = features ? "Next →" : "Finish";
        PageIndicator.Text = features ? "●  ○   1 of 2" : "○  ●   2 of 2";
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // On the first page Next advances, and on the second it closes, so Finish and Skip both
        // end the dialog.
        if (_page == 0) { _page = 1; ShowPage(); return; }
        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _page = 0; ShowPage();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    public static void ShowOnce(string? installedPath = null, string? directory = null)
    {
        var marker = Path.Combine(directory ?? Paths.ConfigDirectory, "quatevik-welcome-v1.seen");
        // A given install path always shows the dialog, even after it has been seen.
        if (installedPath is null && File.Exists(marker)) return;
        new WelcomeWindow(installedPath).ShowDialog();
        // The marker is written after the dialog closes, however it was closed. Failing to write
        // it only means the welcome can appear again.
        try { Directory.CreateDirectory(Path.GetDirectoryName(marker)!); File.WriteAllText(marker, "seen"); }
        catch (IOException) { } catch (UnauthorizedAccessException) { } // Welcome persistence is non-critical
    }

/// <summary>
/// Title and body text for each card bound to the Cards list.
/// </summary>
public sealed record FeatureCard(string Title, string Body);
}
