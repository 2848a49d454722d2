/*
 * Drives the tunnel service's command handling the way the desktop does. Send builds a request
 * with the desktop's TunnelService.Request, strips its trailing newline and passes the bytes, a
 * caller SID and a shared TunnelSessions to TunnelPipe.Command. Until polls a status every 100 ms,
 * up to 100 times, and returns the last status whether or not the state was reached, so a timeout
 * shows up in the following assertion.
 */
using DradaTo.Service;
using Jaldatra.Desktop;

namespace DradaTo.Tests;

public class ServiceTests
{
    const string Sid = "S-1-5-21-1000";
    /// <summary>
    /// Setting a device id makes the account count as paired; clearing it later makes connect
    /// invalid.
    /// </summary>
    static readonly LocalAccount Account = LocalAccount.New() with { DeviceId = "device-1" };
    static Reply Send(TunnelSessions sessions, string command, string? region = null, LocalAccount? account = null, string sid = Sid)
    {
        var request = Jaldatra.Desktop.TunnelService.Request(command, region, account);
        // Requests are newline-terminated, and Command takes the body without the terminator.
        Assert.Equal((byte)'\n', request[^1]);
        return TunnelPipe.Command(request.AsMemory(0, request.Length - 1), sid, sessions);
    }
    static async Task<Reply> Until(Func<Reply> status, string state)
    {
        for (var i = 0; i < 100 && status().State != state; i++) await Task.Delay(100);
        return status();
    }

    [Fact]
    public async Task ServiceAcceptsTheRequestsTheDesktopBuilds()
    {
        var sessions = new TunnelSessions(false);
        Assert.Equal(new Reply("disconnected", "ok"), Send(sessions, "status"));
        Assert.Equal(new Reply("connecting", "ok"), Send(sessions, "connect", "tokyo", Account));
        await Until(() => sessions.Status(Sid), "connected");
        Assert.Equal(new Reply("disconnecting", "ok"), Send(sessions, "disconnect"));
        Assert.Equal(new Reply("disconnected", "ok"), await Until(() => sessions.Status(Sid), "disconnected"));
    }

    [Fact]
    public void ServiceRejectsMalformedOrUnpairedConnects()
    {
        var sessions = new TunnelSessions(false);
        Assert.Equal("core_unpaired", Send(sessions, "connect", "tokyo").Code);
        // A capitalised region name is rejected.
        Assert.Equal("invalid_request", Send(sessions, "connect", "Tokyo", Account).Code);
        Assert.Equal("invalid_request", Send(sessions, "connect", "london", Account with { DeviceId = null }).Code);
        // A duplicated command key and an unknown version are both rejected.
        Assert.Equal("invalid_request", TunnelPipe.Command("{\"version\":1,\"command\":\"status\",\"command\":\"disconnect\"}"u8.ToArray(), Sid, sessions).Code);
        Assert.Equal("invalid_request", TunnelPipe.Command("{\"version\":2,\"command\":\"status\"}"u8.ToArray(), Sid, sessions).Code);
    }

    [Fact]
    public async Task SessionRunsThroughTheCoreAndBelongsToItsOwner()
    {
        var sessions = new TunnelSessions(false);
        sessions.Connect(new SessionOwner(Sid, "account", "device", "session", "singapore"));
        Assert.Equal(new Reply("connected", "ok", "singapore"), await Until(() => sessions.Status(Sid), "connected"));
        // A different SID is told busy and cannot disconnect someone else's session, and diagnosis
        // is blocked while a session is live.
        Assert.Equal(new Reply("disconnected", "busy"), sessions.Status("S-1-5-21-2000"));
        Assert.Equal(new Reply("disconnected", "busy"), sessions.Disconnect("S-1-5-21-2000"));
        Assert.False(sessions.CanDiagnose());
        sessions.Disconnect(Sid);
        await Until(() => sessions.Status("S-1-5-21-2000"), "disconnected");
        // CanDiagnose can turn true after the status already reads disconnected, so it gets its
        // own poll of up to five seconds.
        for (var i = 0; i < 50 && !sessions.CanDiagnose(); i++) await Task.Delay(100);
        Assert.Equal(new Reply("disconnected", "ok"), sessions.Status("S-1-5-21-2000"));
        Assert.True(sessions.CanDiagnose());
    }
}
