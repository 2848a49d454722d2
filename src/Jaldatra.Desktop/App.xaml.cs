/*
 * Shows the main window once per Windows user; a second launch signals the first instance to show
 * itself and then shuts down.
 */
namespace Jaldatra.Desktop;

using System;
using System.IO;
using System.Threading;
using System.Windows;
using Forms = System.Windows.Forms;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    internal const string Profile = "Windows";
    internal static readonly string DataPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaTo", "Windows");
    private System.Threading.Mutex? singleInstance;
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The user's SID keys both named objects, so different users can each run their own
        // instance.
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
        // Held for the life of the process, since ownership is taken at creation.
        singleInstance = new System.Threading.Mutex(true, $@"Global\DradaTo.Windows.{sid}", out var first);
        if (!first)
        {
            // If the first instance has not yet created its event, the second exits without
            // signalling.
            try { using var signal = EventWaitHandle.OpenExisting($@"Local\DradaTo.Show.Windows.{sid}"); signal.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            Shutdown();
            return;
        }
        new MainWindow(sid).Show();
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Releases the name so a later launch becomes the first instance.
        singleInstance?.Dispose();
        base.OnExit(e);
    }
}
