/*
 * Checks three desktop rules without any network: failover in ApiEndpointPool behind a fake
 * HttpMessageHandler, dwell-time logging in ConnectionDiagnostics against a clock the test moves
 * by hand, and NetworkChecks.Validate on crafted observation replies. Origins records the host of
 * each request in order and answers with a status chosen by a callback. This lets a test see which
 * origins were tried and in what sequence.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Jaldatra.Desktop;

namespace DradaTo.Tests;

public class DesktopRulesTests
{
    sealed class Origins(Func<HttpRequestMessage, HttpStatusCode> answer) : HttpMessageHandler
    {
        public readonly List<string> Hosts = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            Hosts.Add(request.RequestUri!.Host);
            // Every answer carries an empty JSON object as its body.
            return Task.FromResult(new HttpResponseMessage(answer(request)) { RequestMessage = request, Content = new StringContent("{}") });
        }
    }
    sealed class Clock : TimeProvider
    {
        public long Ticks;
        /// <summary>
        /// With a frequency of 1000, one tick is one millisecond, so Ticks values read directly as
        /// milliseconds.
        /// </summary>
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Ticks;
    }

    [Fact]
    public async Task OnlyRepeatableRequestsMoveToTheMirror()
    {
        // The primary origin always answers 503 and every other host answers 200.
        var origins = new Origins(r => r.RequestUri!.Host == "api.vpn-service.example" ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK);
        var discovered = new VerifiedOrigins([new("https://api.vpn-service.example/"), new("https://eu.vpn-mirror.example/")], DateTimeOffset.UtcNow.AddMinutes(5));
        using var client = new HttpClient(new ApiEndpointPool(origins, _ => Task.FromResult(discovered))) { BaseAddress = new("https://api.vpn-service.example/") };
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("v1/nodes")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.PostAsync("v1/devices", new StringContent("{\"accountId\":\"a\"}", Encoding.UTF8, "application/json"))).StatusCode);
        // The GET fails on the primary, is retried on the mirror and succeeds; the POST is tried
        // once on the primary and its 503 comes back unchanged, which gives these three hosts.
        Assert.Equal(["api.vpn-service.example", "eu.vpn-mirror.example", "api.vpn-service.example"], origins.Hosts);
        // An absolute URL on a host outside the verified list is refused with code request.
        Assert.Equal("request", (await Assert.ThrowsAsync<ClientFailure>(() => client.GetAsync("https://other.example/v1/nodes"))).Code);
    }

    [Fact]
    public void DiagnosticsLogDwellTimesAndKeepTheirVocabulary()
    {
        var clock = new Clock(); var diagnostics = new ConnectionDiagnostics(clock);
        diagnostics.Observe("connecting", "ok"); clock.Ticks = 700;
        diagnostics.Observe("connecting", "ok"); clock.Ticks = 1200;
        diagnostics.Observe("connected", "secret-value");
        diagnostics.Operation("restore", TimeSpan.FromSeconds(1), "ok");
        diagnostics.Operation("service", TimeSpan.FromMilliseconds(42), "pipe_connect");
        // Only two entries appear, newest first. The connecting entry spans ticks 0 to 1200,
        // measured from its first observation rather than the repeat at 700, and the service
        // operation's pipe_connect is logged as response. The connected observation and the
        // successful restore add no entry.
        Assert.Equal([("service", 42L, "response"), ("connecting", 1200L, "ok")], diagnostics.NewestFirst.Select(e => (e.Stage, e.Milliseconds, e.Code)));
    }

    [Fact]
    public void ObservationMustEchoTheChallengeAndFamily()
    {
        var challenge = new string('a', 32);
        // Builds a version-1 JSON reply that echoes a challenge, an address family number and an
        // address.
        byte[] Reply(string c, int family, string address) => Encoding.UTF8.GetBytes($"{{\"schemaVersion\":1,\"challenge\":\"{c}\",\"family\":{family},\"address\":\"{address}\"}}");
        Assert.Equal("203.0.113.9", NetworkChecks.Validate(Reply(challenge, 4, "203.0.113.9"), challenge, AddressFamily.InterNetwork).Address);
        // A wrong challenge, an IPv4 address claimed as family 6, and an IPv4-mapped IPv6 address
        // all give ip_unverified.
        Assert.Equal("ip_unverified", NetworkChecks.Validate(Reply(new string('b', 32), 4, "203.0.113.9"), challenge, AddressFamily.InterNetwork).ToString());
        Assert.Equal("ip_unverified", NetworkChecks.Validate(Reply(challenge, 6, "203.0.113.9"), challenge, AddressFamily.InterNetworkV6).ToString());
        Assert.Equal("ip_unverified", NetworkChecks.Validate(Reply(challenge, 6, "::ffff:203.0.113.9"), challenge, AddressFamily.InterNetworkV6).ToString());
    }
}
