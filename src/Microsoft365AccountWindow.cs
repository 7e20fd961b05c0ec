/*
 * Builds the WPF dialog that signs a Microsoft 365 mailbox in through the browser, checks the
 * account against Microsoft Graph and can save it as account settings. One shared routine handles
 * both the full save and the verify-only check. It copies the existing settings, gets a token,
 * reads the user's profile, checks that the Inbox can be read and only then writes to the settings
 * store. A cancellation source tied to the window's Closed event stops any sign-in still running.
 * A second class shows the administrator setup guide from an embedded resource.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DesktopMail.Core;
using Microsoft.Identity.Client;

namespace DesktopMail;

public sealed class Microsoft365AccountWindow : Window {
    /// <summary>
    /// Cancelled when the window closes, so awaits still pending in Save throw
    /// OperationCanceledException and end with "Sign-in cancelled." instead of saving.
    /// </summary>
    private readonly CancellationTokenSource usingToken = new();
    public AccountSettings? SavedAccount { get; private set; }
    /// <summary>
    /// Goes back to false on a mode switch, on any edit to the client or tenant ID and at the start
    /// of each attempt, so it only holds for the settings last checked.
    /// </summary>
    public bool VerifiedLogin { get; private set; }
    /// <summary>
    /// A null original means a new account. activate is passed to SettingsStore.Save, makeDefault
    /// also marks the account as default, and verifyOnly makes the main button check without
    /// saving.
    /// </summary>
    public Microsoft365AccountWindow(AccountSettings? original, bool activate, bool makeDefault, bool verifyOnly = false) {
        Title = "Microsoft 365 account"; Width=570; Height=700; MinHeight=480; MinWidth=520; WindowStartupLocation=WindowStartupLocation.CenterOwner;
        var panel = new StackPanel{Margin=new Thickness(24)}; Content = new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        panel.Children.Add(new TextBlock{Text="Microsoft 365",FontSize=24,FontWeight=FontWeights.SemiBold});
        panel.Children.Add(new TextBlock{Text="Sign in securely in your browser. Mail is stored as individual EML files. This mailbox mirrors server moves and deletions; permanently deleted mail is removed locally after confirmation.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,14)});
        // Starts checked only for an existing account whose authority is not "organizations".
        var custom=new CheckBox{Content="Advanced: use my organization's app registration",IsChecked=(original is not null && original.MicrosoftAuthAuthority != "organizations"),Margin=new Thickness(0,8,0,8)};
        panel.Children.Add(custom);
        var registration=new StackPanel(); panel.Children.Add(registration);
        registration.Children.Add(new TextBlock{Text="Application (client) ID"}); var client=new TextBox{Text=original?.MicrosoftClientId ?? "",Padding=new Thickness(6)}; registration.Children.Add(client);
        registration.Children.Add(new TextBlock{Text="Directory (tenant) ID"}); var tenant=new TextBox{Text=original?.MicrosoftTenantId ?? "",Padding=new Thickness(6)}; registration.Children.Add(tenant);
        var setup=new Button{Content="Administrator setup guide",HorizontalAlignment=HorizontalAlignment.Left}; setup.Click += (_,_) => Microsoft365SetupGuide.Show(this); registration.Children.Add(setup);
        // Adds a label and a text box straight to the main panel, below the registration block.
        TextBox Field(string title,string value){panel.Children.Add(new TextBlock{Text=title,Margin=new Thickness(0,6,0,3)});var t=new TextBox{Text=value,Padding=new Thickness(6)};panel.Children.Add(t);return t;}
        var directory=Field("Local mail storage",original?.DataDirectory??Paths.DefaultDataDirectory);
        panel.Children.Add(new TextBlock{Text="Use your work or school account. Your organization may require administrator approval. Enabled mail folders download and reconcile, Inbox first. Automatic checks run every 2 minutes by default while open. No Microsoft 365 push, calendar or contacts in this preview.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,8)});
        var deleted=new CheckBox{Content="Sync Deleted Items / Trash",IsChecked=original?.SyncDeletedItems??true,Margin=new Thickness(0,5,0,5),ToolTip="When off, Delete stays pending in Deleted Items and leaves server mail unchanged."}; panel.Children.Add(deleted);
        var junk=new CheckBox{Content="Sync Junk / Spam",IsChecked=original?.SyncSpam??true,Margin=new Thickness(0,5,0,5),ToolTip="When off, moves stay pending in Junk and leave server mail unchanged."}; panel.Children.Add(junk);
        var status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,10)}; panel.Children.Add(status);
        var controls=new StackPanel{Orientation=Orientation.Horizontal}; panel.Children.Add(controls);
        var sign=new Button{Content="Sign in with Microsoft",Padding=new Thickness(12,8,12,8)}; controls.Children.Add(sign);
        var verifyText=new TextBlock{Margin=new Thickness(0,10,0,0)};
        var verify=new Hyperlink(new Run("Verify Microsoft sign-in")){Name="VerifyMicrosoftLogin"}; verifyText.Inlines.Add(verify); panel.Children.Add(verifyText);
        if (verifyOnly) sign.Content="Verify Microsoft sign-in";
        var cancel=new Button{Content=verifyOnly?"Close":"Cancel",Margin=new Thickness(10,0,0,0),Padding=new Thickness(12,8,12,8)}; controls.Children.Add(cancel);
        // Shows or hides the registration fields, clears any earlier verification and enables
        // sign-in only when CanSignIn allows it. The status line explains why when it does not.
        void SetMode(){
            registration.Visibility=custom.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
            VerifiedLogin=false;
            sign.IsEnabled=verify.IsEnabled=CanSignIn();
            status.Text=CanSignIn()?"":"Standard sign-in awaits Qualania production registration. Use Advanced with your administrator's registration for now.";
        }
        // Called once here to set up the starting state, not only when the check box changes.
        custom.Checked+=(_,_)=>SetMode(); custom.Unchecked+=(_,_)=>SetMode(); SetMode();
        client.TextChanged += (_, _) => VerifiedLogin = false; tenant.TextChanged += (_, _) => VerifiedLogin = false;
        // Allows sign-in when the custom registration is chosen, when the existing account already
        // uses the "organizations" authority, or when standard sign-in is available.
        bool CanSignIn()=>custom.IsChecked==true||original?.MicrosoftAuthAuthority=="organizations"||Microsoft365Auth.StandardSignInAvailable;
        Closed+=(_,_)=>usingToken.Cancel(); cancel.Click+=(_,_)=>Close();
        // With save false, the account is signed in and checked but nothing is stored.
        async Task Save(bool save){
            // Turns off the inputs for the whole attempt. The finally block turns them back on
            // whether the attempt succeeds, fails or is cancelled.
            sign.IsEnabled=verify.IsEnabled=false; VerifiedLogin=false; registration.IsEnabled=directory.IsEnabled=custom.IsEnabled=false;
            try{
                // A JSON round-trip makes a deep copy, so a failed or cancelled attempt leaves
                // original unchanged.
                var s=original is null?new AccountSettings():JsonSerializer.Deserialize<AccountSettings>(JsonSerializer.Serialize(original))!;
                // Custom mode uses the typed IDs with an empty authority. Standard mode keeps the
                // original's IDs or falls back to the defaults and uses the "organizations"
                // authority.
                s.IncomingProtocol="O365"; s.MicrosoftClientId=custom.IsChecked==true?client.Text.Trim():(original?.MicrosoftClientId ?? "00000000-0000-0000-0000-000000000000"); s.MicrosoftTenantId=custom.IsChecked==true?tenant.Text.Trim():(original?.MicrosoftTenantId ?? "organizations"); s.MicrosoftAuthAuthority=custom.IsChecked==true?"":"organizations"; s.DataDirectory=directory.Text.Trim();
                // Accepts "C:\Mail" but rejects "Mail" or "C:Mail", because neither names a fixed
                // location.
                if(!Path.IsPathFullyQualified(s.DataDirectory))throw new ArgumentException("Choose an absolute storage path.");
                status.Text="Complete sign-in and consent in Microsoft's browser window…";
                var token=await Microsoft365Auth.AcquireAsync(s,true,usingToken.Token);
                // The tenant is resolved from the token before the mailbox comparison below, so
                // that comparison uses the resolved tenant ID.
                Microsoft365Auth.ResolveTenant(s,token.TenantId);
                s.MicrosoftHomeAccountId=token.Account.HomeAccountId.Identifier;
                // The token provider returns the same access token for every request in this short
                // session.
                using var graph=new GraphSession(s,null,_=>Task.FromResult(token.AccessToken));
                var me=await graph.JsonAsync(HttpMethod.Get,"me?$select=id,displayName,mail,userPrincipalName",usingToken.Token); s.MicrosoftUserId=me.GetProperty("id").GetString();
                // A re-sign-in to an existing account must reach the same user ID and tenant ID,
                // or the saved settings would point to another mailbox.
                if(original!=null && (original.MicrosoftUserId!=s.MicrosoftUserId||original.MicrosoftTenantId!=s.MicrosoftTenantId))throw new InvalidOperationException("You signed in to a different mailbox. Add it as a new account instead.");
                // Uses mail when it is a JSON string and falls back to userPrincipalName when it
                // is missing or null, then uses that address as the display name if there is none.
                // Keeps the original sync interval or uses 2 minutes.
                s.EmailAddress=me.TryGetProperty("mail",out var m)&&m.ValueKind==JsonValueKind.String?m.GetString()!:me.GetProperty("userPrincipalName").GetString()!; s.DisplayName=me.GetProperty("displayName").GetString()??s.EmailAddress; s.UserName=s.EmailAddress; s.ImapHost="graph.microsoft.com"; s.AutoSyncEnabled=true; s.AutoSyncMinutes=original?.AutoSyncMinutes??2; s.InboxFirstDownloads=false; s.SyncDeletedItems=deleted.IsChecked==true; s.SyncSpam=junk.IsChecked==true; s.SpecialFolderSyncConfigured=true; s.SpecialFolderDefaultsReviewed=true; s.DownloadHeadersOnly=false; if(save)SpecialFolderSyncWarning.Apply(original,s);
                // Asks only for the Inbox ID to prove mail access, and the reply is ignored. A
                // failure ends up in the status text.
                await graph.JsonAsync(HttpMethod.Get,"me/mailFolders/inbox?$select=id",usingToken.Token);
                usingToken.Token.ThrowIfCancellationRequested();
                VerifiedLogin=true;
                // The finally block still runs after this return and turns the controls back on.
                if(!save){status.Text="Verified "+s.EmailAddress+" and Inbox access. No account was saved or mail changed."; return;}
                usingToken.Token.ThrowIfCancellationRequested();
                // Setting DialogResult closes the dialog, so the caller reads SavedAccount after
                // ShowDialog returns true.
                var store=new SettingsStore(); store.Save(s,"",activate); if(makeDefault)store.SetDefault(s); SavedAccount=s; DialogResult=true;
            }catch(OperationCanceledException){status.Text="Sign-in cancelled.";}catch(Exception ex){status.Text=ex.Message;}
            finally{sign.IsEnabled=verify.IsEnabled=CanSignIn();registration.IsEnabled=directory.IsEnabled=custom.IsEnabled=true;}
        }
        // In verify-only mode the main button just checks, while the hyperlink below always
        // checks.
        sign.Click += async (_,_) => await Save(!verifyOnly);
        verify.Click += async (_,_) => await Save(false);
    }
}

/// <summary>
/// Shows a read-only copy of the setup instructions with a button that copies a short request for
/// the administrator.
/// </summary>
public static class Microsoft365SetupGuide {
    public static void Show(Window owner) {
        string instructions;
        // Reads the whole embedded resource as text before any window is built.
        using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("Microsoft365CustomerSetup")!)
        using (var reader = new StreamReader(stream))
            instructions = reader.ReadToEnd();
        var window = new Window {
            Owner = owner,
            Title = "Microsoft 365 — administrator setup",
            Width = 800, Height = 650,
            MinWidth = 480, MinHeight = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = 14
        };
        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The copied request is a fixed summary and not the guide text shown below.
        var copy = new Button {
            Content = "Copy request for administrator",
            Padding = new Thickness(10, 6, 10, 6)
        };
        copy.Click += (_, _) => {
            try {
                // Clipboard access can fail with COMException while another process holds the
                // clipboard. The handler then tells the user to copy from the text box instead.
                Clipboard.SetText(
                    "Please configure a customer-owned single-tenant " +
                    "Entra app registration for Quatevik. Register " +
                    "http://localhost under Mobile and desktop " +
                    "applications. Add Microsoft Graph delegated " +
                    "User.Read, Mail.ReadWrite and Mail.Send, review and " +
                    "grant organization consent, and provide the " +
                    "Application (client) ID and Directory (tenant) ID. " +
                    "No client secret is needed. The full instructions are " +
                    "in Quatevik > Help > Microsoft 365 setup guide.");
            } catch (System.Runtime.InteropServices.COMException) {
                MessageBox.Show(window,
                    "Clipboard is busy. Select and copy the instructions below instead.");
            }
        };
        var close = new Button {
            Content = "Close", IsCancel = true,
            Margin = new Thickness(12, 0, 0, 0)
        };
        close.Click += (_, _) => window.Close();
        buttons.Children.Add(copy);
        buttons.Children.Add(close);
        // The buttons are docked at the bottom and added first, so the text box added last fills
        // the rest of the DockPanel.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new TextBox {
            Text = instructions, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10)
        });
        window.Content = root;
        // Runs as a modal dialog over the account window until it is closed.
        window.ShowDialog();
    }
}
