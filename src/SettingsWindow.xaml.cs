/*
 * Drives the add/edit account dialog. The constructor fills the form from an existing
 * AccountSettings, or from defaults when adding, and UpdateDiscoveryMode reshapes the visible
 * fields whenever the account type or incoming security changes. Exchange-style types get their
 * endpoints from FetchAccountAsync, Gmail can use a browser sign-in whose client id, token key and
 * address are held in fields, and Microsoft 365 hands off to its own sign-in window. Save_Click
 * rebuilds an AccountSettings from the controls and reruns discovery when its recorded input no
 * longer matches the fields. It then calls ConfirmSignInBeforeSaveAsync, which skips a login check
 * when a SHA-256 fingerprint matches the last verified or stored sign-in. Three
 * cancellation-source fields double as busy flags that the entry points check so they return early
 * while another operation is running.
 */
using DesktopMail.Core;
using Microsoft.Win32;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Threading;

namespace DesktopMail;

public partial class SettingsWindow : Window
{
    // Foreground colours are immutable and frozen once so every verification
    // message reuses the same objects instead of allocating a brush per
    // colour change.
    private static readonly Brush StatusInfo = Frozen(Color.FromRgb(24, 85, 128));
    private static readonly Brush StatusError = Frozen(Color.FromRgb(176, 30, 30));
    /// <summary>
    /// Non-null only while RunVerificationAsync awaits the verifier. VerifyLogin_Click,
    /// GoogleSignIn_Click and LoginSettingsChanged treat it as a busy flag, and the window's Closed
    /// handler cancels it.
    /// </summary>
    private CancellationTokenSource _loginVerification;
    /// <summary>
    /// Hex SHA-256 of the settings and password that last passed verification. It starts null, so
    /// nothing matches it until one verification succeeds; ConfirmSignInBeforeSaveAsync compares
    /// Save's fingerprint against it to avoid a second check.
    /// </summary>
    private string _verifiedFingerprint;
    /// <summary>
    /// The Google values start from the edited account, or empty for a new one, and change only
    /// after a successful browser sign-in. Both the verification candidate and the saved settings
    /// copy them as they are.
    /// </summary>
    private string _googleClientId = "";
    private string _googleTokenKey = "";
    /// <summary>
    /// Address the Google token was issued for. Verification and Save both reject a browser sign-in
    /// account whose user name differs from it, ignoring case.
    /// </summary>
    private string _googleEmail = "";
    /// <summary>
    /// Non-null while a browser sign-in is in progress. It blocks verification and a second
    /// sign-in, and it is cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource _googleSignIn;
    /// <summary>
    /// Folder list of the edited account, carried into the saved settings unchanged; null when
    /// adding an account.
    /// </summary>
    private readonly string[] _syncFolders;
    /// <summary>
    /// Null when adding an account. When it is set, every path that re-enables the form leaves
    /// ProtocolBox disabled, because an existing account cannot change type here.
    /// </summary>
    private readonly AccountSettings _originalSettings;
    private readonly bool _activateOnSave;
    /// <summary>
    /// Non-null while FetchAccountAsync runs. Save and Verify login return early while it is set,
    /// and the window's Closed handler cancels it.
    /// </summary>
    private CancellationTokenSource _discoveryCts;
    /// <summary>
    /// Server, login and password that the last successful discovery used. Save compares it with
    /// the Exchange fields and runs discovery again on any difference. It is cleared when a
    /// discovery starts and when the window closes.
    /// </summary>
    private (string server, string user, string password)? _discoveredInput;
    /// <summary>
    /// Account type the recorded discovery ran for; a different selected type also makes Save
    /// discover again.
    /// </summary>
    private string _discoveredProtocol;
    private static Brush Frozen(Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Performs the actual sign-in check. It returns the text shown on success and throws on
    /// failure; RunVerificationAsync reads an ArgumentException as incomplete details and any other
    /// exception as a failed login. Being settable, it can be replaced without showing real network
    /// traffic.
    /// </summary>
    internal Func<AccountSettings, string, CancellationToken, Task<string>> LoginVerifier { get; set; }
        = (a, p, c) => AccountLoginVerification.VerifyAsync(a, p, c);
    /// <summary>
    /// Takes a title, a message and whether to offer saving anyway, and returns true only when the
    /// user chooses to save regardless. It has no initializer, so it stays null until
    /// InitializeLoginVerification assigns DefaultCredentialWarning.
    /// </summary>
    internal Func<string, string, bool, bool> CredentialWarning { get; set; }

    /// <summary>
    /// Without the save offer it shows an OK-only warning and always returns false. With the offer
    /// it asks Yes/No, passing No as the default result, and only an explicit Yes lets Save
    /// continue.
    /// </summary>
    bool DefaultCredentialWarning(string title, string message, bool offerSave)
    {
        if (!offerSave)
        {
            MessageBox.Show(this, message, title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        return MessageBox.Show(this,
            message + "\n\nSelect No to correct the details, or Yes to save the account anyway.",
            title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Single point where the verification line's text and colour change, so the colour always
    /// tracks whether the message is an error.
    /// </summary>
    void ShowVerificationStatus(string text, bool error)
    {
        LoginVerificationStatus.Text = text;
        LoginVerificationStatus.Foreground = error ? StatusError : StatusInfo;
    }

    // Editing any setting after a verification result means the result on
    // screen may no longer describe what Save would commit.
    void LoginSettingsChanged(object sender, RoutedEventArgs e)
    {
        // Reacts only when no verification is running and something is already on the status line,
        // so a blank line stays blank. The stale notice uses the info colour because it is advice,
        // not a failure.
        if (_loginVerification == null && LoginVerificationStatus.Text.Length > 0)
            ShowVerificationStatus("Settings changed. Verify login again before saving.", false);
    }

    /// <summary>
    /// Joins only the sign-in fields with the 0x1F unit-separator character, so adjacent values
    /// cannot merge ambiguously ("ab" + "c" differs from "a" + "bc"), and hashes the UTF-8 bytes.
    /// Null values join as empty text. Display name, signatures and data directory are left out, so
    /// editing them never invalidates a verification.
    /// </summary>
    static string Fingerprint(AccountSettings a, string password)
    {
        string joined = string.Join('\x1f',
            a.IncomingProtocol, a.UserName, a.ImapHost, a.ImapPort, a.IncomingSecurity,
            a.SmtpHost, a.SmtpPort, a.SmtpSecurity, a.EwsUrl, a.EasUrl,
            a.GoogleOAuthEnabled, a.GoogleTokenKey, password);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined)));
    }

    /// <summary>
    /// Builds a candidate from the current fields much as Save does, but looser: unparsable ports
    /// become 0 instead of raising an error. It runs the check with forSave false, so the only
    /// effects are the status line and a recorded fingerprint.
    /// </summary>
    async void VerifyLogin_Click(object sender, RoutedEventArgs e)
    {
        // Returns while discovery, Google sign-in or another verification runs, so their control
        // locking and unlocking cannot interleave.
        if (_loginVerification != null || _discoveryCts != null || _googleSignIn != null) return;
        if (SelectedProtocol == "O365")
        {
            // Microsoft 365 is verified by its own sign-in window in verify-only mode, so this
            // path never builds a candidate or computes a fingerprint here.
            var sign = new Microsoft365AccountWindow(_originalSettings, _activateOnSave, makeDefault: false, verifyOnly: true)
            {
                Owner = this
            };
            // ShowDialog blocks until the Microsoft window closes. Its VerifiedLogin flag then
            // picks both the message and the error colour.
            sign.ShowDialog();
            ShowVerificationStatus(sign.VerifiedLogin
                ? "Microsoft sign-in and Inbox access verified. Continue to save the account."
                : "Microsoft verification was not completed.",
                !sign.VerifiedLogin);
            return;
        }
        AccountSettings candidate = null;
        try
        {
            // Here "exchange" includes the hybrid EAS+IMAP type, so all three take host, login and
            // password from the Exchange panel.
            bool exchange = SelectedProtocol is "EWS" or "EAS" or "EAS+IMAP";
            string host = exchange ? EasServerBox.Text.Trim() : ImapHostBox.Text.Trim();
            if (exchange && Uri.TryCreate(host.Contains("://", StringComparison.Ordinal)
                ? host : "https://" + host, UriKind.Absolute, out Uri hostUri)) host = hostUri.Host;
            // The endpoint URLs go into the candidate only when they were typed manually or come
            // from a discovery for this same server. Otherwise they are left empty rather than
            // pairing URLs with a different server.
            bool discovery = ManualServerSettings
                || _discoveredInput?.server == EasServerBox.Text.Trim();
            // The casts of the security combo tags throw if nothing is selected; the catch below
            // turns that into a status message.
            candidate = new AccountSettings
            {
                GoogleOAuthEnabled = SelectedProtocol == "GMAIL" && GoogleBrowserBox.IsChecked == true,
                GoogleClientId = _googleClientId,
                GoogleTokenKey = _googleTokenKey,
                Provider = SelectedProtocol == "GMAIL" ? "Gmail" : "",
                IncomingProtocol = SelectedProtocol == "GMAIL" ? "IMAP" : SelectedProtocol,
                UserName = exchange ? EasLoginBox.Text.Trim()
                    : string.IsNullOrWhiteSpace(UserBox.Text) && SelectedProtocol == "GMAIL"
                        ? EmailBox.Text.Trim() : UserBox.Text.Trim(),
                ImapHost = host,
                EwsUrl = discovery ? EwsUrlBox.Text.Trim() : "",
                EasUrl = discovery ? EasUrlBox.Text.Trim() : "",
                ImapPort = int.TryParse(ImapPortBox.Text, out int port) ? port : 0,
                SmtpHost = SmtpHostBox.Text.Trim(),
                SmtpPort = int.TryParse(SmtpPortBox.Text, out int smtp) ? smtp : 0,
                IncomingSecurity = (string)((ComboBoxItem)IncomingSecurityBox.SelectedItem).Tag,
                SmtpSecurity = (string)((ComboBoxItem)SmtpSecurityBox.SelectedItem).Tag
            };
            // A browser sign-in account must be verified with the same address the token belongs
            // to. For Gmail the user name falls back to the email box when blank, so a matching
            // email is enough.
            if (candidate.GoogleOAuthEnabled && !candidate.UserName.Equals(
                _googleEmail, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Sign in with Google for the entered email address first.");
        }
        catch (Exception ex) { ShowVerificationStatus("Verification failed: " + ex.Message, true); return; }
        // Exchange types use the Exchange panel's password box; all others use the main password
        // box.
        string password = SelectedProtocol is "EWS" or "EAS" or "EAS+IMAP" ? EasPasswordBox.Password : PasswordBox.Password;
        // The result is not needed because verify-only mode changes nothing beyond the status line
        // and the recorded fingerprint.
        await RunVerificationAsync(candidate, password, forSave: false);
    }

    // One verification engine serves both the explicit "Verify login" action
    // and the check that Save runs first.
    async Task<bool> RunVerificationAsync(AccountSettings account, string password, bool forSave)
    {
        // The source cancels itself after 60 seconds, and closing the window cancels it early.
        // Either way the verifier throws OperationCanceledException, which is reported as a
        // timeout.
        CancellationTokenSource stop = new(TimeSpan.FromSeconds(60));
        try
        {
            // Set before any control is touched so that the other handlers checking the field see
            // the busy state immediately.
            _loginVerification = stop;
            // Inputs stay locked for the whole check, so the fingerprint recorded afterwards
            // describes exactly the values that were verified.
            DiscoverAccountButton.IsEnabled = ProtocolBox.IsEnabled
                = SaveAccountButton.IsEnabled = VerifyLoginLink.IsEnabled = false;
            AccountInfoFields.IsEnabled = AccountDetailsPanel.IsEnabled = EasPanel.IsEnabled = false;
            ShowVerificationStatus(forSave ? "Checking sign-in before saving…" : "Verifying secure login…", false);
            Exception failure = null;
            try
            {
                // On success the verifier's text is shown and the fingerprint is computed from the
                // same account and password. A Save with unchanged sign-in values then skips the
                // second check.
                ShowVerificationStatus(await LoginVerifier(account, password, stop.Token), false);
                _verifiedFingerprint = Fingerprint(account, password);
                return true;
            }
            catch (Exception ex) { failure = ex; }
            finally
            {
                // The finally block unlocks the form whatever the outcome and before any result
                // handling, so warning dialogs appear over a usable form. ProtocolBox comes back
                // only for new accounts.
                _loginVerification = null;
                DiscoverAccountButton.IsEnabled = SaveAccountButton.IsEnabled = VerifyLoginLink.IsEnabled = true;
                ProtocolBox.IsEnabled = _originalSettings == null;
                AccountInfoFields.IsEnabled = AccountDetailsPanel.IsEnabled = EasPanel.IsEnabled = true;
            }
            // An ArgumentException means the details are incomplete or invalid. The user is never
            // offered a save-anyway choice for it, and when saving it only gets an OK-only
            // warning.
            if (failure is ArgumentException)
            {
                ShowVerificationStatus("Verification failed: " + failure.Message, true);
                if (forSave) CredentialWarning("Account details incomplete", failure.Message, false);
            }
            else
            {
                (string title, string detail) = AccountLoginVerification.FailureWarning(account, failure);
                // Separates a wrong user name or password from other failures such as network
                // errors, so the status line can say which one happened.
                bool credential = AccountLoginVerification.IsCredentialFailure(failure);
                // A cancellation, whether from the 60-second limit or from closing, is reported as
                // a timeout instead of showing the exception's own message.
                ShowVerificationStatus((credential ? "Incorrect user name or password. " : "Sign-in not verified. ")
                    + (failure is OperationCanceledException ? "The check timed out." : failure.Message), true);
                // For an explicit Verify login, only credential failures raise a dialog; any other
                // failure appears on the status line alone.
                if (!forSave && credential) CredentialWarning(title, detail, false);
                // When saving, any failure other than an ArgumentException asks whether to save
                // anyway, and a Yes returns true so Save goes ahead unverified. An explicit verify
                // always returns false here.
                return forSave && CredentialWarning(title, detail, true);
            }
            return false;
        }
        finally
        {
            // Disposed only after the verifier has returned and the controls are restored, so the
            // token is never used after disposal.
            stop?.Dispose();
        }
    }

    // Save's own gate. A fingerprint never holds the password itself, only its
    // hash, so the value it was produced with is passed in by the caller.
    internal async Task<bool> ConfirmSignInBeforeSaveAsync(AccountSettings next, string password)
    {
        // Microsoft 365 accounts are verified by their own sign-in window, so this gate always
        // lets them through.
        if (next.IsMicrosoft365) return true;
        string fingerprint = Fingerprint(next, password);
        // Matches when the last successful verification used identical sign-in fields and the same
        // password.
        if (fingerprint == _verifiedFingerprint) return true;
        // Editing an existing account without touching its sign-in settings
        // leaves the stored sign-in good, so no new check is needed.
        if (_originalSettings != null)
        {
            // The stored fingerprint uses the saved password for the original account, or the
            // empty password that Save also passes for Google browser sign-in, so the two sides
            // hash comparable input. If reading the password throws, no stored match is possible
            // and a fresh check runs.
            string stored;
            try
            {
                stored = Fingerprint(_originalSettings,
                    _originalSettings.GoogleOAuthEnabled ? "" : new SettingsStore().GetPassword(_originalSettings));
            }
            catch { stored = ""; }
            // Equality means only fields outside the fingerprint changed, such as the display name
            // or a signature.
            if (stored == fingerprint) return true;
        }
        // Anything else gets a full check, with the option to save anyway after a credential
        // failure.
        return await RunVerificationAsync(next, password, forSave: true);
    }

    /// <summary>
    /// The handlers are added on the window itself, so TextChanged, PasswordChanged and
    /// SelectionChanged bubbling from any control inside reach LoginSettingsChanged, including
    /// fields outside the fingerprint. The constructor calls this last, after the fields are
    /// filled, so loading values cannot post the stale-settings notice. Closing the window cancels
    /// a running check.
    /// </summary>
    void InitializeLoginVerification()
    {
        CredentialWarning = DefaultCredentialWarning;
        Closed += (_, _) => _loginVerification?.Cancel();
        AddHandler(TextBoxBase.TextChangedEvent,
            new RoutedEventHandler(LoginSettingsChanged));
        AddHandler(PasswordBox.PasswordChangedEvent,
            new RoutedEventHandler(LoginSettingsChanged));
        AddHandler(Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler(LoginSettingsChanged));
    }

    /// <summary>
    /// Tag of the selected type item. It is empty both when nothing is selected and for the
    /// placeholder item, and many checks use the empty value to mean no type has been chosen.
    /// </summary>
    private string SelectedProtocol => (string)((ComboBoxItem)ProtocolBox.SelectedItem)?.Tag ?? "";

    /// <summary>
    /// Seeds the Google fields from the edited account. Because the expected address starts as the
    /// saved user name, an unchanged existing OAuth account passes the address checks without
    /// signing in again. Browser sign-in is ticked for new accounts and for accounts that already
    /// use it.
    /// </summary>
    void InitializeGoogleSetup()
    {
        _googleClientId = _originalSettings?.GoogleClientId ?? "";
        _googleTokenKey = _originalSettings?.GoogleTokenKey ?? "";
        _googleEmail = _originalSettings?.UserName ?? "";
        GoogleBrowserBox.IsChecked = _originalSettings == null || _originalSettings.GoogleOAuthEnabled;
        Closed += (_, _) => _googleSignIn?.Cancel();
        UpdateGoogleMode();
    }

    void GoogleModeChanged(object sender, RoutedEventArgs e) => UpdateGoogleMode();

    void UpdateGoogleMode()
    {
        // Returns early while either named control is still unassigned.
        if (PasswordBox == null || GoogleBrowserBox == null) return;
        // Browser mode applies only to the Gmail type. In that mode the password box is disabled,
        // because the saved password is then empty.
        bool browser = SelectedProtocol == "GMAIL" && GoogleBrowserBox.IsChecked == true;
        PasswordBox.IsEnabled = !browser;
        if (GoogleSignInButton != null)
            GoogleSignInButton.IsEnabled = browser && _googleSignIn == null && GoogleMailAuth.Available;
        // The status text is replaced only when no sign-in is running, so the in-progress message
        // stays visible. An existing token key produces the saved-authorization text before the
        // availability check is consulted.
        if (browser && GoogleStatus != null && _googleSignIn == null)
            GoogleStatus.Text = _googleTokenKey.Length > 0
                ? "Google authorization saved for " + _googleEmail + ". Sign in again if access was revoked."
                : GoogleMailAuth.Available
                    ? "Enter your Gmail address, then sign in securely in your browser."
                    : "Sign in with Google is not set up in this copy of Triosync. Untick browser sign-in and use a Gmail app password, or load a Desktop OAuth registration.";
    }

    /// <summary>
    /// Imports an OAuth client JSON file. On success UpdateGoogleMode re-reads availability, so the
    /// button and status can change at once; any failure while importing shows a status hint, and
    /// cancelling the file dialog does nothing.
    /// </summary>
    void GoogleRegistration_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Google Desktop OAuth registration",
            Filter = "OAuth client JSON|*.json"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            GoogleMailAuth.ImportRegistration(dialog.FileName);
            UpdateGoogleMode();
        }
        catch
        {
            GoogleStatus.Text = "Could not load a valid Desktop app registration. Choose the JSON downloaded from Google Cloud Clients.";
        }
    }

    /// <summary>
    /// Shows fixed setup instructions only; it changes no state.
    /// </summary>
    void GoogleGuide_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Qualania setup (once): Create a Google Cloud project for Triosync; enable Gmail API. Configure Google Auth Platform branding, External audience and test users. Add https://mail.google.com/ under Data Access. Create an OAuth client of type Desktop app and download its JSON. Load that file here for testing. Public release requires applicable Google restricted-scope verification. A published Qualania registration will be included for customers. Do not use a Web client or service account. Testing-mode mail refresh tokens may expire after 7 days.\n\nUsers: enter the full Gmail address, choose Sign in with Google and approve mail access. Save account afterward. Existing mail and sync checkpoints are retained when editing the same account.",
            "Google sign-in setup", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Browser consent can take a while, so the sign-in gets a 5-minute limit, and closing the
    /// window also cancels it.
    /// </summary>
    async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Returns while a sign-in or a login verification is already running.
        if (_googleSignIn != null || _loginVerification != null) return;
        var stop = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        try
        {
            _googleSignIn = stop;
            // The form is locked, including the type box, so the address and type cannot change
            // underneath the sign-in.
            GoogleSignInButton.IsEnabled = SaveAccountButton.IsEnabled = VerifyLoginLink.IsEnabled = false;
            GooglePanel.IsEnabled = AccountInfoFields.IsEnabled = AccountDetailsPanel.IsEnabled
                = ProtocolBox.IsEnabled = false;
            GoogleStatus.Text = "Complete Google sign-in and consent in your browser…";
            try
            {
                // The user-name box wins when filled, otherwise the email box is used, which is
                // the same order the verification candidate uses for Gmail.
                string signInEmail = string.IsNullOrWhiteSpace(UserBox.Text)
                    ? EmailBox.Text.Trim() : UserBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(signInEmail))
                    throw new ArgumentException("Enter your full Gmail address first.");
                (string email, string client, string tokenKey) result =
                    await GoogleMailAuth.SignInAsync(signInEmail, stop.Token);
                // If the time limit or the window's closing fires just as the sign-in returns, the
                // result is discarded instead of being applied to the form.
                stop.Token.ThrowIfCancellationRequested();
                // The address is written into both the email and user-name boxes, so the
                // case-insensitive checks against it in verification and Save pass.
                _googleClientId = result.client; _googleTokenKey = result.tokenKey; _googleEmail = result.email;
                EmailBox.Text = UserBox.Text = result.email;
                // Fixed Gmail servers: IMAP on 993 and SMTP on 587, with index 0 selected in both
                // security boxes.
                ImapHostBox.Text = "imap.gmail.com"; ImapPortBox.Text = "993"; IncomingSecurityBox.SelectedIndex = 0;
                SmtpHostBox.Text = "smtp.gmail.com"; SmtpPortBox.Text = "587"; SmtpSecurityBox.SelectedIndex = 0;
                GoogleStatus.Text = "Google sign-in and Gmail access verified. Save account to finish.";
                // Returning from inside the try still runs both finally blocks, which restore the
                // controls and dispose the source.
                return;
            }
            catch (OperationCanceledException)
            { GoogleStatus.Text = "Google sign-in cancelled or timed out. Try again when ready."; }
            catch (Exception ex)
            {
                // ArgumentException and InvalidOperationException messages are shown as they are;
                // any other exception gets a generic hint.
                GoogleStatus.Text = ex is ArgumentException || ex is InvalidOperationException
                    ? ex.Message
                    : "Google sign-in failed. Check registration, consent, network and your organization's policy, then retry.";
            }
            finally
            {
                // Clearing the field before re-enabling the controls means UpdateGoogleMode calls
                // made later see no sign-in running.
                _googleSignIn = null;
                GoogleSignInButton.IsEnabled = SaveAccountButton.IsEnabled = VerifyLoginLink.IsEnabled = true;
                GooglePanel.IsEnabled = AccountInfoFields.IsEnabled = AccountDetailsPanel.IsEnabled = true;
                ProtocolBox.IsEnabled = _originalSettings == null;
            }
        }
        finally
        {
            stop?.Dispose();
        }
    }

    /// <summary>
    /// True only when the advanced section is expanded and the URL box for the chosen type holds
    /// text: the EWS box for EWS, the EAS box otherwise. When true, Save skips discovery and
    /// verification uses the typed URLs.
    /// </summary>
    internal bool ManualServerSettings => AccountDetailsExpander.IsExpanded
        && (SelectedProtocol == "EWS" ? EwsUrlBox.Text : EasUrlBox.Text).Trim().Length > 0;

    // Scrolls the form so the expanded advanced section starts near the top
    // of the viewport.
    internal void ScrollAdvancedIntoView()
    {
        // Does nothing while the section is collapsed or hidden, or when the scroll content is not
        // a UIElement.
        if (!AccountDetailsExpander.IsExpanded || FormScroll.Content is not UIElement content
            || !AccountDetailsExpander.IsVisible) return;
        // Forcing layout first makes TranslatePoint return the position after the expansion rather
        // than a stale one.
        FormScroll.UpdateLayout();
        double top = AccountDetailsExpander.TranslatePoint(new Point(0, 0), content).Y;
        // Leaves 6 pixels above the section and clamps at zero when the section is already near
        // the top.
        FormScroll.ScrollToVerticalOffset(Math.Max(0, top - 6));
    }

    /// <summary>
    /// First throws InvalidOperationException when no item carries the tag. The constructor relies
    /// on FillTypes having added an item for every tag it can derive.
    /// </summary>
    internal void SelectType(string tag) =>
        ProtocolBox.SelectedItem = ProtocolBox.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == tag);

    /// <summary>
    /// New accounts get a collapsed placeholder with an empty tag at index 0, so selecting index 0
    /// means "no type chosen". For an existing account that is not Microsoft 365 but uses EAS, the
    /// Microsoft 365 entry is replaced by the matching legacy choice: "EAS+IMAP" for a hybrid
    /// account, "EAS" for a native one. This lets SelectType find the account's own tag.
    /// </summary>
    private void FillTypes(AccountSettings settings)
    {
        ProtocolBox.Items.Clear();
        if (settings == null)
            ProtocolBox.Items.Add(new ComboBoxItem
                { Content = "Select your email type…", Tag = "", Visibility = Visibility.Collapsed });
        foreach (AccountTypeChoice type in AccountTypes.ForNewAccount)
        {
            AccountTypeChoice offered = type.Tag == "O365" && settings != null && !settings.IsMicrosoft365
                && (settings.UsesEas || settings.IsNativeEas) ? AccountTypes.Legacy(settings.UsesEas ? "EAS+IMAP" : "EAS") : type;
            ProtocolBox.Items.Add(new ComboBoxItem { Content = offered.Name, Tag = offered.Tag, ToolTip = offered.Description });
        }
        ProtocolBox.ToolTip = AccountTypes.ScreenTip;
    }

    /// <summary>
    /// A WPF element can have only one parent, so the shared fields are removed from their current
    /// panel before being added to the target. The call does nothing when they are already there,
    /// and it assumes the current parent is a Panel.
    /// </summary>
    private void PlaceAccountInfo(bool top)
    {
        StackPanel target = top ? AccountInfoTop : AccountInfoBottom;
        if (AccountInfoFields.Parent == target) return;
        ((Panel)AccountInfoFields.Parent).Children.Remove(AccountInfoFields);
        target.Children.Add(AccountInfoFields);
    }

    /// <summary>
    /// True when the fields sit in the top panel, which UpdateDiscoveryMode chooses for every type
    /// except EAS, EAS+IMAP and EWS.
    /// </summary>
    internal bool AccountInfoAtTop => AccountInfoFields.Parent == AccountInfoTop;

    /// <summary>
    /// Set just before the window closes after a successful save, either from this form or from the
    /// Microsoft 365 window; it stays null otherwise.
    /// </summary>
    public AccountSettings SavedAccount { get; private set; }

    // Setting DialogResult throws when the window was not shown as a dialog;
    // in that case the window is closed plainly.
    private void CloseSaved()
    {
        // When Show rather than ShowDialog opened the window, the window is closed plainly
        // instead.
        try { DialogResult = true; }
        catch (InvalidOperationException) { Close(); }
    }

    /// <summary>
    /// The order matters: the type is selected before the SelectionChanged handlers are attached,
    /// so loading an existing account neither applies Gmail presets nor resets the port. Sign-in
    /// field changes are only tracked once every value is in place.
    /// </summary>
    public SettingsWindow(AccountSettings settings = null, bool activateOnSave = true)
    {
        InitializeComponent();
        _originalSettings = settings;
        _activateOnSave = activateOnSave;
        FormTitle.Text = Title = settings == null ? "Add Account" : "Edit Account";
        // An account that is already the default gets a locked, ticked box, because the default
        // moves only by ticking it on another account.
        DefaultAccountBox.IsChecked = settings != null && new SettingsStore().IsDefault(settings);
        if (DefaultAccountBox.IsChecked == true)
        {
            DefaultAccountBox.IsEnabled = false;
            DefaultAccountBox.ToolTip = "To change the default, select this option in another account's settings.";
        }
        _syncFolders = settings?.SyncFolders;
        FillTypes(settings);
        // The type is derived in priority order: Gmail over IMAP, EWS, Microsoft 365, hybrid EAS,
        // native EAS, POP3, and IMAP as the fallback. For example, Provider "Gmail" with
        // IncomingProtocol "IMAP" selects "GMAIL" even though the protocol is IMAP.
        if (settings == null) ProtocolBox.SelectedIndex = 0; else
            SelectType(settings.Provider == "Gmail" && settings.IncomingProtocol == "IMAP"
                ? "GMAIL" : settings.IsEws ? "EWS"
                : settings.IsMicrosoft365 ? "O365"
                : settings.UsesEas ? "EAS+IMAP" : settings.IsNativeEas ? "EAS"
                : settings.IsPop ? "POP3" : "IMAP");
        // Headers-only download maps to index 1, full download to index 0.
        DownloadMode.SelectedIndex = settings?.DownloadHeadersOnly == true ? 1 : 0;
        // One push box serves both Exchange types. It shows EwsPushEnabled for EWS accounts,
        // EasPushEnabled for the rest, and is ticked for new accounts.
        EasPushBox.IsChecked = settings?.IsEws == true ? settings.EwsPushEnabled : settings?.EasPushEnabled ?? true;
        EasUrlBox.Text = settings?.EasUrl ?? "";
        EwsUrlBox.Text = settings?.EwsUrl ?? "";
        // Once the account exists, its type is locked; every later re-enable honours this through
        // the _originalSettings check.
        if (settings != null) { ProtocolBox.IsEnabled = false;
            ProtocolBox.ToolTip = "Add a separate account to use another protocol. Existing archives and sync state are retained."; }
        PopLeaveCopy.IsChecked = settings?.PopLeaveOnServer ?? true;
        // Invariant culture keeps the digits parseable by the int.TryParse that Save applies.
        PopDeleteDays.Text = (settings?.PopDeleteAfterDays ?? 0).ToString(CultureInfo.InvariantCulture);
        // The incoming security box uses index 1 for StartTls and index 0 for TLS on connect.
        IncomingSecurityBox.SelectedIndex = settings?.IncomingSecurity == "StartTls" ? 1 : 0;
        // Switching to Gmail fills in Google's servers and ports and copies the email into a blank
        // user-name box, then the layout is rebuilt with a port reset.
        ProtocolBox.SelectionChanged += (_, _) =>
        {
            if (SelectedProtocol == "GMAIL")
            {
                ImapHostBox.Text = "imap.gmail.com";
                SmtpHostBox.Text = "smtp.gmail.com";
                IncomingSecurityBox.SelectedIndex = 0;
                SmtpSecurityBox.SelectedIndex = 0;
                ImapPortBox.Text = "993";
                SmtpPortBox.Text = "587";
                if (string.IsNullOrWhiteSpace(UserBox.Text)) UserBox.Text = EmailBox.Text.Trim();
            }
            UpdateDiscoveryMode(resetPort: true);
        };
        // Changing incoming security also resets the port. For example, STARTTLS with POP gives
        // 110, and TLS on connect with IMAP gives 993.
        IncomingSecurityBox.SelectionChanged += (_, _) => UpdateDiscoveryMode(resetPort: true);
        EasPushBox.Checked += (_, _) => UpdateDeliveryControls();
        EasPushBox.Unchecked += (_, _) => UpdateDeliveryControls();
        // The initial layout is built without a port reset, so the saved or default port assigned
        // just below stays.
        UpdateDiscoveryMode();
        DisplayNameBox.Text = settings?.DisplayName ?? "";
        EmailBox.Text = settings?.EmailAddress ?? "";
        UserBox.Text = settings?.UserName ?? "";
        ImapHostBox.Text = settings?.ImapHost ?? "";
        // New accounts start with 993 for IMAP and 587 for SMTP.
        ImapPortBox.Text = (settings?.ImapPort ?? 993).ToString(CultureInfo.InvariantCulture);
        SmtpHostBox.Text = settings?.SmtpHost ?? "";
        SmtpPortBox.Text = (settings?.SmtpPort ?? 587).ToString(CultureInfo.InvariantCulture);
        DataDirectoryBox.Text = settings?.DataDirectory ?? Paths.DefaultDataDirectory;
        // The calendar and contacts section is offered only while adding an account, though the
        // URL boxes are still filled from the saved account.
        if (settings != null) DavExpander.Visibility = Visibility.Collapsed;
        CalendarUrlBox.Text = settings?.CalendarUrl ?? "";
        ContactsUrlBox.Text = settings?.ContactsUrl ?? "";
        SignatureBox.Text = settings?.SignatureFor(false) ?? "";
        ReplySignatureBox.Text = settings?.SignatureFor(true) ?? "";
        SyncDeletedItemsBox.IsChecked = settings?.SyncDeletedItems ?? true;
        SyncSpamBox.IsChecked = settings?.SyncSpam ?? true;
        // Profiles saved before these toggles existed limited folder downloads
        // by name. Preserve that exact checkout so upgrading never downloads
        // an account's deleted or junk folder unexpectedly. New profiles get
        // the archive-all default, with the visible boxes ready to opt out.
        if (settings != null && !settings.IsNativeEas && !settings.SpecialFolderSyncConfigured
            && settings.SyncFolders != null)
        {
            // Each box is ticked when any saved folder name carries the Trash or Junk special
            // attribute, reproducing the older name-based selection.
            SyncDeletedItemsBox.IsChecked = settings.SyncFolders.Any(f =>
                (FolderSyncPolicy.SpecialAttributes(f) & MailKit.FolderAttributes.Trash) != 0);
            SyncSpamBox.IsChecked = settings.SyncFolders.Any(f =>
                (FolderSyncPolicy.SpecialAttributes(f) & MailKit.FolderAttributes.Junk) != 0);
        }
        // Ticked for new accounts and for existing ones that enable auto sync or are not limited
        // to manual receiving.
        AutoSyncEnabledBox.IsChecked = settings == null || settings.AutoSyncEnabled
            || !settings.ManualReceiveOnly;
        // Clamped to 1–60, the same range Save enforces, with 5 minutes for new accounts.
        AutoSyncMinutesBox.Text = Math.Clamp(settings?.AutoSyncMinutes ?? 5, 1, 60).ToString();
        // The SMTP box is selected by tag, so it does not depend on item order; StartTls is the
        // default.
        foreach (ComboBoxItem item in SmtpSecurityBox.Items)
            item.IsSelected = (string)item.Tag == (settings?.SmtpSecurity ?? "StartTls");
        // A failed password read leaves the box empty, and the user must then type the password
        // again.
        if (settings != null) try { PasswordBox.Password = new SettingsStore().GetPassword(settings); } catch { }
        // For Exchange accounts the server box gets the endpoint's scheme, host and port
        // (GetLeftPart with Authority drops the path); other accounts show their IMAP host.
        EasServerBox.Text = settings?.UsesEas == true || settings?.IsNativeEas == true || settings?.IsEws == true
            ? (settings.IsEws ? EwsSession.Endpoint(settings) : EasDiscovery.Endpoint(settings)).GetLeftPart(UriPartial.Authority)
            : settings?.ImapHost ?? "";
        // The Exchange panel starts from the same login and password as the main fields.
        EasLoginBox.Text = UserBox.Text; EasPasswordBox.Password = PasswordBox.Password;
        if (settings != null && (settings.UsesEas || settings.IsNativeEas || settings.IsEws))
        {
            // A loaded Exchange account counts as already discovered with its saved inputs, so
            // Save does not discover again unless the server, login, password or type is edited.
            _discoveredInput = DiscoveryInput(); _discoveredProtocol = SelectedProtocol;
            DiscoveryStatus.Text = "Saved account settings loaded.";
        }
        // Once the expanded section has been laid out, scroll it into view.
        AccountDetailsExpander.Expanded += (_, _) => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded, ScrollAdvancedIntoView);
        // Closing cancels a running discovery and forgets the recorded input.
        Closed += (_, _) =>
        {
            _discoveryCts?.Cancel();
            _discoveredInput = null;
        };
        // Google setup runs before verification tracking, so its initial checkbox and status
        // changes happen before the change handlers exist.
        InitializeGoogleSetup();
        InitializeLoginVerification();
    }

    /// <summary>
    /// Server and login are trimmed; the password is taken exactly as typed.
    /// </summary>
    private (string server, string user, string password) DiscoveryInput() =>
        (EasServerBox.Text.Trim(), EasLoginBox.Text.Trim(), EasPasswordBox.Password);

    /// <summary>
    /// Push counts only for native EAS and EWS; the hybrid type never hides scheduled checks, even
    /// with the push box ticked.
    /// </summary>
    private void UpdateDeliveryControls()
    {
        bool push = (SelectedProtocol == "EAS" || SelectedProtocol == "EWS") && EasPushBox.IsChecked == true;
        ScheduledSyncPanel.Visibility = push ? Visibility.Collapsed : Visibility.Visible;
        DeliveryModeHint.Text = SelectedProtocol switch
        {
            "EAS" when push => "EAS push is enabled. Scheduled checks are not used while push is on.",
            "EAS" => "EAS push is off. Enable scheduled checks below, or sync manually.",
            "EWS" when push => "EWS push is enabled for Inbox and opened folders (or selected sync folders). Reconnect uses scheduled fallback at the saved interval.",
            "EWS" => "EWS push is off. Enable scheduled checks below, or sync manually.",
            "POP3" => "POP checks Inbox for new downloads. Server copies follow your retention settings; other folders and read/delete changes stay local.",
            "EAS+IMAP" => "Existing hybrid account: IMAP downloads mail and SMTP sends; EAS supplies metadata. Uses scheduled checks, not native EAS push.",
            _ => "IMAP uses scheduled or manual mail checks. SMTP sends outgoing messages."
        };
    }

    private async void DiscoverAccount_Click(object sender, RoutedEventArgs e)
    {
        await FetchAccountAsync();
    }

    /// <summary>
    /// Returns true only when discovery finished and the form was filled. A second call while one
    /// runs returns false at once. The using declaration disposes the source when the method ends,
    /// after the finally block has cleared the field.
    /// </summary>
    private async Task<bool> FetchAccountAsync()
    {
        if (_discoveryCts != null) return false;
        (string server, string login, string password) = DiscoveryInput();
        using var cts = new CancellationTokenSource();
        _discoveryCts = cts;
        DiscoverAccountButton.IsEnabled = SaveAccountButton.IsEnabled = ProtocolBox.IsEnabled = false;
        EasServerBox.IsEnabled = EasLoginBox.IsEnabled = EasPasswordBox.IsEnabled = AccountInfoFields.IsEnabled = AccountDetailsPanel.IsEnabled = false;
        // The recorded discovery is cleared up front, so a failed or cancelled run leaves Save
        // needing a fresh one.
        _discoveredInput = null; _discoveredProtocol = null; RetrievedAccount.Visibility = Visibility.Collapsed;
        try
        {
            // Progress delivers reports on the UI thread it was created on. Reports are dropped
            // after cancellation so they cannot overwrite the form's final state.
            var reporter = new Progress<string>(text => { if (!cts.IsCancellationRequested) DiscoveryStatus.Text = text; });
            if (SelectedProtocol == "EWS")
            {
                DiscoveredEwsAccount account = await EwsAccountDiscovery.DiscoverAsync(
                    server, login, password, reporter, cts.Token);
                // If the window closed during discovery, nothing is written to the form.
                if (cts.IsCancellationRequested) return false;
                EmailBox.Text = account.Email; DisplayNameBox.Text = account.DisplayName;
                // The host part of the discovered EWS URL is shown as the server and also becomes
                // the IMAP host field.
                RetrievedServer.Text = new Uri(account.EwsUrl).Host; RetrievedName.Text = account.DisplayName;
                RetrievedEmail.Text = account.Email; RetrievedAccount.Visibility = Visibility.Visible; UserBox.Text = login; PasswordBox.Password = password;
                EwsUrlBox.Text = account.EwsUrl;
                ImapHostBox.Text = new Uri(account.EwsUrl).Host;
                // Recorded before the optional calendar and contacts lookup. If that lookup
                // throws, the method returns false, but the EWS input stays recorded as
                // discovered.
                _discoveredInput = (server, login, password); _discoveredProtocol = SelectedProtocol;
                DiscoveryStatus.Text = "EWS verified. Checking optional calendar and contacts services…";
                // The lookup uses a temporary settings object carrying the current URL boxes. Only
                // empty boxes take the discovered URLs, so typed URLs are kept.
                DiscoveredDavEndpoints dav = await DavService.DiscoverEndpointsAsync(new AccountSettings
                {
                    IncomingProtocol = "EWS", EwsUrl = account.EwsUrl, ImapHost = ImapHostBox.Text,
                    EmailAddress = account.Email, UserName = login, CalendarUrl = CalendarUrlBox.Text.Trim(),
                    ContactsUrl = ContactsUrlBox.Text.Trim()
                }, password, cts.Token);
                if (string.IsNullOrWhiteSpace(CalendarUrlBox.Text)) CalendarUrlBox.Text = dav.CalendarUrl;
                if (string.IsNullOrWhiteSpace(ContactsUrlBox.Text)) ContactsUrlBox.Text = dav.ContactsUrl;
                DiscoveryStatus.Text = $"{dav.Status} " + $"EWS connected: {account.DisplayName} <{account.Email}>. {account.MailFolders} mail folders found. " + (account.AddressFromLogin ? "Email address taken from your Login ID. " : "") + "Ready to save. No mail was downloaded or changed.";
                return true;
            }
            // "EAS" is the native type; the hybrid type also discovers the IMAP and SMTP ports and
            // security.
            bool native = SelectedProtocol == "EAS";
            DiscoveredEasAccount easAccount = await EasAccountDiscovery.DiscoverAsync(server, login, password, reporter, cts.Token, native);
            if (cts.IsCancellationRequested) return false;
            EmailBox.Text = easAccount.Email;
            DisplayNameBox.Text = easAccount.DisplayName;
            RetrievedServer.Text = easAccount.Host; RetrievedName.Text = easAccount.DisplayName;
            RetrievedEmail.Text = easAccount.Email; RetrievedAccount.Visibility = Visibility.Visible; UserBox.Text = login; PasswordBox.Password = password;
            EasUrlBox.Text = easAccount.EasUrl;
            // The hybrid type uses the EAS host for both IMAP and SMTP.
            ImapHostBox.Text = SmtpHostBox.Text = easAccount.Host;
            // Incoming box: index 1 is StartTls. The SMTP mapping below gives StartTls index 0,
            // matching the box's own item order.
            IncomingSecurityBox.SelectedIndex = easAccount.ImapSecurity == "StartTls" ? 1 : 0;
            ImapPortBox.Text = easAccount.ImapPort.ToString(CultureInfo.InvariantCulture);
            SmtpPortBox.Text = easAccount.SmtpPort.ToString(CultureInfo.InvariantCulture);
            SmtpSecurityBox.SelectedIndex = easAccount.SmtpSecurity == "StartTls" ? 0 : 1;
            _discoveredInput = (server, login, password); _discoveredProtocol = SelectedProtocol;
            DiscoveryStatus.Text = $"Found {easAccount.DisplayName} <{easAccount.Email}>. EAS address received from server; IMAP {easAccount.ImapPort} and SMTP {easAccount.SmtpPort} encrypted logins verified. Ready to save.";
            // For native EAS this replaces the message above, since IMAP and SMTP are not used.
            if (native) DiscoveryStatus.Text = $"Found {easAccount.DisplayName} <{easAccount.Email}>. EAS address received from server. Ready to save; IMAP and SMTP are not used.";
            return true;
        }
        catch (OperationCanceledException) { DiscoveryStatus.Text = "Discovery stopped or timed out. Check the server and try again."; return false; }
        catch (Exception ex) { DiscoveryStatus.Text = ex.Message; return false; }
        finally
        {
            // Save is re-enabled only when a type is chosen, mirroring the rule in
            // UpdateDiscoveryMode.
            _discoveryCts = null; DiscoverAccountButton.IsEnabled = true;
            SaveAccountButton.IsEnabled = SelectedProtocol.Length > 0;
            ProtocolBox.IsEnabled = _originalSettings == null;
            EasServerBox.IsEnabled = EasLoginBox.IsEnabled = EasPasswordBox.IsEnabled = AccountInfoFields.IsEnabled = AccountDetailsPanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs in order: type checks, the Microsoft 365 hand-off, rediscovery for stale Exchange
    /// input, building and normalising the settings, the Google address check, the sign-in gate,
    /// and finally storing. Any exception ends in a warning box and leaves the window open.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // There is no check for a running verification, because the Save button is disabled while
        // one runs.
        if (_discoveryCts != null || _googleSignIn != null) return;
        try
        {
            // The ArgumentException thrown here reaches the catch and is shown as invalid
            // settings.
            if (SelectedProtocol.Length == 0) throw new ArgumentException("Choose your email type first.");
            if (SelectedProtocol == "O365")
            {
                // The Microsoft 365 window saves the account itself; this window only copies its
                // result and closes when it succeeds.
                var signIn = new Microsoft365AccountWindow(_originalSettings, _activateOnSave, DefaultAccountBox.IsChecked == true,
                    verifyOnly: false) { Owner = this };
                if (signIn.ShowDialog() == true)
                {
                    SavedAccount = signIn.SavedAccount;
                    CloseSaved();
                }
                return;
            }
            bool exchange = SelectedProtocol is "EAS" or "EAS+IMAP" or "EWS";
            (string server, string user, string password)? discovery = _discoveredInput;
            // Discovery runs again unless URLs were typed manually and the recorded run matches
            // the current server, login, password and type. For example, editing only the password
            // after discovery triggers a new discovery; if that fails, Save stops quietly and the
            // reason stays on the discovery status line.
            if (exchange && !ManualServerSettings && (
                discovery == null || discovery.Value.server != EasServerBox.Text.Trim() ||
                discovery.Value.user != EasLoginBox.Text.Trim() || discovery.Value.password != EasPasswordBox.Password ||
                _discoveredProtocol != SelectedProtocol))
            {
                if (!await FetchAccountAsync()) return;
                UserBox.Text = EasLoginBox.Text.Trim(); PasswordBox.Password = EasPasswordBox.Password;
            }
            // Exchange types copy the panel's login and password into the main fields, because the
            // settings and the stored password are read from those.
            if (exchange) { UserBox.Text = EasLoginBox.Text.Trim(); PasswordBox.Password = EasPasswordBox.Password; }
            // Only whole minutes from 1 to 60 are accepted, which is the same range the
            // constructor clamps to.
            if (!int.TryParse(AutoSyncMinutesBox.Text, out int syncMinutes) || syncMinutes is < 1 or > 60)
                throw new ArgumentException("Automatic sync interval must be between 1 and 60 minutes.");
            // Fields the form does not show are carried over from the original account, or use
            // defaults for a new one. int.Parse throws a FormatException for a non-numeric port,
            // which the catch shows like any other input error.
            AccountSettings next = new()
            {
                GoogleOAuthEnabled = SelectedProtocol == "GMAIL" && GoogleBrowserBox.IsChecked == true,
                GoogleClientId = _googleClientId,
                GoogleTokenKey = _googleTokenKey,
                IncomingProtocol = SelectedProtocol == "GMAIL" ? "IMAP" : SelectedProtocol,
                Provider = SelectedProtocol == "GMAIL" ? "Gmail" : _originalSettings?.Provider ?? "",
                PopLeaveOnServer = PopLeaveCopy.IsChecked == true,
                PopDeleteAfterDays = int.TryParse(PopDeleteDays.Text, out int popDays) && popDays >= 0 && popDays <= 36500
                    ? popDays : throw new ArgumentException("POP retention days must be between 0 and 36500."),
                YieldDownloadsWhileActive = _originalSettings?.YieldDownloadsWhileActive ?? true,
                PauseExtraInboxChecks = _originalSettings?.PauseExtraInboxChecks ?? false,
                Hidden = _originalSettings?.Hidden ?? false,
                EasUrl = EasUrlBox.Text.Trim(),
                EwsUrl = EwsUrlBox.Text.Trim(),
                EasPushEnabled = SelectedProtocol == "EAS" ? EasPushBox.IsChecked == true : _originalSettings?.EasPushEnabled ?? true,
                DownloadHeadersOnly = SelectedProtocol is "EAS" or "EWS"
                    ? DownloadMode.SelectedIndex == 1 : _originalSettings?.DownloadHeadersOnly ?? false,
                EwsPushEnabled = SelectedProtocol == "EWS" ? EasPushBox.IsChecked == true : _originalSettings?.EwsPushEnabled ?? true,
                IncomingSecurity = (string)((ComboBoxItem)IncomingSecurityBox.SelectedItem).Tag,
                DisplayName = DisplayNameBox.Text.Trim(),
                EmailAddress = EmailBox.Text.Trim(),
                UserName = SelectedProtocol == "GMAIL" && string.IsNullOrWhiteSpace(UserBox.Text) ? EmailBox.Text.Trim() : UserBox.Text.Trim(),
                ImapHost = ImapHostBox.Text.Trim(),
                ImapPort = int.Parse(ImapPortBox.Text.Trim()),
                SmtpHost = SmtpHostBox.Text.Trim(),
                SmtpPort = int.Parse(SmtpPortBox.Text.Trim()),
                SmtpSecurity = (string)((ComboBoxItem)SmtpSecurityBox.SelectedItem).Tag,
                DataDirectory = DataDirectoryBox.Text.Trim(),
                CalendarUrl = CalendarUrlBox.Text.Trim(),
                ContactsUrl = ContactsUrlBox.Text.Trim(),
                Signature = SignatureBox.Text.TrimEnd(),
                NewMessageSignature = SignatureBox.Text.TrimEnd(),
                ReplySignature = ReplySignatureBox.Text.TrimEnd(),
                NewSignaturePackage = SignatureBox.Text.TrimEnd() == _originalSettings?.SignatureFor(false).TrimEnd()
                    ? _originalSettings?.NewSignaturePackage : null,
                ReplySignaturePackage = ReplySignatureBox.Text.TrimEnd() == _originalSettings?.SignatureFor(true).TrimEnd()
                    ? _originalSettings?.ReplySignaturePackage : null,
                SyncFolders = _syncFolders,
                // Existing setups saved before these explicit options continue
                // with their saved folder checkboxes. New accounts use the
                // archive-all default while keeping the advanced boxes visible.
                FolderSelectionConfigured = _originalSettings?.FolderSelectionConfigured ?? false,
                InboxFirstDownloads = _originalSettings?.InboxFirstDownloads ?? false,
                AllFoldersDownloadDefaultApplied = true,
                SyncDeletedItems = SelectedProtocol != "POP3" && SyncDeletedItemsBox.IsChecked == true,
                SpecialFolderDefaultsReviewed = true,
                SpecialFolderSyncConfigured = _originalSettings?.IsPop ?? false
                    ? _originalSettings.SpecialFolderSyncConfigured : true,
                SyncSpam = SelectedProtocol != "POP3" && SyncSpamBox.IsChecked == true,
                AutoSyncEnabled = AutoSyncEnabledBox.IsChecked == true,
                ManualReceiveOnly = _originalSettings?.ManualReceiveOnly ?? false,
                AutoSyncMinutes = syncMinutes
            };
            // A POP account that keeps its host and user name, compared without case, inherits the
            // original storage identity, so its downloaded mail stays with it.
            if (next.IsPop && (_originalSettings?.IsPop ?? false)
                && next.ImapHost.Equals(_originalSettings.ImapHost, StringComparison.OrdinalIgnoreCase)
                && next.UserName.Equals(_originalSettings.UserName, StringComparison.OrdinalIgnoreCase))
                next.PopAccountIdentity = _originalSettings.StorageIdentity;
            // EWS and native EAS accounts store the host of their resolved endpoint, whatever the
            // IMAP host field held.
            if (next.IsEws) next.ImapHost = EwsSession.Endpoint(next).Host;
            if (next.IsNativeEas) next.ImapHost = EasDiscovery.Endpoint(next).Host;
            SettingsStore store = new();
            SpecialFolderSyncWarning.Apply(_originalSettings, next);
            // The Google check runs after the user name is final, which catches an address edited
            // after signing in.
            if (next.GoogleOAuthEnabled && !next.UserName.Equals(_googleEmail, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Email/login changed. Sign in with Google again before saving.");
            // Same check the Verify login link runs, performed on a successful
            // fetch too. Skipping it after a fetch would let Save through with a
            // stale or mistyped login untested.
            if (await ConfirmSignInBeforeSaveAsync(next, next.GoogleOAuthEnabled ? "" : PasswordBox.Password))
            {
                // Reached only when the gate passed or the user chose to save anyway. No password
                // is stored for Google browser sign-in.
                store.Save(next, next.GoogleOAuthEnabled ? "" : PasswordBox.Password, _activateOnSave);
                if (DefaultAccountBox.IsChecked == true) store.SetDefault(next);
                SavedAccount = next;
                CloseSaved();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including parse errors and throwing storage calls, is shown here and
            // the window stays open for correction.
            MessageBox.Show(this, ex.Message, "Invalid account settings", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Here "exchange" means native EAS or EWS only. The hybrid type keeps its IMAP and SMTP rows,
    /// but it still counts as an Exchange account for the login rows and the panel placement.
    /// </summary>
    private void UpdateDiscoveryMode(bool resetPort = false)
    {
        bool pop = SelectedProtocol == "POP3";
        PopRetentionPanel.Visibility = pop ? Visibility.Visible : Visibility.Collapsed;
        ServerDataHint.Text = pop
            ? "POP downloads copies of Inbox messages; server removal follows your retention options. Folder moves, deletes and read status are local to this computer."
            : "Connecting and downloading copies does not delete messages on your server. Actions you choose (including moves, deletes, read/unread changes and mail rules) can update the server.";
        bool exchange = SelectedProtocol is "EAS" or "EWS";
        IncomingHostLabel.Text = pop ? "Incoming mail server (POP)" : "Incoming mail server";
        IncomingPortLabel.Text = pop ? "Incoming port (POP)" : "Incoming port (IMAP)";
        ImplicitTlsItem.Content = pop ? "SSL/TLS on connect (POP 995)" : "SSL/TLS on connect (IMAP 993)";
        StartTlsItem.Content = pop ? "STARTTLS required (POP 110)" : "STARTTLS required (IMAP 143)";
        bool ews = SelectedProtocol == "EWS";
        DownloadModePanel.Visibility = exchange ? Visibility.Visible : Visibility.Collapsed;
        EwsPanel.Visibility = ews ? Visibility.Visible : Visibility.Collapsed;
        bool eas = SelectedProtocol is "EAS" or "EAS+IMAP";
        bool account = eas || ews;
        // Deleted Items and Junk are optional archives for IMAP/EAS/EWS and
        // hidden for POP3, which downloads Inbox only.
        SyncDeletedItemsBox.Visibility = SyncSpamBox.Visibility = pop ? Visibility.Collapsed : Visibility.Visible;
        SyncProtocolHint.Text = pop
            ? "POP downloads Inbox only; server retention follows the options below. Other mail folders are local."
            : exchange
                ? "EAS downloads enabled mail folders. Inbox-first mode downloads Inbox and opened folders; other enabled folders check metadata. Deleted Items and Junk are optional. Unchecking retains saved mail; explicit Delete/Move actions still update the server."
                : "IMAP folder choices are under Accounts → Mail sync → Folders to sync. Deleted Items and Junk are optional. Unchecking retains saved mail; explicit Delete/Move actions still update the server.";
        // Rows 0–3 of the connection grid hold the server fields that native EAS and EWS do not
        // use.
        foreach (UIElement control in ConnectionFields.Children)
        {
            int row = Grid.GetRow(control);
            if (row is >= 0 and <= 3) control.Visibility = exchange ? Visibility.Collapsed : Visibility.Visible;
        }
        // The row heights collapse to zero as well, so the hidden rows leave no gap.
        for (int row = 0; row <= 3; row++) ConnectionFields.RowDefinitions[row].Height = new GridLength(exchange ? 0 : 36);
        EasPushBox.Visibility = SelectedProtocol is "EAS" or "EWS" ? Visibility.Visible : Visibility.Collapsed;
        TextBox port = ImapPortBox, smtp = SmtpHostBox, smtpPort = SmtpPortBox;
        // Ports, hosts and security are fixed by discovery for native Exchange types.
        SmtpSecurityBox.IsEnabled = IncomingSecurityBox.IsEnabled = smtpPort.IsEnabled = smtp.IsEnabled = port.IsEnabled = !exchange;
        EasPanel.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
        EasAdvancedPanel.Visibility = eas ? Visibility.Visible : Visibility.Collapsed;
        // Exchange accounts take login and password from the fields above, so
        // those rows are hidden here and the account details move below.
        foreach (UIElement child in AccountInfoFields.Children)
        {
            int row = Grid.GetRow(child);
            // Every Exchange type, hybrid included, takes its login from the Exchange panel, so
            // rows 2–3 are hidden and sized to zero.
            if (row is >= 2 and <= 3) child.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
        }
        var hexRow = AccountInfoFields.RowDefinitions[2]; var icsRow = AccountInfoFields.RowDefinitions[3];
        icsRow.Height = hexRow.Height = new GridLength(account ? 0 : 36);
        PlaceAccountInfo(!account);
        // Only on a reset: STARTTLS gives 110 for POP or 143 for IMAP, and TLS on connect gives
        // 995 or 993.
        if (resetPort) ImapPortBox.Text = IncomingSecurityBox.SelectedIndex == 1 ? (pop ? "110" : "143") : (pop ? "995" : "993");
        ProtocolHint.Text = eas
            ? "Existing hybrid connection: EAS syncs Inbox metadata; IMAP stores complete .eml emails and SMTP sends mail. Calendar/contacts use DAV. EAS-only mail and push are not supported yet."
            : pop
                ? "POP server retention follows the options below. Inbox downloads, folders, Sent and read/unread state are local. Requires UIDL; messages over 64 MB are kept on the server. Changing protocol creates a separate local account store."
                : "IMAP synchronizes server folders. Existing saved EML files are always retained.";
        // ProtocolHint is written several times; later assignments for native EAS, Microsoft 365,
        // Gmail and EWS override the earlier general text, so the order of these steps decides
        // what is shown.
        if (SelectedProtocol == "EAS")
            ProtocolHint.Text = "Exchange ActiveSync uses HTTPS. Inbox is prioritized, then Sent Items, then other mail folders in short turns. Deleted Items and Junk are excluded unless selected above, including from push monitoring. Calendar/contacts use DAV; full EAS groupware is not yet available.";
        UpdateDeliveryControls();
        bool microsoft365 = SelectedProtocol == "O365";
        AccountDetailsExpander.Visibility = SynchronizationPanel.Visibility = microsoft365 ? Visibility.Collapsed : Visibility.Visible;
        AccountInfoFields.Visibility = microsoft365 ? Visibility.Collapsed : Visibility.Visible;
        // Microsoft 365 needs no connection fields, because its own window handles the sign-in.
        if (microsoft365)
        {
            ConnectionFields.Visibility = Visibility.Collapsed;
            ProtocolHint.Text = "Microsoft 365 uses Microsoft sign-in and individual EML files. Continue to sign in. Server deletions are mirrored locally. Existing EAS data is not converted.";
            ServerDataHint.Text = "One mirrored mailbox, stored locally as EML. Permanent deletion on Microsoft 365 removes the local copy during sync.";
        }
        else ConnectionFields.Visibility = Visibility.Visible;
        // Server fields appear only for types that connect to a typed IMAP or POP server.
        ServerFields.Visibility = SelectedProtocol is "IMAP" or "POP3" or "EAS+IMAP" ? Visibility.Visible : Visibility.Collapsed;
        if (SelectedProtocol == "GMAIL")
            ProtocolHint.Text = "Gmail uses IMAP and SMTP. Browser sign-in does not require an app password. Choose Google browser sign-in above, or use an app password for an existing password-based account.";
        GooglePanel.Visibility = SelectedProtocol == "GMAIL" ? Visibility.Visible : Visibility.Collapsed;
        // Re-evaluated here so the password box and Google controls follow every type change.
        UpdateGoogleMode();
        SaveAccountButton.Content = microsoft365 ? "Continue…" : "Save account";
        if (ews)
        {
            ProtocolHint.Text = "EWS mail for Kerio and on-premises Exchange. Enter the server name, login ID and password above, then retrieve account information. Password authentication only; Microsoft 365 OAuth is not included. Drafts save locally; calendar/contacts use DAV. EWS streaming push is available with scheduled fallback. Existing EAS archives are not migrated.";
            SyncProtocolHint.Text = "Inbox-first mode downloads Inbox and the opened folder. Other folders load when opened. Deleted Items and Junk are excluded unless selected. Explicit moves/deletes still update the server.";
            // Choosing EWS for a new account during a type change turns automatic sync on.
            if (resetPort && _originalSettings == null) AutoSyncEnabledBox.IsChecked = true;
        }
        bool typeChosen = SelectedProtocol.Length > 0;
        // Uses the type's catalogue description, or the item's tooltip when the catalogue has
        // none.
        TypeHint.Text = typeChosen
            ? AccountTypes.Find(SelectedProtocol)?.Description
                ?? (ProtocolBox.SelectedItem as ComboBoxItem)?.ToolTip as string ?? ""
            : "Choose the kind of email account you have. Not sure? Microsoft 365 and Gmail sign in with their " +
              "own page; for a company mail server (Kerio Connect or Exchange), ask your IT team for the server name.";
        // The account fields, the default-account option and the verify link appear only once a
        // type is chosen.
        foreach (FrameworkElement gate in new FrameworkElement[] { AccountInfoTop, DefaultAccountPanel,
            (VerifyLoginLink.Parent as FrameworkElement) ?? AccountInfoTop })
            gate.Visibility = typeChosen ? Visibility.Visible : Visibility.Collapsed;
        // With no type chosen, every section below the type question is hidden, whatever earlier
        // steps set.
        if (!typeChosen)
        {
            // Nothing below makes sense until the question above is answered.
            ServerFields.Visibility = GooglePanel.Visibility
                = EasPanel.Visibility = AccountDetailsExpander.Visibility = Visibility.Collapsed;
        }
        // Save stays disabled during a discovery, even when a type is chosen.
        SaveAccountButton.IsEnabled = typeChosen && _discoveryCts == null;
    }
}
