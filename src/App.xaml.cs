using System.Threading;
using System.Windows;
using DesktopMail.Core;

namespace DesktopMail;

/// <summary>
/// Starts one copy of the program: the saved account is opened offline before the main window
/// shows, and the program ends when the main window closes (App.xaml).
/// </summary>
public partial class App : Application
{
    // Held for the life of the process; a second copy finds it taken and ends at once.
    private Mutex? _instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _instance = new Mutex(true, AppIdentity.InstanceMutexName, out bool first);
        if (!first) { Shutdown(); return; }
        // Copies the settings of the previous name before any settings are read.
        IdentityMigration.Run();
        OwnerFocus.Register();
        TaskbarPin.RepairInBackground();
        // Meeting join links open in the browser or the provider's app that the shell picks.
        OnlineMeeting.Open = url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        var window = new MainWindow();
        MainWindow = window;
        // A failed offline start leaves the account to Window_Loaded, which opens it and shows
        // the error.
        try { await window.PrepareOfflineAsync(); }
        catch (Exception) { }
        // The welcome comes first, so the first-run account setup that Window_Loaded opens does
        // not stack on it; closing it does not end the program, which ends with MainWindow.
        WelcomeWindow.ShowOnce();
        window.Show();
    }
}
