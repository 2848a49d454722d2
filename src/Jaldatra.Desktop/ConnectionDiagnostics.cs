/*
 * Keeps a bounded in-memory log of operations and of how long each state lasted, with stage and
 * code values limited to fixed word lists. Operation logs finished steps directly. Observe logs a
 * state only when a different one replaces it, together with its dwell time, and Pause forgets the
 * current state so downtime is not counted. Add caps the queue at 64 entries by dropping the
 * oldest.
 */
namespace Jaldatra.Desktop;

using System;
using System.Collections.Generic;
using System.Linq;

// Process-local operation history for subscriber diagnostics. Settings, secrets, query
// strings, paths, and raw service errors are intentionally unrepresentable in this type.
internal sealed class ConnectionDiagnostics(TimeProvider clock)
{
    private readonly Queue<Entry> entries = [];
    /// <summary>
    /// The current state and code pair, with observedAt holding the monotonic timestamp at which it
    /// began.
    /// </summary>
    private (string State, string Code)? observed;
    private long observedAt;
    internal readonly record struct Entry(DateTimeOffset At, string Stage, long Milliseconds, string Code);
    // Newest entries are what troubleshooting reads first.
    internal IEnumerable<Entry> NewestFirst => entries.Reverse();
    // Closed result vocabulary: any unexpected code becomes the generic `response` class.
    internal static string Result(string code) => code is "ok" or "network" or "response" or
        "busy" or "service_unavailable" or "journal_unavailable" or "disconnect_required" or
        "adapter_unavailable" or "service_identity" or "core_unavailable" or "handshake_failed" or
        "packet_io_failed" or "core_unpaired" or "session_recovery_required" or "protection_cleanup_failed" or
        "unsupported_signed_policy" or "lease_rejected" or "renewal_failed" or "egress_unverified" or
        "trust_unavailable" or "revocation_pending" or "uplink_unavailable" or "routes_unavailable" or
        "protection_unavailable" or "invalid_request" or "unauthorized" or "system_service_required"
        ? code : "response";
    internal void Operation(string stage, TimeSpan duration, string code)
    {
        // Any other stage name is dropped without a record.
        if (stage is "directory" or "connect" or "disconnect" or "service" or "check")
            Add(stage, duration, Result(code));
    }
    internal void Observe(string state, string code)
    {
        if (state is not ("connecting" or "recovering" or "handshaking" or "verifying" or "connected" or
            "blocked" or "unknown" or "disconnecting" or "disconnected" or "failed" or "busy")) state = "unknown";
        var current = (state, Result(code));
        // Repeated identical reports do not restart the timer.
        if (observed == current) return;
        var now = clock.GetTimestamp();
        // Logs the previous state with its duration: connecting seen at 0 and connected at 1.2 s
        // adds a connecting entry of 1200 ms.
        if (observed is { } before) Add(before.State, clock.GetElapsedTime(observedAt, now), before.Code);
        observed = current;
        observedAt = now;
    }
    // The service is unreachable; its displayed state is refetched on the next sighting,
    // so no dwell time accrues while it is down.
    internal void Pause() => observed = null;
    private void Add(string stage, TimeSpan duration, string code)
    {
        if (entries.Count == 64) entries.Dequeue();
        // Stamped with local wall time, while the duration comes from monotonic timestamps.
        entries.Enqueue(new Entry(clock.GetLocalNow(), stage, (long)duration.TotalMilliseconds, code));
    }
}
