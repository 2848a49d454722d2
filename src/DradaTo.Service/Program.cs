/*
 * Runs a Windows service that answers one newline-terminated JSON command per connection on an
 * access-restricted named pipe, and exposes self-test and uninstall modes through single
 * command-line switches. Main routes a switch to ServiceChecks or TunnelSessions, and otherwise
 * hosts TunnelService. TunnelService starts the TunnelPipe.Run loop and owns the TunnelSessions
 * object that the loop shares. For each connection, TunnelPipe reads the request, resolves the
 * caller's SID, validates the JSON in Command and writes a Reply. Adapter and filter tests return
 * a marker code from Command, and Run then carries them out through ServiceChecks.TestNetwork.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace DradaTo.Service;

static class Program
{
    /// <summary>
    /// Each switch must be the only argument. Any other non-empty argument list returns 2, and no
    /// arguments runs the service.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args is ["--test-pipe"]) return await ServiceChecks.TestPipe();
        if (args is ["--test-driver"]) return ServiceChecks.TestDriver();
        // Release runs only as LocalSystem (otherwise exit 5) and only while the service is
        // stopped (otherwise exit 1). If the controller lookup throws with the one native error
        // code matched below, release goes ahead as well.
        if (args is ["--release-for-uninstall"])
        {
            using var self = WindowsIdentity.GetCurrent();
            if (!self.IsSystem) return 5;
            try
            {
                using ServiceController service = new("DradaToService");
                if (service.Status != ServiceControllerStatus.Stopped) return 1;
            }
            catch (InvalidOperationException e) when (e.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 1060 }) { }
            // Any exception during release is turned into exit code 1 rather than escaping Main.
            try { return await TunnelSessions.ReleaseForUninstall() ? 0 : 1; }
            catch (Exception) { return 1; }
        }
        if (args.Length != 0) return 2;
        ServiceBase.Run(new TunnelService());
        return 0;
    }
}

/// <summary>
/// State and Code are always written to the client; Region is serialized only when it is not null.
/// </summary>
sealed record Reply(string State, string Code, string? Region = null);
/// <summary>
/// Bundles the caller's SID with the connect credentials and region that Command has validated.
/// </summary>
sealed record SessionOwner(string Owner, string AccountId, string DeviceId, string SessionToken, string Region);

/// <summary>
/// Owns the cancellation source and session state shared between the pipe loop and the service
/// control callbacks.
/// </summary>
sealed class TunnelService : ServiceBase
{
    readonly CancellationTokenSource stopping = new();
    Task? server;
    TunnelSessions? sessions;
    internal TunnelService()
    {
        ServiceName = "DradaToService";
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        // The sessions object is built here and handed to the pipe loop, so status, connect and
        // disconnect all act on the same instance.
        sessions = new(true);
        // The Run task is kept but not awaited, so OnStart returns while the loop keeps accepting
        // connections.
        server = TunnelPipe.Run(TunnelPipe.CreateServer(TunnelPipe.Name), stopping.Token, null, sessions);
    }

    /// <summary>
    /// On system shutdown, the loop is cancelled and sessions are detached without waiting for the
    /// server task, unlike OnStop.
    /// </summary>
    protected override void OnShutdown()
    {
        stopping.Cancel();
        sessions?.Detach();
    }

    protected override void OnStop()
    {
        stopping.Cancel();
        // Waiting for the loop first ensures no new command reaches the sessions while Shutdown
        // tears them down.
        server?.GetAwaiter().GetResult();
        if (sessions is not null)
        {
            // Asks the service control manager for 75 seconds (75000 ms) of extra stop time before
            // the cleanup that may block.
            RequestAdditionalTime((int)TimeSpan.FromSeconds(75).TotalMilliseconds);
            try { sessions.Shutdown().GetAwaiter().GetResult(); }
            catch (Exception)
            {
                // A failed cleanup is only recorded in the event log; if logging also fails with
                // one of these errors, it is ignored and the stop still completes.
                try { EventLog.WriteEntry("Local tunnel cleanup requires administrative recovery.", EventLogEntryType.Error); }
                catch (Exception logError) when (logError is System.ComponentModel.Win32Exception or InvalidOperationException or System.Security.SecurityException) { }
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) stopping.Dispose();
        base.Dispose(disposing);
    }
}

static class ServiceChecks
{
    /// <summary>
    /// Maps a check code to the Stopwatch timestamp of its last start. Each code has its own limit.
    /// </summary>
    static readonly Dictionary<string, long> LastTest = [];

    /// <summary>
    /// Runs the adapter or filter self-test executable and maps its outcome to a code such as
    /// "adapter_verified", "adapter_test_failed" or "adapter_test_unavailable".
    /// </summary>
    internal static async Task<string> TestNetwork(string check, CancellationToken token)
    {
        var now = Stopwatch.GetTimestamp();
        // The timestamp is stored before the child starts, so a failed or cancelled run also
        // blocks the same check for one minute.
        if (LastTest.TryGetValue(check, out var last) && Stopwatch.GetElapsedTime(last, now) < TimeSpan.FromMinutes(1)) return "test_rate_limited";
        LastTest[check] = now;

        bool adapter = check == "test_adapter";
        var prefix = adapter ? "adapter" : "filter";
        var executable = adapter ? "DradaTo.AdapterTest.exe" : "DradaTo.Core.exe";
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, executable))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardError = true,
            RedirectStandardOutput = true
        };
        info.ArgumentList.Add(adapter ? "--test-adapter" : "--test-filter");

        try
        {
            using var child = Process.Start(info);
            if (child is null) return prefix + "_test_failed";
            // Both streams are drained at once so the child cannot block on a full output pipe;
            // the text is discarded and only the exit code counts.
            var stdout = child.StandardOutput.ReadToEndAsync();
            var stderr = child.StandardError.ReadToEndAsync();
            // If the token fires, the finally block kills the whole process tree. The cancellation
            // then reaches Run, which drops the connection without writing a reply.
            try { await child.WaitForExitAsync(token); }
            finally
            {
                if (!child.HasExited) child.Kill(true);
                await Task.WhenAll(stdout, stderr);
            }

            return prefix + (child.ExitCode == 0 ? "_verified" : "_test_failed");
        }
        catch (System.ComponentModel.Win32Exception) { return prefix + "_test_unavailable"; }
        catch (IOException) { return prefix + "_test_failed"; }
    }

    internal static int TestDriver()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "wintun.dll");
        // Opening with FileShare.Read blocks other writers while the file is hashed and loaded,
        // because the stream stays open until the method returns.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // A process that is not x64, or a hash mismatch with the embedded uppercase hex digest,
        // returns 1 before anything is loaded.
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            Convert.ToHexString(SHA256.HashData(stream)) != "E5DA8447DC2C320EDC0FC52FA01885C103DE8C118481F683643CACC3220DAFCE")
            return 1;
        var library = NativeLibrary.Load(path, typeof(Program).Assembly, DllImportSearchPath.System32);
        try
        {
            // GetExport throws when an export is missing, so a missing entry point ends the check
            // with an exception rather than exit code 1.
            foreach (var export in new[]{"WintunCreateAdapter","WintunCloseAdapter","WintunGetAdapterLUID","WintunStartSession","WintunEndSession","WintunGetReadWaitEvent","WintunReceivePacket","WintunReleaseReceivePacket","WintunAllocateSendPacket","WintunSendPacket"})
                NativeLibrary.GetExport(library, export);
        }
        finally { NativeLibrary.Free(library); }
        Console.WriteLine("Verified Wintun 0.14.1 x64 binary and packet I/O exports.");
        return 0;
    }

    /// <summary>
    /// Starts a private server loop and sends seven fixed requests. Each one must return the
    /// expected code with state "disconnected", otherwise it throws.
    /// </summary>
    internal static async Task<int> TestPipe()
    {
        // A random name keeps the test server clear of the service's own pipe, since servers are
        // created with FirstPipeInstance.
        var pipeName = "DradaTo.Test." + Guid.NewGuid().ToString("N");
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // No sessions object is passed, so Run builds its own with the false flag instead of
        // sharing the service's instance.
        var server = TunnelPipe.Run(TunnelPipe.CreateServer(pipeName), stop.Token, static e => Console.Error.WriteLine(e));
        try
        {
            (string Request, string Expected)[] tests =
            [
                ("{\"version\":1,\"command\":\"status\"}", "ok"),
                ("{\"version\":1,\"command\":\"connect\",\"region\":\"tokyo\"}", "core_unpaired"),
                ("{\"version\":1,\"command\":\"connect\",\"region\":\"invalid\"}", "invalid_request"),
                ("{\"version\":1,\"command\":\"disconnect\"}", "ok"),
                ("{\"version\":1,\"command\":\"status\",\"command\":\"disconnect\"}", "invalid_request"),
                ("{}", "invalid_request"),
                (new string('x', 1100), "invalid_request")
            ];
            // Each request uses a new connection because the server handles one request per
            // connection and then waits for the client to close.
            foreach (var item in tests)
            {
                // Identification level is enough for the server to read the client's SID in
                // CallerSid.
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
                await client.ConnectAsync(stop.Token);
                await client.WriteAsync(System.Text.Encoding.UTF8.GetBytes(item.Request + "\n"), stop.Token);
                using var reader = new StreamReader(client);
                var response = await reader.ReadLineAsync(stop.Token) ?? throw new EndOfStreamException("No service reply for " + item.Expected);
                using var document = JsonDocument.Parse(response);
                if (document.RootElement.GetProperty("code").GetString() != item.Expected ||
                    document.RootElement.GetProperty("state").GetString() != "disconnected") throw new InvalidDataException("Unexpected service response: " + response);
            }
        }
        finally
        {
            await stop.CancelAsync();
            await server;
        }
        Console.WriteLine("7 IPC checks passed for the Windows interactive SID at Identification level.");
        return 0;
    }
}

static class TunnelPipe
{
    internal const string Name = "DradaTo.Service.v1";
    /// <summary>
    /// Caps both the pipe buffers and the request buffer. A 1100-byte request fills the buffer
    /// without a newline and gets "invalid_request".
    /// </summary>
    const int MaximumRequest = 1024;

    internal static NamedPipeServerStream CreateServer(string name)
    {
        PipeSecurity acl = new();
        void Rule(WellKnownSidType type, PipeAccessRights rights, AccessControlType access) =>
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(type, null), rights, access));
        // Blocks inherited entries, so only the rules added below apply.
        acl.SetAccessRuleProtection(true, false);
        // The deny rule is added before the allow rules, so a caller whose token carries the
        // network SID is refused even if it is also interactive.
        Rule(WellKnownSidType.NetworkSid, PipeAccessRights.FullControl, AccessControlType.Deny);
        Rule(WellKnownSidType.LocalSystemSid, PipeAccessRights.FullControl, AccessControlType.Allow);
        Rule(WellKnownSidType.InteractiveSid, PipeAccessRights.ReadData | PipeAccessRights.WriteData |
            PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
            PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow);
        // Only one instance may exist, so connections are served strictly one after another.
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, MaximumRequest, MaximumRequest, acl);
    }

    /// <summary>
    /// Loops until stop is cancelled: accept a client, read up to one line, reply, wait for the
    /// client to close, then disconnect.
    /// </summary>
    internal static async Task Run(NamedPipeServerStream pipe, CancellationToken stop, Action<Exception>? diagnostic = null,
        TunnelSessions? sessions = null)
    {
        // Without a supplied sessions object, a fresh one is built with the false flag.
        sessions ??= new(false);
        using (pipe)
        {
        while (!stop.IsCancellationRequested)
        {
            var accepted = false;
            // Cancellation ends the current connection silently. Pipe I/O and access errors go to
            // the optional diagnostic callback, and the loop continues with the next client.
            try
            {
                await pipe.WaitForConnectionAsync(stop);
                accepted = true;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // A single 3-second budget covers reading, writing the reply and waiting for the
                // client to close.
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                var buffer = new byte[MaximumRequest];
                var used = 0;
                var reply = new Reply("disconnected", "invalid_request");
                while (used < buffer.Length)
                {
                    var count = await pipe.ReadAsync(buffer.AsMemory(used), timeout.Token);
                    if (count == 0) break;
                    // The newline search covers only the bytes just read, but the returned index
                    // is absolute. For example, 10 bytes held and 5 new bytes with a newline third
                    // gives end = 12.
                    int end = Array.IndexOf(buffer, (byte)'\n', used, count);
                    used += count;
                    if (end >= 0)
                    {
                        var sid = CallerSid(pipe);
                        // Only bytes before the newline are parsed; anything after it in the same
                        // read is ignored.
                        reply = sid is null ? new("disconnected", "unauthorized")
                            : Command(buffer.AsMemory(0, end), sid, sessions);
                        // Any other code is final. The two test markers instead trigger the actual
                        // network test.
                        if (reply.Code is not ("test_adapter" or "test_filter")) break;
                        // CancelAfter resets the deadline, giving the test 25 seconds from this
                        // point.
                        timeout.CancelAfter(TimeSpan.FromSeconds(25));
                        reply = new Reply("disconnected", await ServiceChecks.TestNetwork(reply.Code, timeout.Token));
                        break;
                    }
                }
                // Wiping the buffer keeps the request bytes, including any session token, from
                // staying in memory.
                Array.Clear(buffer);
                var response = reply.Region is null
                    ? JsonSerializer.SerializeToUtf8Bytes(new { version = 1, state = reply.State, code = reply.Code })
                    : JsonSerializer.SerializeToUtf8Bytes(new { version = 1, state = reply.State, code = reply.Code, region = reply.Region });
                await pipe.WriteAsync(response, timeout.Token);
                await pipe.WriteAsync("\n"u8.ToArray(), timeout.Token);
                // Reads and discards input until the client closes the pipe or the timeout cancels
                // the wait.
                while (await pipe.ReadAsync(buffer, timeout.Token) > 0) { }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { diagnostic?.Invoke(e); }
            finally { if (accepted) try { pipe.Disconnect(); } catch (IOException) { } }
        }
        }
    }

    [DllImport("advapi32.dll", SetLastError = true), DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern bool OpenThreadToken(IntPtr thread, uint access, bool openAsSelf, out SafeAccessTokenHandle token);

    /// <summary>
    /// Returns the client's SID string, or null when its token cannot be opened.
    /// </summary>
    static string? CallerSid(NamedPipeServerStream pipe)
    {
        SafeAccessTokenHandle? token = null;
        try
        {
            // While impersonating the client, opens the thread's token with openAsSelf set to
            // true. Any failure leaves the token null or invalid.
            pipe.RunAsClient(new PipeStreamImpersonationWorker(() => OpenThreadToken(unchecked((nint)(-2)), 0x8, true, out token)));
            if (token is null || token.IsInvalid) return null;
            using WindowsIdentity identity = new(token.DangerousGetHandle());
            return identity.User?.Value;
        }
        finally { token?.Dispose(); }
    }

    /// <summary>
    /// Region matching is exact and case-sensitive, so "Tokyo" is rejected.
    /// </summary>
    static readonly string[] Regions = ["tokyo", "singapore", "los-angeles", "frankfurt", "london"];

    /// <summary>
    /// Accepts only a flat object with unique, correctly typed keys and "version" equal to 1. The
    /// number of keys present then selects the command.
    /// </summary>
    internal static Reply Command(ReadOnlyMemory<byte> bytes, string sid, TunnelSessions sessions)
    {
        var invalid = new Reply("disconnected", "invalid_request");
        try
        {
            // MaxDepth 2 makes deeper nesting throw JsonException, which is turned into
            // "invalid_request".
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 2 });
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object) return invalid;
            HashSet<string> names = new(StringComparer.Ordinal);
            string? command = null, region = null, accountId = null, deviceId = null, sessionToken = null;
            foreach (var property in root.EnumerateObject())
            {
                // A duplicate key fails here, so {"command":"status","command":"disconnect"} is
                // rejected.
                if (!names.Add(property.Name)) return invalid;
                switch (property.Name)
                {
                    // A when clause that fails falls through to the default case, so a version of
                    // 2 or a numeric command returns "invalid_request".
                    case "version" when property.Value.ValueKind is JsonValueKind.Number && property.Value.TryGetInt32(out var version) && version == 1: break;
                    case "command" when property.Value.ValueKind is JsonValueKind.String: command = property.Value.GetString(); break;
                    case "region" when property.Value.ValueKind is JsonValueKind.String: region = property.Value.GetString(); break;
                    case "accountId" when property.Value.ValueKind is JsonValueKind.String: accountId = property.Value.GetString(); break;
                    case "deviceId" when property.Value.ValueKind is JsonValueKind.String: deviceId = property.Value.GetString(); break;
                    case "sessionToken" when property.Value.ValueKind is JsonValueKind.String: sessionToken = property.Value.GetString(); break;
                    default: return invalid;
                }
            }
            if (!names.Contains("version")) return invalid;
            // Counts include "version". For example, version plus command plus region is 3 and
            // returns "core_unpaired", while 6 requires all six keys. A non-null region is
            // guaranteed by the match against Regions.
            return command switch
            {
            "status" when names.Count is 2 => sessions.Status(sid),
            "disconnect" when names.Count is 2 => sessions.Disconnect(sid),
            "test-adapter" when names.Count is 2 && sessions.CanDiagnose() => new("disconnected", "test_adapter"),
            "test-filter" when names.Count is 2 && sessions.CanDiagnose() => new("disconnected", "test_filter"),
            "connect" when names.Count is 3 && Array.IndexOf(Regions, region) >= 0 => new("disconnected", "core_unpaired"),
            "connect" when names.Count is 6 && Array.IndexOf(Regions, region) >= 0 && accountId is { Length: > 0 and <= 100 } &&
                deviceId is { Length: > 0 and <= 100 } && sessionToken is { Length: > 0 and <= 512 } => sessions.Connect(new(sid, accountId, deviceId, sessionToken, region!)),
            _ => invalid
            };
        }
        catch (JsonException) { return invalid; }
    }
}
