/*
 * The connection check on the tools page. While the tunnel is connected and no operation runs, its
 * button resolves the service host, asks it for the observed IPv4 and IPv6 exit addresses and
 * pings it, then shows DNS, both observations, latency, jitter and loss. Conceal puts the
 * observation's code in place of a shown address.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Jaldatra.Desktop.Localization;

namespace Jaldatra.Desktop;

public sealed class SpeedTestCard : UserControl
{
    readonly TextBlock title = new() { FontWeight = FontWeights.SemiBold };
    readonly TextBlock results = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
    readonly Button run = new() { Padding = new(10, 4, 10, 4), Margin = new(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
    string language = "en", state = "unknown", code = "", region = "";
    bool busy, running, revealed;
    NetworkReport? report;
    EchoReport? echo;
    SpeedResult? speed;
    public SpeedTestCard()
    {
        run.Click += Run;
        Content = new StackPanel { Children = { title, run, results } };
    }
    string T(string key) => Strings.Get(key, language);
    public void SetLanguage(string lang) { language = lang; Render(); }
    public void SetContext(string state, string code, string region, bool busy) { this.state = state; this.code = code; this.region = region; this.busy = busy; Render(); }
    public void Conceal() { revealed = false; Render(); }
    bool Ready => state == "connected" && code == "ok" && !busy && !running;
    async void Run(object sender, RoutedEventArgs e)
    {
        if (!Ready) return;
        running = true; Render();
        try
        {
            report = await NetworkChecks.Observe(CancellationToken.None); echo = await NetworkChecks.Echo(CancellationToken.None);
            // The echo gives latency and jitter; no throughput is measured.
            speed = echo is null ? null : new SpeedResult(double.NaN, double.NaN, echo.Median, echo.Jitter);
            revealed = true;
        }
        finally { running = false; Render(); }
    }
    string Address(AddressCheck check) => revealed && check.Address is not null ? check.Address : T(check.ToString());
    void Render()
    {
        title.Text = T("speed_title") + (region.Length == 0 ? "" : " · " + T(region));
        run.Content = T(running ? "speed_running" : "speed_run"); run.IsEnabled = Ready;
        if (report is null) { results.Text = Ready || running ? "" : T("speed_connect_first"); return; }
        var culture = CultureInfo.CurrentCulture;
        results.Text = string.Join(Environment.NewLine,
            T("dns") + ": " + T(report.DnsResolved ? "resolved" : "unresolved"),
            "IPv4: " + Address(report.IPv4), "IPv6: " + Address(report.IPv6),
            speed is null || echo is null ? T("echo_unavailable") : $"{T("latency")} {speed.Latency.ToString("0", culture)} ms · {T("jitter")} {speed.Jitter.ToString("0.0", culture)} ms · {T("loss")} {echo.Loss.ToString("0.#", culture)} %");
    }
}
