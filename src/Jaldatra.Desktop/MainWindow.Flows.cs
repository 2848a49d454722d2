/*
 * Runs every user operation through one gate that blocks all panels while the work runs, turns any
 * exception into a short code, logs its timing and re-reads the stored account on failure. The
 * dedicated address card is drawn from dedicatedView. Its buttons each confirm with the user, then
 * call UpdateDedicated through Execute, which asks the account API and reloads the stored account
 * afterwards.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
namespace Jaldatra.Desktop;
public partial class MainWindow : Window
{
    async Task Execute(string stage, Func<Task> action)
    {
        // A second operation started while one is running is dropped, not queued.
        if (busy) return;
        // RenderService runs once busy is set, so the region list and picker are disabled for the
        // whole operation.
        busy = true; AccountPanel.IsEnabled = DiagnosticsPanel.IsEnabled = LocationsPanel.IsEnabled = HomePanel.IsEnabled = false; RenderService(); SetFeedback("");
        var watch = Stopwatch.StartNew();
        try { await action(); Log(stage, watch, "ok"); }
        catch (Exception exception)
        {
            // Reloading the stored account keeps the in-memory account in step with the disk after
            // a partly completed operation. If the store cannot be read, the restore form is
            // hidden and the feedback changes to "storage".
            var code = Failure(exception); Log(stage, watch, code); SetFeedback(code);
            try { account = store.Read(); } catch { accountUnreadable = true; SetFeedback("storage"); }
        }
	        finally { busy = false; AccountPanel.IsEnabled = DiagnosticsPanel.IsEnabled = LocationsPanel.IsEnabled = HomePanel.IsEnabled = true; RenderAccount(); RenderService(); }
    }
    /// <summary>
    /// ClientFailure keeps its own code and is checked first. For example, a TaskCanceledException
    /// from a timed-out request counts as OperationCanceledException and maps to "network". Any
    /// exception type not listed gives "request".
    /// </summary>
    static string Failure(Exception ex) => ex is ClientFailure f ? f.Code : ex is HttpRequestException or OperationCanceledException ? "network" : ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException ? "response" : ex is IOException or CryptographicException or UnauthorizedAccessException ? "storage" : "request";
    void Log(string stage, Stopwatch watch, string code) { diagnostics.Operation(stage, watch.Elapsed, code); RenderDiagnostics(); }
    void RenderDedicated()
    {
        DedicatedCard.Visibility = V(account?.DeviceId != null); DedicatedTitle.Text = T("ded_title");
        // Shows the server message, followed by " · " and the localized region when one is given.
        DedicatedStatus.Text = dedicatedView == null ? "" : T(dedicatedView.Message) + (dedicatedView.Region == null ? "" : " · " + T(dedicatedView.Region));
        DedicatedRefresh.Content = T("refresh"); DedicatedClaim.Content = T("ded_claim"); DedicatedRecover.Content = T("ded_recover"); DedicatedRevoke.Content = T("ded_revoke");
        // Each action button appears only when the current view allows that action. A null view
        // hides all three.
        DedicatedClaim.Visibility = V(dedicatedView?.CanClaim == true); DedicatedRecover.Visibility = V(dedicatedView?.CanRecover == true); DedicatedRevoke.Visibility = V(dedicatedView?.CanRevoke == true);
    }
    /// <summary>
    /// The old view is cleared first, so a failed call leaves an empty status. The account is read
    /// again from the store after the call, so any change it saved shows in the window.
    /// </summary>
    async Task UpdateDedicated(DedicatedAction action, string? claimRegion = null) { dedicatedView = null; if (account == null) return; dedicatedView = await api.Dedicated(account, action, claimRegion); account = store.Read(); }
    async void CheckDedicated(object sender,RoutedEventArgs e)=>await Execute("dedicated-status",()=>UpdateDedicated(DedicatedAction.Refresh));
    /// <summary>
    /// Claims the region offered in the current view; with no region offered, nothing happens.
    /// </summary>
    async void ClaimDedicated(object sender,RoutedEventArgs e){ var chosen=dedicatedView?.Region; if(chosen==null)return; if(System.Windows.MessageBox.Show(this,T(chosen)+"\n\n"+T("ded_claim_confirm"),T("ded_title"),MessageBoxButton.OKCancel,MessageBoxImage.Question,MessageBoxResult.Cancel)==MessageBoxResult.OK) await Execute("dedicated-claim",()=>UpdateDedicated(DedicatedAction.Claim,chosen)); }
    async void RecoverDedicated(object sender,RoutedEventArgs e){ if(System.Windows.MessageBox.Show(this,T("ded_move_confirm"),T("ded_title"),MessageBoxButton.OKCancel,MessageBoxImage.Question,MessageBoxResult.Cancel)==MessageBoxResult.OK) await Execute("dedicated-recovery",()=>UpdateDedicated(DedicatedAction.Recover)); }
    async void WithdrawDedicated(object sender,RoutedEventArgs e){ if(System.Windows.MessageBox.Show(this,T("ded_revoke_confirm"),T("ded_title"),MessageBoxButton.OKCancel,MessageBoxImage.Warning,MessageBoxResult.Cancel)==MessageBoxResult.OK) await Execute("dedicated-revoke",()=>UpdateDedicated(DedicatedAction.Revoke)); }
}
