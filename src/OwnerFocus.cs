using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace DesktopMail;

// Some of our windows are owned by another window so they stay on top of it.
// They always take the keyboard, which is right when those windows appear —
// but the owner owns them, so closing one must give focus back, or the app
// reads as idle with its own caret still blinking.
//
// Owner windows are remembered in the OS and come back when that window is
// activated again, while activation almost always arrives as an event on the
// way in. If we acted on the event, the fix would chase that memory instead of
// undoing it; so we act from Closing, where activation has not happened yet.
internal static class OwnerFocus
{
    internal static readonly DependencyProperty AttachedProperty =
        DependencyProperty.RegisterAttached(
            "OwnerFocusAttached",
            typeof(bool),
            typeof(OwnerFocus));

    // One handler instead of one per window: it catches every dialog, including
    // a fresh instance opened later, since the registration applies to the type.
    private static bool registered;

    // The handle (and their PID) of the window that currently has the keyboard.
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    internal static void Register()
    {
        // The class handlers apply to every Window for the life of the app; registering twice
        // would attach each window's handler from both copies.
        if (registered) return;
        registered = true;

        // Attach when a window settles at its real size rather than when it loads:
        // two of our dialogs open maximised, so their first activation happens at
        // the default size, and the restored size is in effect from then on. This is
        // also what lets a dialog that opens maximised give focus back.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler((sender, _) => Attach(sender as Window)),
            handledEventsToo: true);

        // For a window that keeps one size. It also covers a dialog asking a
        // question as soon as it opens, where there has been no size change to hook.
        EventManager.RegisterClassHandler(typeof(Window), Keyboard.GotKeyboardFocusEvent,
            new KeyboardFocusChangedEventHandler((sender, _) => Attach(sender as Window)),
            handledEventsToo: true);
    }

    // True while a window of OURS has the keyboard. Our windows take focus when
    // they open, so while the work is happening there almost always is one — and
    // a window that has given focus back to another one of ours must not make
    // that one give it away in turn, or a chain of them never reaches the window
    // underneath.
    internal static bool ForegroundIsOurs()
    {
        // A null or stale handle leaves pid at 0, which never equals a real process id, so this
        // reads as not ours.
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        return pid == (uint)Environment.ProcessId;
    }

    internal static void Attach(Window? window)
    {
        // Both class handlers fire many times per window, so the flag makes this run once and adds
        // a single Closing handler.
        if (window is null || (bool)window.GetValue(AttachedProperty)) return;
        window.SetValue(AttachedProperty, true);

        window.Closing += (_, e) =>
        {
            // A handler earlier in the Closing chain may have cancelled the close; then the window
            // stays and keeps focus.
            if (!e.Cancel) ReturnFocus(window);
        };
    }

    internal static bool ReturnFocus(Window window)
    {
        Window? owner = window.Owner;
        // Only the window that holds the keyboard hands it back; an inactive one closing must not
        // pull its owner forward over whatever the user is in.
        if (owner is null || !window.IsActive || !owner.IsVisible) return false;
        // Activating a minimised owner would not restore it, so focus would land on a window that
        // cannot be seen.
        if (owner.WindowState == WindowState.Minimized) return false;
        owner.Activate();
        return true;
    }
}
