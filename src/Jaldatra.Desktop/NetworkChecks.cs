/*
 * Checks the service host in two ways. Observe does one DNS lookup, then runs two probes at once,
 * one per IP family. Each probe fetches an egress observation tied to a fresh challenge over a
 * socket forced to IPv4 or IPv6, and Validate decides whether the reply proves an address. Echo
 * pings the host's first resolved address six times and summarizes the round-trip times. Each
 * entry point adds its own deadline to the caller's token: caller cancellation is thrown, while an
 * expired deadline becomes a failure result.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace Jaldatra.Desktop;

internal sealed record AddressCheck(string? Address, string? Error)
{
    /// <summary>
    /// Printing a check gives only its error code or "observed", so logging one never shows the
    /// address.
    /// </summary>
    public override string ToString() => Error ?? "observed";
}
internal sealed record NetworkReport(bool DnsResolved, AddressCheck IPv4, AddressCheck IPv6);
internal sealed record EchoReport(double Median, double Jitter, double Loss);

internal static class NetworkChecks
{
    private const string Host = "api.vpn-service.example";
    private static readonly Uri Observation = new("https://api.vpn-service.example/v2/tunnel/egress-observation");

    internal static async Task<NetworkReport> Observe(CancellationToken ct)
    {
        // One eight-second deadline covers the lookup and both probes together; ct is kept
        // separate so a caller cancel can be told apart from a timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        IPAddress[] addresses;
        try { addresses = await Dns.GetHostAddressesAsync(Host, deadline.Token); }
        catch (Exception error) when (error is SocketException or OperationCanceledException)
        {
            // Only a caller cancel is rethrown; a failed lookup or an expired deadline reports DNS
            // as unresolved for both families.
            ct.ThrowIfCancellationRequested();
            AddressCheck unavailable = new(null, "ip_unavailable");
            return new NetworkReport(false, unavailable, unavailable);
        }
        var v4 = CheckFamily(addresses, AddressFamily.InterNetwork, deadline.Token);
        var v6 = CheckFamily(addresses, AddressFamily.InterNetworkV6, deadline.Token);
        await Task.WhenAll(v4, v6);
        // The probes swallow their own failures, so without this a caller cancel would come back
        // as two ip_unverified results.
        ct.ThrowIfCancellationRequested();
        return new NetworkReport(addresses.Length > 0, await v4, await v6);
    }

    private static async Task<AddressCheck> CheckFamily(IPAddress[] addresses, AddressFamily family, CancellationToken ct)
    {
        var candidates = addresses.Where(ip => ip.AddressFamily == family).ToArray();
        if (candidates.Length == 0) return new AddressCheck(null, family == AddressFamily.InterNetwork ? "ipv4_unavailable" : "ipv6_unavailable");
        // The connect callback ignores the URL's host name and dials the resolved candidates of
        // this family on port 443, pinning the request to one IP family. Proxy and redirects are
        // off so the request stays there. The socket is disposed if the connect fails and is owned
        // by the stream if it succeeds.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false, Credentials = null, Proxy = null, UseProxy = false, ConnectTimeout = TimeSpan.FromSeconds(3), ConnectCallback = async (_, token) =>
        {
            var socket = new Socket(family, SocketType.Stream, ProtocolType.Tcp);
            try { await socket.ConnectAsync(candidates, 443, token); return new NetworkStream(socket, ownsSocket: true); } catch { socket.Dispose(); throw; }
        }};
        using var client = new HttpClient(handler, true) { Timeout = TimeSpan.FromSeconds(5) };
        // Sixteen random bytes give a 32-character lowercase hex nonce that the reply must echo
        // back exactly.
        string challenge = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var url = new UriBuilder(Observation) { Query = "challenge=" + challenge + "&attempt=1" };
        using var request = new HttpRequestMessage(HttpMethod.Get, url.Uri);
        request.Headers.TryAddWithoutValidation("Origin", "app://vpn-service.example");
        try
        {
            // Any send or read exception, including the shared deadline firing, ends as
            // ip_unverified.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is not (> 0 and <= 1024)) return new AddressCheck(null, "ip_unverified");
            return Validate(await response.Content.ReadAsByteArrayAsync(ct), challenge, family);
        }
        catch { return new AddressCheck(null, "ip_unverified"); }
    }

    /// <summary>
    /// Requires a JSON object with schemaVersion 1, the exact challenge, a family of 4 or 6
    /// matching the probed family, and an address. A non-string address, bad JSON or any mismatch
    /// gives ip_unverified.
    /// </summary>
    internal static AddressCheck Validate(byte[] bytes, string challenge, AddressFamily family)
    {
        AddressCheck failed = new(null, "ip_unverified");
        if (bytes.Length > 1024) return failed;
        try
        {
            using var json = JsonDocument.Parse(bytes);
            if (json.RootElement.ValueKind != JsonValueKind.Object || !json.RootElement.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out int version) || version != 1 || !json.RootElement.TryGetProperty("challenge", out var returned) || !returned.ValueEquals(challenge) || !json.RootElement.TryGetProperty("family", out var kind) || !kind.TryGetInt32(out int encodedFamily) || (encodedFamily != (family == AddressFamily.InterNetwork ? 4 : 6)) || !json.RootElement.TryGetProperty("address", out var value)) return failed;
            string text = value.GetString()!;
            if (!IPAddress.TryParse(text, out IPAddress? ip) || ip.AddressFamily != family || ip.IsIPv4MappedToIPv6 || text.Contains('%') || (encodedFamily == 4 && text != ip.ToString())) return failed;
            return new AddressCheck(ip.ToString(), null);
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException)
        {
            return failed;
        }
    }

    internal static async Task<EchoReport?> Echo(CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(Host, deadline.Token);
            // Takes the first resolved address, whatever its family.
            IPAddress? destination = addresses.FirstOrDefault();
            if (destination is null) return null;
            using var ping = new Ping();
            var replies = new List<double>();
            for (int attempt = 0; attempt < 6; attempt++)
            {
                PingReply reply = await ping.SendPingAsync(destination, TimeSpan.FromMilliseconds(800), null, null, deadline.Token);
                // Failed replies, or replies from another address, are not recorded and count as
                // lost.
                if (reply.Status == IPStatus.Success && destination.Equals(reply.Address)) replies.Add(reply.RoundtripTime);
            }
            if (replies.Count < 2) return null;
            // Jitter is the mean gap between consecutive times: 10, 14, 12 gives gaps of 4 and 2,
            // so jitter is 3.
            double jitter = replies.Zip(replies.Skip(1)).Average(pair => Math.Abs(pair.First - pair.Second));
            // With an even count the median is the upper middle value: sorted 10, 12, 14, 20 gives
            // 14. Loss is measured against all six attempts: four replies means 33.3.
            return new EchoReport(replies.Order().ElementAt(replies.Count / 2), jitter, 100.0 * (6 - replies.Count) / 6);
        }
        catch (Exception error) when (error is PingException or SocketException or OperationCanceledException or PlatformNotSupportedException)
        {
            // A caller cancel is rethrown; a deadline expiry mid-loop discards all replies and
            // returns null.
            ct.ThrowIfCancellationRequested();
            return null;
        }
    }
}
