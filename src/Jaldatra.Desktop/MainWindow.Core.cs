/*
 * Draws the location and map parts of the home page, the quick-region picker, the adaptive
 * navigation layout, and checks and installs updates through a helper program. Region records are
 * built from the parallel RegionIds and Countries arrays with localized names and cached flag
 * images. ConfirmedPlace decides whether the views show the real exit or only the chosen region,
 * and RenderHero keeps the last drawn map state in drawnMap so it can skip redrawing. The update
 * flow stores the validated hash and version that RenderUpdate and InstallUpdate read.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace Jaldatra.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Each asset is loaded once and then reused from this cache.
    /// </summary>
    readonly Dictionary<string,ImageSource> images = new();
    Region[] locations = [];
    /// <summary>
    /// Non-null only while connected with code "ok" and a region id this client knows. In every
    /// other case the views fall back to the chosen region.
    /// </summary>
    string? ConfirmedPlace => service.State == "connected" && service.Code == "ok" && RegionIds.Contains(service.Region) ? service.Region : null;
    /// <summary>
    /// Frozen bitmaps are read-only and can be shared safely by every element that shows them.
    /// </summary>
    ImageSource Artwork(string asset) { if (images.TryGetValue(asset, out var image)) return image; var bitmap = new BitmapImage(new Uri("pack://application:,,,/DradaTo;component/Assets/" + asset)); bitmap.Freeze(); images.Add(asset, bitmap); return bitmap; }
    /// <summary>
    /// Below 487 px of width the rail moves to a bottom row with four buttons side by side and the
    /// left column shrinks to 0. Otherwise it is an 82 px column with four stacked buttons. Before
    /// the first layout the width is 0, so the method returns without changing anything.
    /// </summary>
    void SizeNavigation() { if (Shell.ActualWidth <= 0) return; var narrow = Shell.ActualWidth < 487; RailColumn.Width = new(narrow ? 0 : 82); BottomRow.Height = narrow ? GridLength.Auto : new(0); Grid.SetColumn(NavHost, narrow ? 1 : 0); Grid.SetRow(NavHost, narrow ? 1 : 0); NavItems.Rows = narrow ? 1 : 4; NavItems.Columns = narrow ? 4 : 1; RailBrand.Visibility = V(!narrow); CompactBrand.Visibility = V(narrow && page == "home"); NavHost.BorderThickness = narrow ? new(0,1,0,0) : new(0,0,1,0); NavHost.Padding = narrow ? new(3,1,3,1) : new(4,8,4,8); }
    /// <summary>
    /// Region names are localized when each record is built, so the list is rebuilt on every
    /// language change. Countries[i] is paired with RegionIds[i].
    /// </summary>
    void UpdateLocations() {
        locations = RegionIds.Select((id, i) => new Region(id, Countries[i], T(id), T("country_" + Countries[i]), Artwork("Flag-" + Countries[i] + ".png"))).ToArray();
        QuickRegions.ItemsSource = locations;
        ApplyRegionFilter();
        RenderLocation();
    }
    void FilterRegions(object sender, TextChangedEventArgs e) { if (Regions != null) ApplyRegionFilter(); }
    /// <summary>
    /// A region matches when its localized full name contains the text (ignoring case), its id
    /// contains it, or its country code equals it. For example, "de" matches Frankfurt by country
    /// code, and empty text matches everything. The filtering flag makes SelectRegion ignore the
    /// selection changes caused by swapping ItemsSource here. If the chosen region is filtered out,
    /// the list shows no selection.
    /// </summary>
    void ApplyRegionFilter() { filtering = true; try { var text = RegionSearch.Text.Trim(); var items = locations.Where(r => r.FullName.Contains(text, StringComparison.CurrentCultureIgnoreCase) || r.Id.Contains(text, StringComparison.OrdinalIgnoreCase) || r.Country.Equals(text, StringComparison.OrdinalIgnoreCase)).ToArray(); Regions.ItemsSource = items; Regions.SelectedItem = items.FirstOrDefault(r => r.Id == region); RenderCatalog(); } finally { filtering = false; } }
    /// <summary>
    /// Ignored while filtering, while the list is disabled because the tunnel cannot start, or when
    /// the region is unchanged. Otherwise the choice is saved and the views are redrawn.
    /// </summary>
    void SelectRegion(Region next) { if (filtering || !Regions.IsEnabled || region == next.Id) return; region = next.Id; SavePreferences(); ApplyRegionFilter(); RenderLocation(); RenderService(); }
    /// <summary>
    /// The button shows the confirmed exit while connected, otherwise the chosen region. The picker
    /// always highlights the chosen region.
    /// </summary>
    void RenderLocation() { var confirmed = ConfirmedPlace; var current = locations.FirstOrDefault(r => r.Id == (confirmed ?? region)); if (current == null) return; CurrentFlag.ImageSource = current.Flag; SelectedLocation.Text = current.FullName; SelectedLocationLabel.Text = T(confirmed == null ? "selected_place" : "current_place"); AutomationProperties.SetName(LocationButton, SelectedLocationLabel.Text + ", " + current.FullName); QuickRegions.SelectedItem = locations.FirstOrDefault(r => r.Id == region); }
    void RenderHero()
    {
        // A "retry" tag is used when the service state is unknown or busy. The tooltip and
        // accessible name copy the content that RenderService set just before.
        bool live = service.State == "connected" && service.Code == "ok"; ConnectButton.Tag = service.State is "unknown" or "busy" ? "retry" : "power"; ConnectButton.Foreground = (Brush)FindResource(live ? "Ink" : "Accent"); ConnectButton.ToolTip = ConnectButton.Content; AutomationProperties.SetName(ConnectButton, ConnectButton.Content?.ToString() ?? "");
        // The first argument means connected and working. The second is true for the transitional
        // states only.
        HeroWaves.SetPhase(live, service.State is "connecting" or "handshaking" or "verifying" or "recovering" or "disconnecting");
        var confirmed = ConfirmedPlace; FactState.Text = T(service.State) + " · " + (live ? confirmed == null ? T("exit_unknown") : T(confirmed) : T(region));
        // RenderService runs on every status poll, so the map is rebuilt only when language,
        // chosen region, confirmed exit or live state changed since the last drawing.
        if (drawnMap is (var oldLanguage, var oldRegion, var oldConfirmed, var oldLive) && oldLanguage == language && oldRegion == region && oldConfirmed == confirmed && oldLive == live) return;
        drawnMap = (language, region, confirmed, live); RenderLocation();
        // The city map appears only for a confirmed exit in "en", "zh" or "ja". For example,
        // "london" in "ja" loads ExitMaps/exit-map-london-ja.png.
        bool showExit = confirmed != null && language is "en" or "zh" or "ja";
        // Otherwise the world map is shown, with its pin visible only when an exit is confirmed.
        CityMap.Source = showExit ? Artwork($"ExitMaps/exit-map-{confirmed}-{language}.png") : null; CityPin.Visibility = CityMap.Visibility = V(showExit); WorldMap.Visibility = V(!showExit); WorldPin.Visibility = V(confirmed != null && !showExit);
        // Any value not listed, including "tokyo" and null, takes the last pair. The pin is hidden
        // when nothing is confirmed.
        var center = confirmed switch { "london" => (-0.128, 51.507), "frankfurt" => (8.682, 50.110), "los-angeles" => (-118.244, 34.052), "singapore" => (103.820, 1.352), _ => (139.692, 35.69) };
        // Places the pin on the 360×170 canvas. The 3 is half the 6 px pin, so the dot is centred
        // on the point. For "london", left is 180 − 0.128 − 3 = 176.872 and top is 85 − 51.507 − 3
        // = 30.493.
        Canvas.SetLeft(WorldPin, 180 + center.Item1 - 3); Canvas.SetTop(WorldPin, 85 - center.Item2 - 3);
        MapCaption.Text = confirmed == null ? T(live ? "exit_unknown" : "device_location_unknown") : T("current_place") + " · " + T(confirmed);
        // With a known exit the caption moves to the top, 11 px down, and leaves the bottom edge
        // clear.
        MapCaptionBox.VerticalAlignment = confirmed == null ? VerticalAlignment.Bottom : VerticalAlignment.Top; MapCaptionBox.Margin = confirmed == null ? default : new(0,11,0,0);
    }
    void OpenLocationPicker(object sender, RoutedEventArgs e) => LocationPicker.IsOpen = !LocationPicker.IsOpen;
    /// <summary>
    /// UpdateLayout makes the list create its item containers now, so ContainerFromItem can find
    /// the selected row and give it keyboard focus.
    /// </summary>
    void PickerOpened(object sender, EventArgs e) { QuickRegions.SelectedItem = locations.FirstOrDefault(r => r.Id == region); QuickRegions.UpdateLayout(); (QuickRegions.ItemContainerGenerator.ContainerFromItem(QuickRegions.SelectedItem) as ListBoxItem)?.Focus(); }
    /// <summary>
    /// Focus returns to the button only if the window is active and focus was lost or was still
    /// inside the list.
    /// </summary>
    void PickerClosed(object sender, EventArgs e) { if (IsActive && (Keyboard.FocusedElement == null || QuickRegions.IsKeyboardFocusWithin)) LocationButton.Focus(); }
    /// <summary>
    /// Only Tab, Enter, Escape and Space are handled, and other keys move through the list as
    /// usual. Enter and Space commit the highlighted region. All four close the popup and return
    /// focus to the button.
    /// </summary>
    void QuickRegionKey(object sender, KeyEventArgs e) { if (e.Key != System.Windows.Input.Key.Tab && e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Escape && e.Key != System.Windows.Input.Key.Space) return; if (e.Key is System.Windows.Input.Key.Enter or System.Windows.Input.Key.Space && QuickRegions.SelectedItem is Region selected) SelectRegion(selected); e.Handled = true; LocationPicker.IsOpen = false; LocationButton.Focus(); }
    /// <summary>
    /// Finds the item under the click. Clicks that land outside an item do nothing and the popup
    /// stays open.
    /// </summary>
    void ChooseQuickRegion(object sender, MouseButtonEventArgs e) { if (e.OriginalSource is not DependencyObject source || QuickRegions.ContainerFromElement(source) is not ListBoxItem { Content: Region selected }) return; SelectRegion(selected); LocationPicker.IsOpen = false; LocationButton.Focus(); e.Handled = true; }
    /// <summary>
    /// The expanded or collapsed state is exposed to screen readers through ItemStatus.
    /// </summary>
    void ToggleDetails(object sender, RoutedEventArgs e) { ConnectionFacts.Visibility = V(ConnectionFacts.Visibility != Visibility.Visible); AutomationProperties.SetItemStatus(DetailsButton, ConnectionFacts.Visibility == Visibility.Visible ? T("expanded") : T("collapsed")); }
    /// <summary>
    /// Rounds the map corners with a 15 px radius and rebuilds the clip on every size change.
    /// </summary>
    void MapResized(object sender, SizeChangedEventArgs e) => MapFrame.Clip = new RectangleGeometry(new Rect(e.NewSize), 15, 15);
    void RenderUpdate()
    {
        var version = typeof(App).Assembly.GetName().Version!.ToString(3);
        // The first line is the platform and a three-part assembly version. A second line appears
        // only when a result key is set, and it gets the found version appended when there is one.
        UpdateStatus.Text = "Windows x64 · " + version + (updateResult.Length == 0 ? "" : Environment.NewLine + T(updateResult) + (updateVersion.Length == 0 ? "" : " " + updateVersion));
        // The install button appears only while a validated hash is held.
        UpdateInstall.Visibility = V(updateHash != null);
    }
    string updateResult = "", updateVersion = "";
    /// <summary>
    /// Clears any earlier result first, so a stale install button disappears. Reading standard
    /// output starts before waiting for exit, so a full output pipe cannot block the helper. One
    /// three-minute limit covers both the read and the wait. A non-zero exit code means
    /// "update_unavailable".
    /// </summary>
    async void CheckUpdate(object sender, RoutedEventArgs e) => await Execute("update-check", async () => { updateHash = null; updateVersion = ""; updateResult = ""; RenderUpdate(); using var helper = Process.Start(UpdateCommand("--check")) ?? throw new ClientFailure("update_unavailable"); using var timer = new CancellationTokenSource(TimeSpan.FromMinutes(3)); try { var output = helper.StandardOutput.ReadToEndAsync(timer.Token); await helper.WaitForExitAsync(timer.Token); if (helper.ExitCode != 0) throw new ClientFailure("update_unavailable"); using var document = JsonDocument.Parse(await output);
        // "available" is accepted only with a sha256 of exactly 64 lowercase hex digits and a
        // version that parses; anything else fails with "response". Unknown statuses fail with
        // "update_unavailable". In the finally block a helper still running, for example after the
        // timeout, is killed with its child processes, and the view is redrawn.
        switch (document.RootElement.GetProperty("status").GetString()) { case "current": updateResult = "update_current"; break; case "unconfigured": updateResult = "update_disabled"; break; case "available": var hash = document.RootElement.GetProperty("sha256").GetString(); var version = document.RootElement.GetProperty("version").GetString(); if (hash == null || !Regex.IsMatch(hash, "^[0-9a-f]{64}$") || !System.Version.TryParse(version, out _)) throw new ClientFailure("response"); updateHash = hash; updateVersion = version; updateResult = "update_available"; break; default: throw new ClientFailure("update_unavailable"); }
    } finally { if (!helper.HasExited) helper.Kill(true); RenderUpdate(); } });
    /// <summary>
    /// Starts the helper with "--install" and the hash, without redirecting its output, then sets
    /// quitting so that Close really exits rather than hiding. This does not go through Execute, so
    /// a failure only shows feedback and is not logged.
    /// </summary>
    void InstallUpdate(object sender, RoutedEventArgs e) { var hash = updateHash; if (hash == null || System.Windows.MessageBox.Show(this, T("install_update") + " " + updateVersion + "?", "DradaTo", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return; try { var start = UpdateCommand("--install"); start.RedirectStandardOutput = false; start.ArgumentList.Add(hash); using var helper = Process.Start(start) ?? throw new InvalidOperationException(); quitting = true; Close(); } catch (Exception) { SetFeedback("update_unavailable"); } }
    /// <summary>
    /// The helper must sit in the application directory; if it is missing, "update_unavailable" is
    /// raised. Arguments go through ArgumentList, so each one is passed separately with no manual
    /// quoting.
    /// </summary>
    static ProcessStartInfo UpdateCommand(string command) { var path = Path.Combine(AppContext.BaseDirectory, "DradaTo.Update.exe"); if (!File.Exists(path)) throw new ClientFailure("update_unavailable"); return new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, ArgumentList = { command } }; }
}
