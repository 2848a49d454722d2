/*
 * Handles window lifecycle: the feedback line, bringing the window forward, hiding secrets on
 * deactivation, closing to the tray unless quitting, and releasing timer, signal, tray icon and
 * HTTP client once closed.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Jaldatra.Desktop;
public partial class MainWindow : Window
{
    void SetFeedback(string code)
    {
        feedback = code; Feedback.Text = T(code); Feedback.Visibility = V(code.Length != 0);
    }
    void OpenWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }
    protected override void OnDeactivated(EventArgs e)
    {
        // Hides the backup token and the speed card's details whenever the window loses focus.
        Conceal(); SpeedCard.Conceal(); base.OnDeactivated(e);
    }
    /// <summary>
    /// Closing only hides the window unless quitting was set by the tray's Exit item or by update
    /// install.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) { if (!quitting) { e.Cancel = true; Hide(); } base.OnClosing(e); }
    protected override void OnClosed(EventArgs e) { timer.Stop(); activateListener.Unregister(null); activateSignal.Dispose(); tray.Dispose(); http.Dispose(); base.OnClosed(e); }
}
