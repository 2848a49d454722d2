/*
 * Holds the window's shared state and builds it. The constructor loads the components, preferences
 * and stored account, then registers a named event that another process can signal to bring the
 * window forward. It then creates the tray icon and wires the status timer, Loaded and Activated
 * handlers, and paints the language last. On load, status and catalog are queried together, rights
 * are read when a device exists, and only then does the one-second poll start.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
namespace Jaldatra.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by CheckUpdate, after the hash format and version have been checked.
    /// </summary>
    string? updateHash;
    readonly AccountClient api;
    readonly NotifyIcon tray;
    readonly EventWaitHandle activateSignal;
    readonly RegisteredWaitHandle activateListener;
    int? catalogCount;
    bool updating, busy, checking, quitting, returnedFromBilling, accountUnreadable;
    LocalAccount? account;
    Rights? rights;
    readonly string prefsPath = Path.Combine(App.DataPath, "preferences.json");
    readonly HttpClient http = AccountClient.ProductionHttp();
    readonly AccountStore store = new(App.DataPath);
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly ConnectionDiagnostics diagnostics = new(TimeProvider.System);
    /// <summary>
    /// Starts as unknown with "service_unavailable", so the button offers retry until the first
    /// status reply arrives.
    /// </summary>
    ServiceReply service = new("unknown", "service_unavailable", null);
    /// <summary>
    /// The OS UI language is only a starting value; LoadPreferences overrides it and falls back to
    /// "en".
    /// </summary>
    string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    string region = "tokyo";
    string page = "home";
    string feedback = "";
    static readonly Brush Pale = new SolidColorBrush(Color.FromRgb(221, 239, 233));
    /// <summary>
    /// RegionIds and Countries are parallel arrays: index i pairs a region with its country code,
    /// so both must change together.
    /// </summary>
    static readonly string[] RegionIds = ["tokyo", "singapore", "los-angeles", "frankfurt", "london"];
    static readonly string[] Countries = ["JP", "SG", "US", "DE", "GB"];
    record Region(string Id, string Country, string City, string CountryName, ImageSource Flag) { public string FullName => City + " · " + CountryName; }
    record Preferences(string Language, string Region);
    public MainWindow(string sid)
    {
        InitializeComponent(); api = new AccountClient(http, store); LoadPreferences();
        // If the stored account cannot be read, the window starts signed out with a storage
        // warning, and the restore form stays hidden.
        try { account = store.Read(); } catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException or JsonException or InvalidDataException) { accountUnreadable = true; feedback = "storage"; }
        activateSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DradaTo.Show.Windows." + sid);
        // The wait callback runs on a thread pool thread, so showing the window goes through the
        // Dispatcher. The auto-reset event lets each signal bring the window forward once.
        activateListener = ThreadPool.RegisterWaitForSingleObject(activateSignal, (_, _) => Dispatcher.BeginInvoke(OpenWindow), null, Timeout.Infinite, false);
	        tray = new NotifyIcon { Text = "DradaTo", Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!, Visible = true };
	        tray.DoubleClick += (_, _) => OpenWindow();
	        IsVisibleChanged += (_, _) => { if (!IsVisible) diagnostics.Pause(); };
        // Polls once a second, but only while the window is visible and no operation is running.
        timer.Tick += async (_, _) => { if (!busy && IsVisible) await QueryStatus(false); };
	        // The timer starts only after the first status, catalog and rights reads, so polling
	        // does not overlap them.
	        Loaded += async (_, _) => { await Task.WhenAll(QueryStatus(false), QueryCatalog()); if (account?.DeviceId != null) await Execute("entitlement", ReadRights); timer.Start(); };
        // Rights are read again once, on the first activation after a billing page was opened.
        Activated += async (_, _) => { if (returnedFromBilling && !busy && account?.DeviceId != null) { returnedFromBilling = false; await Execute("entitlement", ReadRights); } };
        PaintLanguage();
        RecoveryGroup.Collapsed += (_, _) => Conceal();
        // Called once straight away, in case the size is already known; before layout it returns
        // without changes.
        Shell.SizeChanged += (_, _) => SizeNavigation(); SizeNavigation();
    }
}
