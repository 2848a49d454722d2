/*
 * Handles the account page: add-on offers and their checkout, reading rights, drawing the account
 * cards, restoring, creating or revoking an account, showing the backup token, opening billing,
 * help and a manual check. Each button handler passes its work to Execute, which lets one
 * operation run at a time and redraws the account and service views when it ends, so these
 * handlers rarely render anything themselves. They share the fields account, rights, fixedOffers
 * and dedicatedView. Checkout handlers set returnedFromBilling, and the window's Activated handler
 * uses it to read rights again once the user comes back.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Threading;
namespace Jaldatra.Desktop;
public partial class MainWindow : Window
{ List<FixedOffer>? fixedOffers; bool? displayedSignedIn; DedicatedView? dedicatedView; bool refreshDedicatedAfterCheckout; bool filtering; (string,string,string?,bool)? drawnMap;
    /// <summary>
    /// Only fetches when signed in. A fetched empty list later makes RenderFixed show "no_stock",
    /// while a null list (never fetched) shows nothing.
    /// </summary>
    async void LoadFixedOffers(object sender, RoutedEventArgs e) => await Execute("fixed-egress", async () => { if (account != null) fixedOffers = await api.FixedOffers(account); });
    /// <summary>
    /// The offer list is fetched again before checkout, and the chosen offer must still be found in
    /// it, otherwise "no_stock" is raised. fixedOffers already holds the fresh list by then, so the
    /// redraw after the failure shows current stock. The billing key is built from feature, region
    /// and interval, for example "dedicated_ip:&lt;region&gt;:monthly". A dedicated_ip purchase
    /// also sets a flag so the next ReadRights refreshes the dedicated view.
    /// </summary>
    async void FixedBuy(object sender, RoutedEventArgs e) => await Execute("fixed-checkout", async () => { if (account == null || FixedBox.SelectedValue is not FixedOffer offer || FixedInterval.SelectedValue is not string interval) return; fixedOffers = await api.FixedOffers(account); if (!fixedOffers.Contains(offer)) throw new ClientFailure("no_stock"); var key = BillingKey(offer.Feature + ":" + offer.Region + ":" + interval); OpenUri(await api.FixedCheckout(account, language, offer, interval, key)); returnedFromBilling = true; refreshDedicatedAfterCheckout = offer.Feature == "dedicated_ip"; });
    /// <summary>
    /// The flag is cleared before the dedicated refresh runs, so a refresh that fails is not tried
    /// again on the next read of rights.
    /// </summary>
    async Task ReadRights() { if (account != null) rights = await api.ReadRights(account); if (refreshDedicatedAfterCheckout) { refreshDedicatedAfterCheckout = false; await UpdateDedicated(DedicatedAction.Refresh, null); } }
    /// <summary>
    /// Redraws the account page from account, rights and the stored-account flags. It runs after
    /// every Execute and on each language change.
    /// </summary>
    void RenderAccount()
    {
        // Known plan ids get display names, no rights shows a dash, and any other plan id is shown
        // as it is.
        AccountPlan.Text = rights?.Plan switch { "standard" => "Standard", "plus" => "Plus", null => "—", var p => p };
        AccountPlanState.Text = account == null ? T("signed_out") : rights == null ? T("pending") : T(rights.Status);
        IdentityTitle.Text = T(account == null ? "access" : "account_recovery");
        // The expanders are reset only when the signed-in state changes; displayedSignedIn starts
        // null, so the first render always resets them. Recovery opens when there is no device id.
        // Otherwise the user's own expand and collapse choices survive later redraws.
        if (displayedSignedIn != (account != null)) { displayedSignedIn = account != null; RecoveryGroup.IsExpanded = account?.DeviceId == null; BillingGroup.IsExpanded = FixedGroup.IsExpanded = DedicatedGroup.IsExpanded = false; }
        AutomationProperties.SetName(AccountId, T("support_code"));
        // The restore form also stays hidden when the stored account could not be read. Billing
        // appears only with a device id and rights that have been read.
        RestoreForm.Visibility = V(account == null && !accountUnreadable); IdentityInfo.Visibility = V(account != null); BillingCard.Visibility = V(account?.DeviceId != null && rights != null);
        // Without rights, "saved_registration" appears only for an account that has PendingCreate
        // false and no device id. With rights, plan "plus", Count 2 and Limit 5 give "Plus ·
        // <status>   /   <devices> 2/5".
        AccountId.Text = account?.AccountId ?? ""; RightsText.Text = rights == null ? account?.PendingCreate == false && account.DeviceId == null ? T("saved_registration") : "" : $"{rights.Plan switch { "standard" => "Standard", "plus" => "Plus", var p => p }} · {T(rights.Status)}   /   {T("devices")} {rights.Count}/{rights.Limit}";
        // The label follows the token box's current visibility, so a redraw does not flip between
        // reveal and hide.
        RevealButton.Content = T(Backup.Visibility == Visibility.Visible ? "hide" : "reveal");
        // RenderFixed copies BillingCard.Visibility, so it has to run after that value is set
        // above.
        RenderFixed();
        RenderDedicated();
    }
    void RenderFixed()
    {
        FixedCard.Visibility = BillingCard.Visibility; FixedTitle.Text = T("fixed_offers"); FixedRefresh.Content = T("check_stock"); FixedBuyButton.Content = T("checkout"); FixedStatus.Text = fixedOffers?.Count == 0 ? T("no_stock") : ""; FixedControls.Visibility = V(fixedOffers?.Count > 0);
        // Replacing ItemsSource drops the selection, so the chosen offer and interval are saved
        // first. The offer is put back if it is still listed, otherwise the first item is
        // selected. The interval falls back to "monthly".
        var offer = FixedBox.SelectedValue as FixedOffer; var interval = FixedInterval.SelectedValue as string ?? "monthly"; FixedBox.ItemsSource = fixedOffers?.Select(o => new KeyValuePair<FixedOffer, string>(o, T(o.Feature) + " · " + T(o.Region))).ToArray(); if (offer != null && fixedOffers?.Contains(offer) == true) FixedBox.SelectedValue = offer; else FixedBox.SelectedIndex = 0; FixedInterval.ItemsSource = new[] { "monthly", "yearly" }.Select(i => new KeyValuePair<string, string>(i, T(i))).ToArray(); FixedInterval.SelectedValue = interval;
    }
    /// <summary>
    /// The key is cleared from the password box before the call, so it does not stay there if the
    /// restore throws. The code is cleared only after success, so the user can retry without typing
    /// it again.
    /// </summary>
    async void Restore(object sender, RoutedEventArgs e) => await Execute("restore", async () => { var code = Code.Text; var key = Key.Password; Key.Clear(); account = await api.RestoreAsync(code, key); Code.Clear(); await ReadRights(); });
    async void Create(object sender, RoutedEventArgs e) => await Execute("create", async () => { account = await api.CreateAsync(language); await ReadRights(); });
    /// <summary>
    /// Uses the same CreateAsync call as Create and then reads rights again, but logs under the
    /// "entitlement" stage.
    /// </summary>
    async void RefreshAccount(object sender, RoutedEventArgs e) => await Execute("entitlement", async () => { account = await api.CreateAsync(language); await ReadRights(); });
    /// <summary>
    /// Clears the token text as well as hiding it. It is called on navigation, on deactivation,
    /// when the recovery expander collapses, and after revoke.
    /// </summary>
    void Conceal() { Backup.Clear(); Backup.Visibility = Visibility.Collapsed; RevealButton.Content = T("reveal"); }
    void Reveal(object sender, RoutedEventArgs e) { if (Backup.Visibility == Visibility.Visible) Conceal(); else { Backup.Text = account?.AccountToken ?? ""; Backup.Visibility = Visibility.Visible; RevealButton.Content = T("hide"); } }
    /// <summary>
    /// When the account has a device, the tunnel must be confirmed disconnected before the server
    /// revoke. A "busy" or "unknown" status aborts with its code. Otherwise a disconnect is sent,
    /// and status is polled every 650 ms while it reports AwaitingDisconnect, for up to 72 s. If no
    /// confirmation comes, the revoke fails with "finish_disconnect" when the code is "ok", or with
    /// the reply's code. Local account state is dropped only after api.Revoke succeeds.
    /// </summary>
    async void Revoke(object sender, RoutedEventArgs e) { if (account == null || System.Windows.MessageBox.Show(this, T(account.DedicatedJournal == null ? "confirm_revoke" : "ded_signout_confirm"), "DradaTo", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return; await Execute("revoke", async () => { if (account.DeviceId != null) { var current = await TunnelService.Call("status", null, null); if (current.State is "busy" or "unknown") throw new ClientFailure(current.Code); if (!current.DisconnectConfirmed) { var disconnect = await TunnelService.Call("disconnect", null, null); var wait = Stopwatch.StartNew(); while (disconnect.AwaitingDisconnect && wait.Elapsed < TimeSpan.FromSeconds(72)) { await Task.Delay(650); disconnect = await TunnelService.Call("status", null, null); } if (!disconnect.DisconnectConfirmed) throw new ClientFailure(disconnect.Code == "ok" ? "finish_disconnect" : disconnect.Code); } } await api.Revoke(account); account = null; rights = null; fixedOffers = null; dedicatedView = null; refreshDedicatedAfterCheckout = false; Conceal(); }); }
    /// <summary>
    /// A null plan opens the billing portal instead of a checkout.
    /// </summary>
    async Task OpenBilling(string? plan)
    {
        // Casts the interval selection without checking it. PaintLanguage always sets a value
        // here, defaulting to "monthly".
        if (account == null) return; var interval = (string)IntervalBox.SelectedValue!;
        // The invite code is normalised, so " abc " becomes "ABC". It is ignored for the portal.
        var invite = plan == null ? "" : Invite.Text.Trim().ToUpperInvariant();
        // The key product is, for example, "plus:monthly:ABC", or "portal:yearly:" when going to
        // the portal.
        OpenUri(await api.Billing(account, language, plan, interval, BillingKey((plan ?? "portal") + ":" + interval + ":" + invite), invite));
        // Makes the next window activation read rights again.
        returnedFromBilling = true;
    }
    /// <summary>
    /// Lowercase hex SHA-256, 64 characters long, of "fingerprint:product:yyyy-MM-dd" using the UTC
    /// date. The same product on the same UTC day always gives the same key, and a new day gives a
    /// new one. Callers must make sure account is not null.
    /// </summary>
    string BillingKey(string product) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account!.Fingerprint + ":" + product + ":" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))).ToLowerInvariant();
    /// <summary>
    /// The plan id comes from the item's text in lowercase: "Plus" gives "plus".
    /// </summary>
    async void Buy(object sender, RoutedEventArgs e) => await Execute("checkout", () => OpenBilling(((ComboBoxItem)PlanBox.SelectedItem).Content.ToString()!.ToLowerInvariant()));
    async void Portal(object sender, RoutedEventArgs e) => await Execute("portal", () => OpenBilling(null));
    async void Help(object sender, RoutedEventArgs e) => await Execute("help", () => { OpenUri(new Uri("https://vpn-support.example/" + language + "/help")); return Task.CompletedTask; });
    /// <summary>
    /// Shell execution opens the URI with the system's default handler.
    /// </summary>
    static void OpenUri(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    /// <summary>
    /// Runs a status check that is always logged, and a catalog query, at the same time under one
    /// Execute.
    /// </summary>
    async void Check(object sender, RoutedEventArgs e) => await Execute("check", () => Task.WhenAll(QueryStatus(true), QueryCatalog()));
}
