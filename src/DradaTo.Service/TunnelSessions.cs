/*
 * Tracks at most one tunnel owner at a time and, when persistent, stores that owner's credentials
 * in a file encrypted for the current user, so a restarted service knows a session may still hold
 * the tunnel. Connect replaces the record through a single rename and then launches the core
 * helper, sending it one JSON command line. Observe reads the helper's JSON status lines, filters
 * them and updates the shared status, and clears the owner and record only after a terminal
 * disconnect other than revocation_pending. Disconnect uses the running helper or launches one in
 * recover mode, and Shutdown waits for the watcher. One lock guards all shared fields.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DradaTo.Service;

internal sealed class TunnelSessions
{
    /// <summary>
    /// Web defaults give camelCase names, which shape both the commands written and the replies
    /// parsed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly object gate = new();
    /// <summary>
    /// Null for a non-persistent instance, which then never reads or writes a record.
    /// </summary>
    private readonly string? record;
    private SessionOwner? owner;
    private Process? child;
    private Reply status = new("disconnected", "ok");
    /// <summary>
    /// Set once a disconnect command has reached the current helper, so repeated Disconnect calls
    /// do not resend it. StartCore resets it.
    /// </summary>
    private bool stopRequested;
    private Task? watcher;
    /// <summary>
    /// Set when a record exists but cannot be read or decrypted. Connect and Disconnect then only
    /// return the failure, and CanDiagnose refuses.
    /// </summary>
    private bool unknownOwner;
    internal TunnelSessions(bool persistent = false)
    {
        if (!persistent) return;
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DradaTo");
        Directory.CreateDirectory(root);
        record = Path.Combine(root, "session-owner.dpapi");
        try
        {
            var protectedBytes = File.ReadAllBytes(record);
            var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            try { owner = JsonSerializer.Deserialize<SessionOwner>(bytes, Json) ?? throw new JsonException(); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            // A readable record means an earlier session may still hold the tunnel, so status
            // stays failed until a Disconnect recovers it.
            status = new("failed", "session_recovery_required");
        }
        catch (FileNotFoundException) { }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            unknownOwner = true;
            status = new("failed", "journal_unavailable");
        }
    }
    internal Reply Status(string? sid)
    {
        // A caller whose sid differs from the recorded owner only sees busy, never the owner's
        // status.
        lock (gate) return owner is not null && owner.Owner != sid ? new("disconnected", "busy") : status;
    }
    internal bool CanDiagnose()
    {
        lock (gate) return owner is null && !unknownOwner;
    }
    internal Reply Connect(SessionOwner credentials)
    {
        lock (gate)
        {
            if (unknownOwner) return status;
            if (owner is not null)
            {
                // A repeat connect must match owner, device and account. Any difference answers
                // busy and leaves the session untouched.
                if (owner.Owner != credentials.Owner || owner.DeviceId != credentials.DeviceId || owner.AccountId != credentials.AccountId)
                    return new("disconnected", "busy");
                // A matching owner gets the current status and no new helper. A pending revocation
                // becomes disconnect_required.
                return status.Code == "revocation_pending" ? new("failed", "disconnect_required") : status;
            }
            // The catch below does not clear this, so a failed write or launch keeps the owner in
            // memory with status core_unavailable.
            owner = credentials;
            try
            {
                if (record is not null)
                {
                    var payload = JsonSerializer.SerializeToUtf8Bytes(owner, Json);
                    try
                    {
                        // The record is written to a side file with write-through and then swapped
                        // in by one rename, instead of being rewritten in place.
                        using var stream = new FileStream(record + ".new", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
                        stream.Write(ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser));
                        stream.Flush(true);
                    }
                    finally { CryptographicOperations.ZeroMemory(payload); }
                    // These are the Win32 MOVEFILE_REPLACE_EXISTING and MOVEFILE_WRITE_THROUGH
                    // flag values.
                    const uint replaceExisting = 1, writeThrough = 8;
                    if (!MoveFileEx(record + ".new", record, replaceExisting | writeThrough))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                StartCore("connect");
                return status;
            }
            catch (Exception exception) when (exception is IOException or Win32Exception or UnauthorizedAccessException or CryptographicException)
            {
                return status = new("failed", "core_unavailable");
            }
        }
    }
    internal Reply Disconnect(string? sid)
    {
        lock (gate)
        {
            if (unknownOwner) return status;
            if (owner is null) return status = new("disconnected", "ok");
            // A null sid, as passed by Shutdown, skips the ownership check.
            if (sid is not null && owner.Owner != sid) return new("disconnected", "busy");
            try
            {
                // After a restart no helper exists. StartCore sends recover with the stored
                // credentials before the disconnect below, so status moves from
                // session_recovery_required to disconnecting.
                if (child is null) StartCore("recover");
                if (!stopRequested)
                {
                    WriteCommand(child!, new { action = "disconnect" });
                    stopRequested = true;
                    status = new("disconnecting", "ok");
                }
            }
            catch (Exception exception) when (exception is IOException or Win32Exception or UnauthorizedAccessException or InvalidOperationException)
            {
                // Owner and record remain, so a later Disconnect can retry.
                status = new("failed", "protection_cleanup_failed");
            }
            return status;
        }
    }
    internal void Detach()
    {
        lock (gate)
        {
            // Only the helper's input is closed. No disconnect is sent and the owner record is
            // kept.
            child?.StandardInput.Close();
        }
    }
    /// <summary>
    /// Returns true only if the helper's release run exits with code 0 within 20 seconds. Errors
    /// from the follow-up shutdown of a recorded session are swallowed and do not change the
    /// result.
    /// </summary>
    internal static async Task<bool> ReleaseForUninstall()
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DradaTo.Core.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = AppContext.BaseDirectory
        };
        startInfo.ArgumentList.Add("--release-for-uninstall");
        using var core = Process.Start(startInfo);
        if (core is null) return false;
        using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            try { await core.WaitForExitAsync(deadline.Token); }
            catch (OperationCanceledException) { if (!core.HasExited) core.Kill(); return false; }
        }
        if (core.ExitCode != 0) return false;
        try { var sessions = new TunnelSessions(true); if (!sessions.unknownOwner) await sessions.Shutdown(); }
        catch (Exception exception) when (exception is InvalidOperationException or TimeoutException or IOException or UnauthorizedAccessException or CryptographicException) { }
        return true;
    }
    internal async Task Shutdown()
    {
        Task? active;
        // Disconnect takes the same lock again, which a Monitor allows on one thread. The watcher
        // is captured here but awaited outside the lock, because Observe needs the lock to finish.
        lock (gate) { Disconnect(null); active = watcher; }
        // WaitAsync throws TimeoutException after 70 seconds. ReleaseForUninstall catches it.
        if (active is not null) await active.WaitAsync(TimeSpan.FromSeconds(70));
        lock (gate)
        {
            // Record equality compares every property, so only an exact
            // disconnected/revocation_pending status with no region counts as a finished cleanup
            // while an owner remains.
            if (owner is not null &&
                status == new Reply("disconnected", "revocation_pending")) return;
            if (owner is not null || unknownOwner) throw new InvalidOperationException("Tunnel cleanup requires recovery.");
        }
    }
    private void StartCore(string action)
    {
        var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DradaTo.Core.exe"))
        {
            WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = new UTF8Encoding(false)
        }) ?? throw new IOException("Core launch failed.");
        // Setting child first makes this process current for Observe's identity checks, so output
        // from any replaced helper is ignored from here on.
        child = process;
        stopRequested = false;
        status = action == "connect" ? new("connecting", "ok") : new("failed", "session_recovery_required");
        var credentials = owner!;
        watcher = Observe(process);
        WriteCommand(process, new
        {
            action,
            owner = credentials.Owner,
            accountId = credentials.AccountId,
            deviceId = credentials.DeviceId,
            sessionToken = credentials.SessionToken,
            region = credentials.Region
        });
    }
    private static void WriteCommand(Process process, object request)
    {
        // The helper protocol is one JSON object per line, flushed at once.
        process.StandardInput.WriteLine(JsonSerializer.Serialize(request, Json));
        process.StandardInput.Flush();
    }
    [DllImport("kernel32.dll", EntryPoint = "MoveFileExW", SetLastError = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool MoveFileEx(string source, string target, uint flags);
    private async Task Observe(Process p)
    {
        Reply? terminal = null;
        // Standard error is drained and discarded so the helper cannot stall on a full pipe.
        var errorCopy = p.StandardError.BaseStream.CopyToAsync(Stream.Null);
        Exception? failure = null;
        try
        {
            while (await p.StandardOutput.ReadLineAsync() is { } line)
            {
                try
                {
                    var reply = JsonSerializer.Deserialize<Reply>(line, Json);
                    // Unknown states and empty codes are skipped without changing status, as are
                    // codes longer than 80 characters or containing characters other than ASCII
                    // letters, digits and underscore.
                    if (reply is null ||
                        reply.State is not ("connecting" or "verifying" or "connected" or "failed" or "blocked" or "disconnected") ||
                        string.IsNullOrEmpty(reply.Code) ||
                        reply.Code.Length > 80 ||
                        !reply.Code.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')) continue;
                    lock (gate)
                    {
                        if (!ReferenceEquals(child, p)) continue;
                        reply = reply with
                        {
                            Region = reply.State == "connected" && reply.Code == "ok" ? owner?.Region : null
                        };
                        // Only the last line counts, so a disconnected reply followed by any other
                        // reply no longer counts as terminal.
                        terminal = reply.State == "disconnected" ? reply : null;
                        // Cleanup failure must remain its specific, retryable
                        // diagnostic even if the process exits afterward.
                        if (status.State != "disconnecting" || terminal is not null ||
                            reply.Code == "protection_cleanup_failed")
                            status = reply;
                    }
                }
                catch (Exception exception) when (exception is IOException or JsonException or InvalidOperationException) { }
            }
        }
        catch (Exception exception) { failure = exception; }
        p.StandardInput.Close();
        await p.WaitForExitAsync();
        await errorCopy;
        lock (gate)
        {
            if (!ReferenceEquals(child, p)) return;
            child = null;
            // For a final disconnected/ok, the record is deleted and the owner cleared. For
            // disconnected/revocation_pending, both are kept. With no terminal line, status
            // becomes session_recovery_required.
            if (terminal is not null && terminal.Code != "revocation_pending")
            {
                if (record is not null) File.Delete(record);
                owner = null;
            }
            else if (terminal is null) status = new("failed", "session_recovery_required");
        }
        p.Dispose();
        // A read failure is rethrown with its original stack only after the helper has exited and
        // the state has been settled.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
