/*
 * Handles localization, saved preferences, page switching, catalog display, and polling and
 * toggling the local tunnel service. PaintLanguage relabels every control and rebuilds the
 * language-dependent lists under the updating flag, so selection handlers ignore the changes it
 * makes itself. Status replies pass through ApplyStatus, which normalises the code, records it in
 * diagnostics and redraws the service and hero views. The tunnel button chooses between retry,
 * sending the user to sign in, connect and disconnect, depending on the last status.
 */
using Jaldatra.Desktop.Localization;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
namespace Jaldatra.Desktop;
public partial class MainWindow : Window
{
    string T(string key) => Strings.Get(key, language);
    static Visibility V(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Read and parse errors are swallowed and the defaults stay. Unknown languages fall back to
    /// "en", and unknown regions to the first id.
    /// </summary>
    void LoadPreferences()
    {
        try { if (File.Exists(prefsPath)) { var preferences = JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(prefsPath)); if (preferences != null) { language = preferences.Language; region = preferences.Region; } } }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        if (!Strings.Languages.Contains(language)) language = "en";
        if (!RegionIds.Contains(region)) region = RegionIds[0];
    }
    void SavePreferences()
    {
        // Writes to a ".new" file first and then moves it over the old one, so a failed write
        // leaves the earlier preferences in place.
        try { Directory.CreateDirectory(App.DataPath); File.WriteAllBytes(prefsPath + ".new", JsonSerializer.SerializeToUtf8Bytes(new Preferences(language, region))); File.Move(prefsPath + ".new", prefsPath, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { SetFeedback("storage"); }
    }
    void PaintLanguage()
    {
        // While this is set, LanguageChanged and RegionChanged ignore the selection events caused
        // by the ItemsSource and SelectedValue changes below.
        updating = true;
        try
        {
            NavHome.Content = T("home"); NavLocations.Content = T("places"); NavAccount.Content = T("account"); NavDiagnostics.Content = T("tools");
            LanguageLabel.Text = T("language"); StatusLabel.Text = T("status");
            RegionsLabel.Text = T("regions"); AutomationProperties.SetName(LangBox, T("language")); AutomationProperties.SetName(Regions, T("regions"));
            LangBox.ItemsSource = Strings.Languages.Zip(Strings.LanguageNames, KeyValuePair.Create).ToArray();
            // LoadPreferences has already checked the language against Languages, so IndexOf finds
            // it in the parallel names array.
            LangBox.SelectedValue = language; LangBox.ToolTip = T("language") + " · " + Strings.LanguageNames[Array.IndexOf(Strings.Languages, language)];
            UpdateLocations();
            SearchLabel.Content = T("search_places"); ChangeLabel.Text = T("change_place"); PickerTitle.Text = T("places");
            HomeTools.Content = T("network_tools");
            DetailsButton.Content = T("connection_details");
            AccountPlanLabel.Text = T("personal_subscription"); SpeedCard.SetLanguage(language); CodeLabel.Content = T("support_code");
            KeyLabel.Content = T("recovery_key"); RestoreButton.Content = T("restore"); CreateButton.Content = T("create");
            RefreshButton.Content = T("refresh"); RevokeButton.Content = T("revoke");
            PlanLabel.Text = T("plans_purchases"); InviteLabel.Content = T("invite"); BuyButton.Content = T("checkout"); PortalButton.Content = T("portal");
            // The interval choice survives relabelling and defaults to "monthly", which
            // OpenBilling relies on.
            var interval = IntervalBox.SelectedValue as string ?? "monthly";
            IntervalBox.ItemsSource = new[] { "weekly", "monthly", "quarterly", "yearly" }.Select(id => KeyValuePair.Create(id, T(id))).ToArray();
            IntervalBox.SelectedValue = interval;
            AutomationProperties.SetName(PlanBox, T("plan")); AutomationProperties.SetName(IntervalBox, T("interval"));
            AutomationProperties.SetName(FixedBox, T("fixed_offers")); AutomationProperties.SetName(FixedInterval, T("interval"));
            DiagLabel.Text = T("local_log"); DiagHint.Text = T("privacy"); CheckButton.Content = T("check");
            HelpButton.Content = T("help");
            UpdateTitle.Text = T("updates"); UpdateCheck.Content = T("check_updates"); UpdateInstall.Content = T("install_update");
            RenderUpdate();
            // The tray menu is rebuilt in the new language and the old one is disposed. Its Exit
            // item sets quitting so that Close does not just hide the window.
            tray.ContextMenuStrip?.Dispose(); var menu = new ContextMenuStrip(); menu.Items.Add(T("show"), null, (_, _) => OpenWindow()); menu.Items.Add(T("exit"), null, (_, _) => { quitting = true; Close(); }); tray.ContextMenuStrip = menu;
            // Passing the stored feedback code through SetFeedback again re-translates any message
            // already on screen.
            RenderPage(); RenderService(); RenderAccount(); RenderCatalog(); SetFeedback(feedback);
        }
	        finally { updating = false; }
    }
    void LanguageChanged(object sender, SelectionChangedEventArgs e) { if (!updating && LangBox.SelectedValue is string selected) { language = selected; PaintLanguage(); SavePreferences(); } }
    void RegionChanged(object sender, SelectionChangedEventArgs e) { if (!updating && Regions.SelectedItem is Region selected) SelectRegion(selected); }
    void Navigate(object sender, RoutedEventArgs e)
    {
        // Switching pages clears feedback, but keeps the storage warning while the stored account
        // cannot be read.
        SetFeedback(accountUnreadable ? "storage" : "");
        page = (string)((Button)sender).Tag!; Conceal(); RenderPage(); PageScroll.ScrollToHome();
    }
    void RenderPage()
    {
        PageTitle.Text = page switch { "home" => "VPN", "locations" => T("places"), "diagnostics" => T("tools"), _ => T(page) };
        HomePanel.Visibility = V(page == "home"); AccountPanel.Visibility = V(page == "account"); DiagnosticsPanel.Visibility = V(page == "diagnostics"); LocationsPanel.Visibility = V(page == "locations");
        // Uses the same 487 px threshold as SizeNavigation.
        CompactBrand.Visibility = V(Shell.ActualWidth > 0 && Shell.ActualWidth < 487 && page == "home");
        foreach (var button in new[] { NavHome, NavLocations, NavDiagnostics, NavAccount }) { bool active = (string)button.Tag! == page; button.Background = active ? Pale : Brushes.Transparent; button.Foreground = (Brush)FindResource(active ? "Accent" : "Muted"); button.ToolTip = button.Content; AutomationProperties.SetItemStatus(button, active ? T("selected") : ""); }
    }
    /// <summary>
    /// "no_places" appears only when a search is typed and nothing matches. Otherwise both lines
    /// show the catalog text, for example the "catalog" format filled with a count of 3.
    /// </summary>
    void RenderCatalog() { CatalogSummary.Text = catalogCount.HasValue ? string.Format(T("catalog"), catalogCount) : T("offline_catalog"); LocationCatalog.Text = (!string.IsNullOrWhiteSpace(RegionSearch.Text) && Regions.Items.Count == 0) ? T("no_places") : CatalogSummary.Text; }
    async Task QueryCatalog()
    {
        var watch = Stopwatch.StartNew();
        // Counts only catalog entries that match this client's region ids. This runs outside
        // Execute, so it logs its own "directory" stage, and a failure sets the count to null,
        // which shows the offline text.
        try { var catalog = await api.Catalog(); catalogCount = catalog.Count(RegionIds.Contains); Log("directory", watch, "ok"); }
        catch (Exception failure) { catalogCount = null; Log("directory", watch, Failure(failure)); }
        RenderCatalog();
    }
    void RenderService()
    {
        StatusTitle.Text = T(service.State); StatusDetail.Text = service.Code == "ok" ? "" : T(service.Code); StatusDetail.Visibility = V(StatusDetail.Text.Length > 0);
        // A pending revocation takes priority, then retry for unknown or busy, then connect when
        // disconnected, and disconnect for every other state.
        ConnectButton.Content = T(service.RevocationPending ? "finish_disconnect" : service.State is "unknown" or "busy" ? "retry" : service.State == "disconnected" ? "connect" : "disconnect");
        // Regions can be chosen only when no operation is running and the service either can start
        // or has an unknown state; the picker closes when that is not true. The speed card gets
        // the confirmed exit while connected ("" when none is confirmed), otherwise the chosen
        // region.
        Regions.IsEnabled = !busy && (service.CanStart || service.State == "unknown"); LocationButton.IsEnabled = Regions.IsEnabled; if (!Regions.IsEnabled) LocationPicker.IsOpen = false; SpeedCard.SetContext(service.State, service.Code, service.State == "connected" ? ConfirmedPlace ?? "" : region, busy);
        RenderHero();
    }
    async Task QueryStatus(bool forceLog)
    {
        // The checking flag stops timer polls from overlapping one another or a manual check.
        if (checking) return; checking = true; var watch = Stopwatch.StartNew();
        try
        {
            var result = await TunnelService.Call("status", null, null);
            // Unless forced, an entry is logged only when the reply differs from the stored one.
            if (forceLog || result != service) Log("service", watch, result.Code);
            ApplyStatus(result);
        }
        finally { checking = false; }
    }
    async void ToggleTunnel(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while a status poll or another operation is running.
        if (checking || busy) return;
        if (service.State is "unknown" or "busy")
        {
            await Execute("service", () => QueryStatus(true));
            return;
        }
        // A service that could start but has no registered device sends the user to the account
        // page rather than connecting.
        if (service.CanStart && account?.DeviceId == null) { page = "account"; RenderPage(); SetFeedback("ready_account"); return; }
        var command = service.CanStart ? "connect" : "disconnect";
        // Connect sends the chosen region and the account, and disconnect sends neither. A reply
        // with a code other than "ok" is rethrown, so Execute logs it and shows it.
        await Execute(command, async () => { ApplyStatus(await TunnelService.Call(command, command == "connect" ? region : null, account)); if (service.Code != "ok") throw new ClientFailure(service.Code); });
    }
    /// <summary>
    /// The code is normalised before it is stored. Diagnostics observe states only while the window
    /// is visible.
    /// </summary>
    void ApplyStatus(ServiceReply result) { service = result with { Code = ConnectionDiagnostics.Result(result.Code) }; if (IsVisible) diagnostics.Observe(service.State, service.Code); RenderDiagnostics(); RenderService(); }
    /// <summary>
    /// Newest first, one line per entry, for example "14:03:07  service  42 ms  ok".
    /// </summary>
    void RenderDiagnostics() => Journal.Text = string.Join(Environment.NewLine, diagnostics.NewestFirst.Select(item => $"{item.At:HH:mm:ss}  {item.Stage}  {item.Milliseconds} ms  {item.Code}"));
}
