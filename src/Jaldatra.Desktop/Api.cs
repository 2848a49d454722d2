/*
 * Sends every service request through a handler that pins it to the primary origin and lets only
 * repeatable requests move on to one mirror. The mirror list comes from running a helper
 * executable that prints JSON. That result is cached with an expiry and shared by concurrent sends
 * behind a one-slot semaphore. SendAsync buffers the body once, asks ReplaySafe whether a retry is
 * allowed, then clones the request for each origin in turn. It returns the first acceptable
 * response and zeroes the buffered body when the attempt loop finishes.
 */
namespace Jaldatra.Desktop;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Ordered origin list plus the instant after which it must be rediscovered; Discover only accepts
/// lists whose first entry is the primary.
/// </summary>
internal sealed record VerifiedOrigins(Uri[] Origins, DateTimeOffset Until);

internal sealed class ApiEndpointPool : DelegatingHandler
{
    /// <summary>
    /// A caller can supply its own discovery function; otherwise the helper process is used.
    /// </summary>
    internal ApiEndpointPool(HttpMessageHandler inner,
        Func<CancellationToken, Task<VerifiedOrigins>>? discovery = null) : base(inner)
    {
        discover = discovery ?? Discover;
    }
    private readonly Func<CancellationToken, Task<VerifiedOrigins>> discover;
    /// <summary>
    /// Result of the last discovery; null until the first replay-safe request, and only read or
    /// written while holding refresh.
    /// </summary>
    private VerifiedOrigins? current;
    private readonly SemaphoreSlim refresh = new(1);
    private static readonly Uri Primary = new("https://api.vpn-service.example/");
    /// <summary>
    /// Fallback valid for 30 seconds, so a failed discovery is tried again soon instead of being
    /// cached for long.
    /// </summary>
    private static VerifiedOrigins PrimaryOnly() => new([Primary], DateTimeOffset.UtcNow.AddSeconds(30));
    private static async Task<VerifiedOrigins> Discover(CancellationToken cancellation)
    {
        var core = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "service",
            "DradaTo.Core.exe"));
        // Linked so the caller's cancellation also stops discovery, with a 9-second cap added
        // below for the whole run.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        try
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(9));
            var start = new ProcessStartInfo(core) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true };
            start.ArgumentList.Add("--api-origins");
            using var process = Process.Start(start);
            if (process is null) return PrimaryOnly();
            // On timeout or cancel the child is killed so the pending reads end; errors from a
            // process that has already exited are swallowed.
            using var stop = timeout.Token.Register(() => { try { if (!process.HasExited) process.Kill(); }
                catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { } });
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token).ConfigureAwait(false);
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            // A non-zero exit or output over 4096 characters counts as having no mirror.
            if (process.ExitCode != 0 || output.Length > 4096) return PrimaryOnly();
            using var document = JsonDocument.Parse(output);
            var root = document.RootElement;
            var until = DateTimeOffset.FromUnixTimeMilliseconds(root.GetProperty("until").GetInt64());
            var origins = root.GetProperty("origins").EnumerateArray()
                .Select(x => new Uri(x.GetString()!, UriKind.Absolute)).ToArray();
            // Requires exactly two origins, primary first, a second that passes AllowedSecondary,
            // and an expiry in the future but at most 16 minutes ahead; an expiry 20 minutes out
            // falls back to primary-only.
            return origins.Length is 2 && origins[0] == Primary && AllowedSecondary(origins[1]) &&
                until > DateTimeOffset.UtcNow && until <= DateTimeOffset.UtcNow.AddMinutes(16)
                ? new VerifiedOrigins(origins, until) : PrimaryOnly();
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { return PrimaryOnly(); }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or JsonException or
            ArgumentException or InvalidOperationException or FormatException or KeyNotFoundException) { return PrimaryOnly(); }
    }
    /// <summary>
    /// The mirror must be HTTPS on the default port with no user info, path, query or fragment, and
    /// a DNS host equal to the mirror domain or a subdomain; the leading dot stops a host that
    /// merely ends in the same letters from matching.
    /// </summary>
    private static bool AllowedSecondary(Uri uri) => uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && uri.PathAndQuery == "/" && uri.Fragment.Length == 0 &&
        uri.HostNameType == UriHostNameType.Dns && (uri.IdnHost == "vpn-mirror.example" || uri.IdnHost.EndsWith(".vpn-mirror.example", StringComparison.Ordinal));
    private async Task<VerifiedOrigins> Origins(CancellationToken token)
    {
        // Serialises refreshes so concurrent callers wait for one discovery instead of each
        // starting the helper.
        await refresh.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (current is null || current.Until <= DateTimeOffset.UtcNow)
            {
                current = await discover(token).ConfigureAwait(false);
            }
            return current;
        }
        finally { refresh.Release(); }
    }
    /// <summary>
    /// GETs are always repeatable; POSTs only when the body is a JSON object with the fields
    /// required for its path; all other methods never are. A body that is not JSON makes Parse
    /// throw, and the exception leaves SendAsync.
    /// </summary>
    internal static bool ReplaySafe(HttpRequestMessage request, byte[]? body)
    {
        if (request.Method == HttpMethod.Get) return true;
        if (request.Method != HttpMethod.Post || body is null) return false;
        var path = request.RequestUri!.AbsolutePath;
        using var document = JsonDocument.Parse(body);
        if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
        // Returns a value only when the property is a JSON string, so numbers or nulls count as
        // missing.
        string? Text(string key) => document.RootElement.TryGetProperty(key, out var value) &&
            value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        bool RequestKey()
        {
            var key = Text("requestKey");
            return key is { Length: >= 16 and <= 120 };
        }
        // Account creation also needs the idempotency-key header to hold exactly one value built
        // from the store token in canonical D form, so a repeat maps to the same account; any
        // unlisted path returns false.
        return path switch
        {
            "/v1/accounts" => Text("accountId") != null && Text("accountAccessToken") != null &&
                Guid.TryParseExact(Text("appStoreAccountToken"), "D", out var storeAccount) && request.Headers.TryGetValues("idempotency-key", out var keys) &&
                keys.SequenceEqual(["jaldatra-account-create:" + storeAccount.ToString("D")]),
            "/v1/devices" => Text("accountId") != null && Text("deviceFingerprint") is { Length: >= 16 } &&
                Text("requestedSessionToken") is { Length: >= 35 },
            "/v1/accounts/restore" => true,
            "/v1/device-sessions/revoke" => Text("deviceFingerprint") != null && request.Headers.Contains("x-jaldatra-session-token") && request.Headers.Contains("x-jaldatra-account-token"),
            "/v1/dedicated-ip/status" => Text("deviceId") != null && Text("sessionToken") != null,
            "/v1/dedicated-ip/credentials/issue" or "/v1/dedicated-ip/credentials/recover" => RequestKey(),
            "/v1/dedicated-ip/credentials/redeem" => Text("grant") != null && Text("credential") != null,
            "/v1/dedicated-ip/credentials/revoke" or "/v1/dedicated-ip/credentials/revocations/status" => Text("credential") != null && Text("licenseSecret") != null,
            "/v1/billing/web/private-ip-checkout" or "/v1/billing/web/checkout" or
            "/v1/billing/web/portal" or "/v1/billing/web/feature-checkout" or
            "/v1/checkout/quote" => RequestKey(),
            _ => false,
        };
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellation)
    {
        var original = request.RequestUri;
        // Only absolute URIs on the primary scheme and authority, without user info or fragment,
        // are accepted, and anything else fails before any network use.
        if (original is null || !original.IsAbsoluteUri || original.Scheme != Primary.Scheme ||
            original.Authority != Primary.Authority || original.UserInfo.Length != 0 || original.Fragment.Length != 0)
            throw new ClientFailure("request");
        // Read once into memory so every clone can get fresh content from the same bytes.
        var body = request.Content is null ? null
            : await request.Content.ReadAsByteArrayAsync(cancellation).ConfigureAwait(false);
        // Requests that are not repeatable skip discovery and go only to the primary.
        var pool = ReplaySafe(request, body) ? await Origins(cancellation).ConfigureAwait(false) : PrimaryOnly();
        try
        {
        for (var index = 0; index < pool.Origins.Length; index++)
        {
            // A mirror is skipped once the pool has expired mid-loop, while the first origin is
            // always tried.
            if (index > 0 && DateTimeOffset.UtcNow >= pool.Until) break;
            // Keeps the original path and query and swaps only the scheme and authority.
            var to = new Uri(pool.Origins[index].GetLeftPart(UriPartial.Authority) + original.PathAndQuery);
            using var clone = new HttpRequestMessage(request.Method, to);
            foreach (var value in request.Headers) clone.Headers.TryAddWithoutValidation(value.Key, value.Value);
            if (body != null)
            {
                clone.Content = new ByteArrayContent(body);
                foreach (var value in request.Content!.Headers)
                    clone.Content.Headers.TryAddWithoutValidation(value.Key, value.Value);
            }
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            // Only non-final attempts get a 5-second cap, so a slow primary gives way to the
            // mirror; the last attempt waits on the caller's token alone.
            if (index + 1 < pool.Origins.Length) attempt.CancelAfter(TimeSpan.FromSeconds(5));
            HttpResponseMessage? response = null;
            try
            {
                response = await base.SendAsync(clone, attempt.Token).ConfigureAwait(false);
                // A response whose request URI differs from the target, or any 3xx status, is
                // rejected rather than followed.
                if (response.RequestMessage?.RequestUri != to || response.StatusCode is >= HttpStatusCode.Ambiguous and < HttpStatusCode.BadRequest)
                    throw new ClientFailure("response");
                // A 5xx moves on to the next origin, and finally disposes it; on the last origin
                // it is returned to the caller.
                if (response.StatusCode is >= HttpStatusCode.InternalServerError && index + 1 < pool.Origins.Length) continue;
                // Buffers up to 512 KiB under the attempt's token so the content stays readable
                // after this handler returns.
                await response.Content.LoadIntoBufferAsync(512 * 1024, attempt.Token).ConfigureAwait(false);
                // The caller sees its own request, not the clone that is disposed when this
                // iteration ends.
                response.RequestMessage = request;
                var result = response;

                // Cleared so finally does not dispose the response being returned.
                response = null;
                return result;
            }
            catch (HttpRequestException) when (index + 1 < pool.Origins.Length && !cancellation.IsCancellationRequested) { }
            catch (OperationCanceledException) when (index + 1 < pool.Origins.Length && !cancellation.IsCancellationRequested) { }
            finally { response?.Dispose(); }
        }
        // Reached only when the pool expired after earlier attempts failed, so the mirror was
        // never tried.
        throw new ClientFailure("response");
        }
        finally { if (body != null) CryptographicOperations.ZeroMemory(body); }
    }
}
/// <summary>
/// A display message with an optional region and flags for the claim, recover and revoke actions,
/// all off by default.
/// </summary>
public sealed record DedicatedView(string Message, string? Region = null, bool CanClaim = false,
    bool CanRecover = false, bool CanRevoke = false);
