/*
 * Stand-in for DradaTo.Core.exe, the tunnel engine. It brings up no tunnel: it prints the API
 * origins, answers the filter and release checks, and plays a session from the service's JSON
 * commands on stdin, writing the status lines the service reads on stdout.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DradaTo.Stubs;

static class Core
{
    static readonly string[] Regions = ["tokyo", "singapore", "los-angeles", "frankfurt", "london"];
    internal static async Task<int> Run(string[] args)
    {
        switch (args)
        {
            case ["--api-origins"]:
                // The mirror comes from DRADATO_API_MIRROR; the list is good for 15 minutes.
                var mirror = Environment.GetEnvironmentVariable("DRADATO_API_MIRROR") ?? "https://api.vpn-mirror.example/";
                Console.WriteLine(JsonSerializer.Serialize(new { until = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeMilliseconds(), origins = new[] { "https://api.vpn-service.example/", mirror } }));
                return 0;
            case ["--test-filter"]: return await LoopbackRoundTrip() ? 0 : 1;
            case ["--release-for-uninstall"]: return 0;
            case []: break;
            default: return 2;
        }
        while (Console.ReadLine() is { } line)
        {
            string action, region = "", accountId = "";
            try
            {
                using var command = JsonDocument.Parse(line);
                action = command.RootElement.GetProperty("action").GetString() ?? "";
                if (command.RootElement.TryGetProperty("region", out var r)) region = r.GetString() ?? "";
                if (command.RootElement.TryGetProperty("accountId", out var a)) accountId = a.GetString() ?? "";
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { Status("failed", "invalid_request"); continue; }
            switch (action)
            {
                case "connect" or "recover" when Array.IndexOf(Regions, region) >= 0 && accountId.Length > 0:
                    Status("connecting", "ok"); Status("connected", "ok"); break;
                case "connect" or "recover": Status("failed", "invalid_request"); break;
                case "disconnect": Status("disconnected", "ok"); return 0;
                default: Status("failed", "invalid_request"); break;
            }
        }
        return 0;
    }
    static void Status(string state, string code) { Console.WriteLine(JsonSerializer.Serialize(new { state, code })); Console.Out.Flush(); }
    /// <summary>
    /// Sends one byte through a loopback connection, the traffic a packet filter must let through.
    /// </summary>
    static async Task<bool> LoopbackRoundTrip()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        using var client = new TcpClient(); await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        await client.GetStream().WriteAsync(new byte[] { 42 });
        var buffer = new byte[1];
        return await server.GetStream().ReadAsync(buffer) == 1 && buffer[0] == 42;
    }
}
