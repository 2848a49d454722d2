/*
 * Sends one JSON command to the local service over a named pipe and returns its parsed reply. Call
 * connects, then compares the pipe server's process id with the id the service control manager
 * reports for the running service, writes the request line, reads the reply line, and
 * deserializes the text into ServiceReply. A failed connect, a pid mismatch, an oversized reply or
 * a null parse comes back as an "error" reply instead of throwing.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Jaldatra.Desktop;

public sealed record ServiceReply(string State, string Code, string? Region = null) {
  public bool RevocationPending => Code == "revocation_pending";
  public bool CanStart => State == "disconnected" && !RevocationPending;
  internal bool DisconnectConfirmed => State == "disconnected" && Code == "ok";
  /// <summary>
  /// True while the service is still stopping, or when it reports disconnected but has a revocation
  /// pending.
  /// </summary>
  internal bool AwaitingDisconnect => (State, Code) is ("disconnecting", "ok") or ("disconnected", "revocation_pending");
}

internal static class TunnelService {
  private const string Name = "DradaToService";
  private const string Pipe = "DradaTo.Service.v1";
  [DllImport("kernel32.dll")]
  private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
  /// <summary>
  /// Releases scheduler handles with CloseServiceHandle; a failed open returns zero, so IsInvalid
  /// catches it.
  /// </summary>
  private sealed class ServiceHandle : SafeHandleZeroOrMinusOneIsInvalid {
    public ServiceHandle() : base(true) { }

    protected override bool ReleaseHandle() => CloseServiceHandle(handle);
  }
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
  private static extern ServiceHandle OpenSCManager(string? server, string? db, uint access);
  [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
  private static extern ServiceHandle OpenService(ServiceHandle manager, string name, uint access);
  [DllImport("advapi32.dll")]
  private static extern bool CloseServiceHandle(nint handle);
  /// <summary>
  /// Field order must match SERVICE_STATUS_PROCESS, since QueryServiceStatusEx fills it in place.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private struct ServiceStatus {
    public uint Type;
    public uint CurrentState;
    public uint ControlsAccepted;
    public uint Win32Exit;
    public uint ServiceExit;
    public uint Checkpoint;
    public uint WaitHint;
    public uint ProcessId;
    public uint Flags;
  }
  [DllImport("advapi32.dll")]
  private static extern bool QueryServiceStatusEx(ServiceHandle service, int level, out ServiceStatus status, int size, out int needed);

  public static async Task<ServiceReply> Call(string command, string? region = null, LocalAccount? account = null) {
    // One token bounds connect, write and read together: 37 seconds for disconnect, 15 for every
    // other command.
    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(command == "disconnect" ? 37 : 15));
    using var pipe = new NamedPipeClientStream(".", Pipe, PipeDirection.InOut,
      PipeOptions.Asynchronous,
      TokenImpersonationLevel.Impersonation);
    try {
      await pipe.ConnectAsync(TimeSpan.FromSeconds(3), cts.Token);
    } catch (Exception) {
      return new ServiceReply("error", "pipe_connect");
    }
    // If the service is stopped or its status query fails, ServicePid gives 0, so the check fails
    // and the request is never sent.
    if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid) || pid != ServicePid())
      return new ServiceReply("error", "pipe_untrusted");
    byte[] bytes = Request(command, region, account);
    await pipe.WriteAsync(bytes, cts.Token);
    // A 10 MiB reply buffer.
    var buffer = new byte[10 * 1024 * 1024];
    int count = 0;
    while (true) {
      int read = await pipe.ReadAsync(buffer.AsMemory(count), cts.Token);
      // Zero bytes means the server closed its end; the reply line ends with a newline.
      if (read == 0) break;
      count += read;
      if (buffer.AsSpan(count - read, read).Contains((byte)'\n')) break;
      // A reply that fills the buffer exactly is rejected, since whether more data follows can't
      // be told.
      if (count == buffer.Length) return new ServiceReply("error", "too_large");
    }
    return JsonSerializer.Deserialize<ServiceReply>(Encoding.UTF8.GetString(buffer, 0, count), Options.Json)
           ?? new ServiceReply("error", "invalid_reply");
  }
  /// <summary>
  /// One JSON object and a newline: version and command, and for connect the region and, once an
  /// account is given, its id, device id and session token.
  /// </summary>
  internal static byte[] Request(string command, string? region, LocalAccount? account) {
    var request = new Dictionary<string, object?> { ["version"] = 1, ["command"] = command };
    if (command == "connect") request["region"] = region;
    if (command == "connect" && account is not null) {
      request["accountId"] = account.AccountId; request["deviceId"] = account.DeviceId; request["sessionToken"] = account.SessionToken;
    }
    return [.. JsonSerializer.SerializeToUtf8Bytes(request), (byte)'\n'];
  }
  private static uint ServicePid() {
    // 0x0001 is SC_MANAGER_CONNECT and 0x0004 is SERVICE_QUERY_STATUS, the least access a status
    // query needs.
    using var manager = OpenSCManager(null, null, 0x0001);
    if (manager.IsInvalid) return 0;
    using var service = OpenService(manager, Name, 0x0004);
    if (service.IsInvalid ||
        !QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(), out _))
      return 0;
    // Level 0 asks for SERVICE_STATUS_PROCESS, and state 4 means SERVICE_RUNNING; any other state
    // gives 0.
    return status.CurrentState == 4 ? status.ProcessId : 0;
  }
}
