/*
 * Talks to a VPN account API over one HttpClient and sends every request through Send, which picks
 * GET or POST, attaches account, device and session headers, and turns failed replies into
 * ClientFailure codes. Account creation and restore save the local record first and then go on to
 * device registration, so a retried call picks up from whatever was last saved. Billing and
 * fixed-address sales return checkout links that must pass CheckoutUrl's host checks. A
 * dedicated-address credential moves through claim, receipt, recover, authorize and ready stages,
 * kept as a journal on the stored account and rewritten after each step so an interrupted run
 * resumes where it stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace Jaldatra.Desktop;

/// <summary>
/// Keeps no state beyond the HttpClient and the store. The stored account is the shared state that
/// most methods read and rewrite, so a caller's LocalAccount copy can fall behind it between calls.
/// </summary>
public sealed class AccountClient
{
    private readonly HttpClient client;
    private readonly AccountStore store;
    /// <summary>
    /// This prefix turns on the dedicated-address error mapping in Send, and every credential
    /// endpoint below starts with it.
    /// </summary>
    private const string DedicatedPath = "v1/dedicated-ip/";
    public AccountClient(HttpClient http, AccountStore store) { client = http; this.store = store; }
    /// <summary>
    /// Redirects and cookies are off, so a 3xx reply reaches Send as a failed status and becomes a
    /// code such as "http_302". Requests time out after 24 seconds, and response bodies are capped
    /// at 524,288 bytes (512 KiB).
    /// </summary>
    public static HttpClient ProductionHttp()
    {
        var pool = new ApiEndpointPool(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        return new HttpClient(pool) { BaseAddress = new Uri("https://api.vpn-service.example/"), Timeout = TimeSpan.FromSeconds(24), MaxResponseContentBufferSize = 524_288 };
    }
    /// <summary>
    /// The local record is created and saved before any request, so a retry after a failure sends
    /// the same account id, the same tokens and the same idempotency key, which is built from the
    /// store token. PendingCreate is cleared only after the server echoes all three values back;
    /// registration then runs on every call.
    /// </summary>
    public async Task<LocalAccount> CreateAsync(string locale)
    {
        var account = store.Read();
        if (account is null) { account = LocalAccount.New(); store.Save(account); }
        if (account.PendingCreate)
        {
            var created = await Send("v1/accounts", new { accountId = account.AccountId, accountAccessToken = account.AccountToken, appStoreAccountToken = account.StoreToken, locale }, idempotency: "jaldatra-account-create:" + account.StoreToken);
            // Any mismatch throws "response" and leaves PendingCreate set, so the next call posts
            // the create again.
            if (created.GetProperty("accountId").GetString() != account.AccountId || created.GetProperty("accountAccessToken").GetString() != account.AccountToken || created.GetProperty("appStoreAccountToken").GetString() != account.StoreToken) throw new ClientFailure("response");
            account = account with { PendingCreate = false }; store.Save(account);
        }
        return await RegisterAsync(account);
    }
    /// <summary>
    /// Inputs are trimmed before the length limits apply: the support code must be 8–80 characters
    /// and the recovery key 16–160. A 7-character code fails with "fields" before any request. A
    /// stored account with a different id or token blocks restore with "sign_out_first".
    /// </summary>
    public async Task<LocalAccount> RestoreAsync(string support, string key)
    {
        support = support.Trim(); key = key.Trim();
        if (support.Length is < 8 or > 80 || key.Length is < 16 or > 160) throw new ClientFailure("fields");
        var existing = store.Read(); if (existing is not null && (existing.AccountId != support || existing.AccountToken != key)) throw new ClientFailure("sign_out_first");
        var restored = await Send("v1/accounts/restore", new { supportCode = support, recoveryKey = key });
        // Both echoed values must equal the trimmed inputs exactly, or the call throws "response"
        // without saving.
        if (Required(restored, "accountId") != support || Required(restored, "accountAccessToken") != key) throw new ClientFailure("response");
        // The ?? short-circuits, so the reply's store token is read, and required, only when no
        // record was stored; a matching stored record is reused with its device fields intact.
        var current = existing ?? LocalAccount.ForDevice(support, key, Required(restored, "appStoreAccountToken"));
        store.Save(current); return await RegisterAsync(current);
    }
    /// <summary>
    /// Returns early once a device id is stored, so only an unregistered record reaches the server.
    /// The client proposes its own session token and sends the account token as the owner header.
    /// The reply must echo the account id and that token before the new device id is saved.
    /// </summary>
    public async Task<LocalAccount> RegisterAsync(LocalAccount account)
    {
        if (account.DeviceId is not null) return account;
        var registered = await Send("v1/devices", new { accountId = account.AccountId, platform = "windows", deviceName = account.DeviceName, deviceFingerprint = account.Fingerprint, requestedSessionToken = account.SessionToken }, account);
        if (Required(registered, "accountId") != account.AccountId || Required(registered, "sessionToken") != account.SessionToken) throw new ClientFailure("response");
        account = account with { DeviceId = Required(registered, "deviceId") }; store.Save(account); return account;
    }
    /// <summary>
    /// This is a GET authenticated by the device headers only, without the account token.
    /// deviceCount and deviceLimit are read with GetInt32, which throws its own JSON exceptions,
    /// not ClientFailure, when a value is missing or not a number.
    /// </summary>
    public async Task<Rights> ReadRights(LocalAccount account)
    {
        var result = await Send($"v1/accounts/{Uri.EscapeDataString(account.AccountId)}/entitlement", device: account);
        if (Required(result, "accountId") != account.AccountId) throw new ClientFailure("response");
        return new Rights(Required(result, "plan"), Required(result, "status"), result.GetProperty("deviceCount").GetInt32(), result.GetProperty("deviceLimit").GetInt32());
    }
    /// <summary>
    /// A record still pending creation never reached the server, so it is cleared locally without a
    /// request. Otherwise both account and device headers are sent, and the reply must hold JSON
    /// true under "revoked"; any exception leaves the stored record in place.
    /// </summary>
    public async Task Revoke(LocalAccount account)
    {
        if (!account.PendingCreate)
        {
            var result = await Send("v1/device-sessions/revoke", new { accountId = account.AccountId, deviceName = account.DeviceName, platform = "windows", deviceFingerprint = account.Fingerprint }, account, account);
            if (!result.TryGetProperty("revoked", out var revoked) || revoked.ValueKind != JsonValueKind.True) throw new ClientFailure("response");
        }
        store.Clear();
    }
    /// <summary>
    /// A null plan asks for the billing portal link, and any plan goes to web checkout. With an
    /// invite code, the code is claimed first, then a committed quote is taken and its intent id is
    /// added to the checkout body. A failed claim or quote stops checkout with an exception.
    /// </summary>
    public async Task<Uri> Billing(LocalAccount account, string locale, string? plan, string interval, string requestKey, string invite = "")
    {
        if (plan is null) return CheckoutUrl(await Send("v1/billing/web/portal", new { accountId = account.AccountId, locale, requestKey }, account));
        var body = new Dictionary<string, string> { ["accountId"] = account.AccountId, ["locale"] = locale, ["plan"] = plan, ["interval"] = interval, ["requestKey"] = requestKey };
        if (invite.Length > 0)
        {
            // A valid code is 4 to 32 ASCII letters, digits, underscores or hyphens; "abc" or
            // "abcd!" throws "bad_invite" before any request.
            if (!System.Text.RegularExpressions.Regex.IsMatch(invite, "^[A-Za-z0-9_-]{4,32}$")) throw new ClientFailure("bad_invite");
            var claim = await Send("v1/attributions/claim", new { accountId = account.AccountId, code = invite, method = "code", provider = "stripe" }, account);
            // The echoed code is compared without regard to case, so "abcd" coming back as "ABCD"
            // still passes.
            if (!string.Equals(Required(claim, "code"), invite, StringComparison.OrdinalIgnoreCase)) throw new ClientFailure("bad_invite");
            var quote = await Send("v1/checkout/quote", new { accountId = account.AccountId, provider = "stripe", plan, interval, requestKey, commit = true }, account);
            body["referralIntentId"] = Required(quote, "intentId");
        }
        return CheckoutUrl(await Send("v1/billing/web/checkout", body, account));
    }
    /// <summary>
    /// The catalog is fetched without headers and the private-address status with the account
    /// token, and both must report schemaVersion 1. Dedicated offers cover every available known
    /// region of a dedicated product. Private offers also need the account to be eligible and not
    /// yet entitled, and the region must appear in the status document's own region list. Products
    /// with other features are skipped.
    /// </summary>
    public async Task<List<FixedOffer>> FixedOffers(LocalAccount account)
    {
        var directory = await Send("v1/fixed-egress/catalog");
        var status = await Send($"v1/private-ip/status?source=stripe&accountId={Uri.EscapeDataString(account.AccountId)}", owner: account);
        if (directory.GetProperty("schemaVersion").GetInt32() != 1 || status.GetProperty("schemaVersion").GetInt32() != 1) throw new ClientFailure("response");
        var privateAllowed = Required(status, "eligibility") == "eligible" && Required(status, "state") == "not_entitled";
        var privateRegions = AvailableRegions(status);
        var offers = new List<FixedOffer>();
        foreach (var product in directory.GetProperty("products").EnumerateArray())
        {
            var feature = Required(product, "feature");
            if (feature is not ("dedicated_ip" or "private_ip")) continue;
            foreach (var region in AvailableRegions(product))
                if (feature != "private_ip" || (privateAllowed && privateRegions.Contains(region)))
                {
                    var offer = new FixedOffer(feature, region);
                    // Skips an offer equal to one already listed, for example when two products of
                    // the same feature share a region.
                    if (!offers.Contains(offer)) offers.Add(offer);
                }
        }
        return offers;
    }
    /// <summary>
    /// Reads the element's "commerce" object, so both catalog products and the status document must
    /// carry one. Any availability other than "available" gives an empty set. Otherwise, non-string
    /// entries and names outside the five known regions are dropped.
    /// </summary>
    private static HashSet<string> AvailableRegions(JsonElement product)
    {
        var commerce = product.GetProperty("commerce");
        if (Required(commerce, "availability") != "available") return [];
        return commerce.GetProperty("availableRegions").EnumerateArray().Select(r => r.GetString()).OfType<string>()
            .Where(r => r is "tokyo" or "singapore" or "los-angeles" or "frankfurt" or "london").ToHashSet();
    }
    /// <summary>
    /// Only "monthly" or "yearly" intervals pass. Dedicated offers post the feature name to the
    /// feature checkout endpoint, and private offers use their own endpoint without it. Any other
    /// feature throws "request" before a call.
    /// </summary>
    public async Task<Uri> FixedCheckout(LocalAccount account, string locale, FixedOffer offer, string interval, string requestKey)
    {
        if (interval is not ("monthly" or "yearly")) throw new ClientFailure("request");
        var result = offer.Feature switch
        {
            "dedicated_ip" => await Send("v1/billing/web/feature-checkout", new { accountId = account.AccountId, locale, feature = "dedicated_ip", offer.Region, interval, requestKey }, account),
            "private_ip" => await Send("v1/billing/web/private-ip-checkout", new { accountId = account.AccountId, locale, offer.Region, interval, requestKey }, account),
            _ => throw new ClientFailure("request")
        };
        return CheckoutUrl(result);
    }
    private static Uri CheckoutUrl(JsonElement result)
    {
        if (Uri.TryCreate(Required(result, "url"), UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.IdnHost is "checkout.stripe.com" or "billing.stripe.com" or "invoice.stripe.com") return uri;
        throw new ClientFailure("response");
    }
    /// <summary>
    /// Collects node regions as a set, so duplicates collapse. Unlike the offer code, it keeps
    /// names outside the known five, but a node with an empty region throws "response".
    /// </summary>
    public async Task<HashSet<string>> Catalog()
    {
        var nodes = await Send("v1/nodes");
        return nodes.GetProperty("nodes").EnumerateArray().Select(node => Required(node, "region")).ToHashSet();
    }
    /// <summary>
    /// A null or empty string becomes "response", while a missing property or a non-string value
    /// throws from GetProperty or GetString instead.
    /// </summary>
    private static string Required(JsonElement result, string name) { var s = result.GetProperty(name).GetString(); return string.IsNullOrEmpty(s) ? throw new ClientFailure("response") : s; }
    /// <summary>
    /// A body makes the request a POST, and no body makes it a GET. An owner adds the account
    /// token; a device always adds its session token and adds its id only once registered. Failure
    /// replies are scanned for an optional string "error" and mapped in this order: the Windows
    /// registration outage, dedicated-path conflicts and outages, device_limit_reached on any path,
    /// then status codes.
    /// </summary>
    private async Task<JsonElement> Send(string path, object? body = null, LocalAccount? owner = null, LocalAccount? device = null, string? idempotency = null)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body is not null) request.Content = JsonContent.Create(body);
        if (owner is not null) request.Headers.Add("x-jaldatra-account-token", owner.AccountToken);
        if (device?.DeviceId is not null) request.Headers.Add("x-jaldatra-device-id", device.DeviceId);
        if (device is not null) request.Headers.Add("x-jaldatra-session-token", device.SessionToken);
        if (idempotency is not null) request.Headers.Add("idempotency-key", idempotency);
        using var response = await client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string? error = null;
            // A non-JSON or empty error body is ignored and leaves error null. Only JsonException
            // is caught, so a failed body read still propagates.
            try { using var doc = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync()); if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String) error = e.GetString(); } catch (JsonException) { }
            if (path == "v1/devices" && response.StatusCode == HttpStatusCode.ServiceUnavailable && error == "windows_registration_unavailable")
                throw new ClientFailure("windows_registration_unavailable");
            // A dedicated-path 409 whose error is not listed below falls through to the general
            // mapping and becomes "http_409".
            if (path.StartsWith(DedicatedPath, StringComparison.Ordinal))
            {
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    if (error is "dedicated_ip_credential_recovery_pending" or "dedicated_ip_recovery_retry") throw new ClientFailure("ded_pending");
                    if (error == "dedicated_ip_recoverable_assignment_missing") throw new ClientFailure("ded_recovery_missing");
                    if (error is "dedicated_ip_recovery_superseded" or "dedicated_ip_recovery_credential_already_used") throw new ClientFailure("ded_recovery_superseded");
                    if (error == "dedicated_ip_claim_already_issued") throw new ClientFailure("ded_pending");
                    if (error is "dedicated_ip_allocation_not_ready" or "dedicated_ip_location_locked") throw new ClientFailure("ded_allocation_changed");
                    if (error is "dedicated_ip_credential_unavailable" or "dedicated_ip_credential_recovery_required" or "dedicated_ip_assignment_not_claimed" or "dedicated_ip_credential_revoked") throw new ClientFailure("ded_recover_needed");
                }
                if (response.StatusCode == HttpStatusCode.ServiceUnavailable && error == "dedicated_ip_credential_issuance_unavailable") throw new ClientFailure("ded_unavailable");
            }
            // For example, 403 maps to "auth", 429 to "retry_later" and 500 to "http_500"; a
            // device_limit_reached error takes precedence over the status.
            throw new ClientFailure(error == "device_limit_reached" ? "device_limit" : response.StatusCode switch { HttpStatusCode.NotFound => "missing", HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => "auth", HttpStatusCode.BadRequest => "request", HttpStatusCode.TooManyRequests => "retry_later", _ => "http_" + (int)response.StatusCode });
        }
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        // Clone detaches the root from the document, which the using statement disposes on return.
        return document.RootElement.Clone();
    }
    /// <summary>
    /// 32 random bytes give 44 Base64 characters ending in one "=". Trimming it and swapping "+"
    /// and "/" yields a 43-character URL-safe string.
    /// </summary>
    private static string Secret() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Reverses Secret by restoring "+" and "/" and adding exactly one "=", which brings a
    /// 43-character secret back to 44 characters.
    /// </summary>
    private static byte[] Decode(string secret) => Convert.FromBase64String(secret.Replace('-', '+').Replace('_', '/') + "=");
    /// <summary>
    /// Hashes a framed input: a 4-byte big-endian label length, the label, a 4-byte big-endian
    /// value length, then the value. The length prefixes stop different label and value splits from
    /// forming the same bytes. With domain "credential-commitment" the label is 45 bytes, so a
    /// 32-byte secret gives an 85-byte buffer, which is zeroed after hashing.
    /// </summary>
    private static byte[] BoundHash(string domain, byte[] value)
    {
        var label = System.Text.Encoding.UTF8.GetBytes("dradato:dedicated-ip:" + domain + ":v1");
        var bytes = new byte[8 + label.Length + value.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes, label.Length);
        label.CopyTo(bytes, 4);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4 + label.Length), value.Length);
        value.CopyTo(bytes, 8 + label.Length);
        try { return System.Security.Cryptography.SHA256.HashData(bytes); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Yields the 32-byte hash as 64 lowercase hex characters; Decode throws FormatException on
    /// text that is not valid Base64.
    /// </summary>
    private static string Commitment(string domain, string secret) => Convert.ToHexStringLower(BoundHash(domain, Decode(secret)));
    /// <summary>
    /// Derives a GUID from the two commitments and a purpose, so the same credential, license and
    /// purpose always give the same id. This lets recover, redeem, revoke and PollReceipt recompute
    /// the id and compare it with a receipt's operationId. The anonymous object is serialized,
    /// hashed under the "runtime-revocation-operation" domain, and its first 16 bytes are used.
    /// </summary>
    internal static string DedicatedOperationId(string credential, string license, string purpose)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            credentialCommitment = Commitment("credential-commitment", credential),
            licenseCommitment = Commitment("redeemer-license-commitment", license),
            purpose
        });
        var raw = BoundHash("runtime-revocation-operation", payload);
        // Sets the upper nibble of byte 6 to 1000 and the top two bits of byte 8 to 10, which
        // marks a version-8 UUID with the RFC variant.
        raw[6] = (byte)((raw[6] & 0b0000_1111) | 0b1000_0000);
        raw[8] = (byte)((raw[8] & 0b0011_1111) | 0b1000_0000);
        // Reading the bytes big-endian keeps byte 6 in the version-digit position, so the third
        // group of the "D" text starts with 8.
        return new Guid(raw.AsSpan(0, 16), true).ToString("D");
    }
    /// <summary>
    /// Every failed validation in the dedicated flow surfaces as "response".
    /// </summary>
    private static void Check(bool value) { if (!value) throw new ClientFailure("response"); }
    private static string Region(JsonElement data)
    {
        var region = Required(data, "region"); Check(KnownRegion(region)); return region;
    }
    private static bool KnownRegion(string region) => region is "tokyo" or "singapore" or "los-angeles" or "frankfurt" or "london";
    /// <summary>
    /// Accepts whole-second or fractional ISO 8601 text with the K offset specifier. The time must
    /// be later than now and no later than now plus the limit plus five minutes. With a five-minute
    /// limit, a value four minutes ahead passes and one eleven minutes ahead fails.
    /// </summary>
    private static DateTimeOffset Future(string iso, TimeSpan limit)
    {
        Check(DateTimeOffset.TryParseExact(iso, ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var value));
        var now = DateTimeOffset.UtcNow; Check(value > now && value <= now.Add(limit).AddMinutes(5)); return value;
    }
    /// <summary>
    /// Validates a runtime revocation receipt and reports whether it is final. The id must match,
    /// the scope must be "desired_set_only", and flow termination must not be attested.
    /// "not_applicable" needs zero revoked sessions, "converged" or "awaiting_runtime_ack" need at
    /// least one, and any other state throws. Only "awaiting_runtime_ack" returns false.
    /// </summary>
    private static bool TerminalReceipt(JsonElement receipt, string id)
    {
        var state = Required(receipt, "runtimeConvergence"); var count = receipt.GetProperty("revokedSessionCount").GetInt32();
        Check(Required(receipt, "operationId") == id && Required(receipt, "convergenceScope") == "desired_set_only" && receipt.GetProperty("establishedFlowTerminationAttested").GetBoolean() is false && (state == "not_applicable" ? count == 0 : state is "converged" or "awaiting_runtime_ack" && count > 0));
        return state != "awaiting_runtime_ack";
    }
    /// <summary>
    /// Rereads the store and throws "auth" when the record is gone or unregistered. It also throws
    /// when the stored record holds a different account, device or session than the caller's copy,
    /// for example after sign-out or re-registration during an await.
    /// </summary>
    private LocalAccount CurrentDevice(LocalAccount account)
    {
        var current = store.Read();
        if (current is null || current.DeviceId is null || current.AccountId != account.AccountId || current.DeviceId != account.DeviceId || current.SessionToken != account.SessionToken)
            throw new ClientFailure("auth");
        return current;
    }
    /// <summary>
    /// Writes onto the freshly read record, so the caller's older copy does not overwrite other
    /// stored fields; a null record removes the journal.
    /// </summary>
    private void SaveDedicated(LocalAccount account, CredentialState? record)
    {
        var updated = CurrentDevice(account); updated.DedicatedJournal = record switch { null => null, _ => JsonSerializer.SerializeToElement(record) }; store.Save(updated);
    }
    /// <summary>
    /// Nonce and Transfer are fresh secrets, and Key is a random GUID reused as the request key on
    /// every retry of one request. Only claim requests carry a Transfer secret. The ToString
    /// override keeps these values out of record printing.
    /// </summary>
    private sealed record GrantRequest(string Nonce, string Key, string? Transfer, string? Grant = null, DateTimeOffset? Expires = null, string? AuthorizedUntil = null)
    {
        internal static GrantRequest New(bool claim) => new(Secret(), Guid.NewGuid().ToString("D"), claim ? Secret() : null);
        public override string ToString() => "GrantRequest";
    }
    /// <summary>
    /// Holds the persisted journal: the credential and license secrets, the current Stage, the
    /// region, the generation and the grant request in flight. ToString likewise hides the secrets.
    /// </summary>
    private sealed record CredentialState(string Origin, string Device, string Credential, string License, string Stage, string Region, int Generation, GrantRequest Request)
    {
        public override string ToString() => "CredentialState";
    }
    /// <summary>
    /// The journal is read from the store, not from the caller's account. With no journal, a Refresh,
    /// Recover or Revoke action returns "ded_none", and so does an account that already has
    /// a dedicated origin. Any other action starts a claim in a known region, generating and saving
    /// the secrets before any request so that a retry reuses them. A ready journal holds no grant
    /// request: a Claim of it reads like a Refresh, and a Recover starts the recover stage.
    /// </summary>
    public async Task<DedicatedView> Dedicated(LocalAccount account, DedicatedAction action, string? claimRegion = null)
    {
        var state = store.Read()?.DedicatedJournal?.Deserialize<CredentialState>();
        if (state is null)
        {
            if (account.DedicatedOrigin is not null || action is DedicatedAction.Refresh or DedicatedAction.Recover or DedicatedAction.Revoke) return new("ded_none", null, false, false, false);
            if (!KnownRegion(claimRegion ?? "")) throw new ClientFailure("dedicated_location_required");
            state = new(account.AccountId, account.DeviceId ?? "", Secret(), Secret(), "claim", claimRegion!, 1, GrantRequest.New(true));
            SaveDedicated(account, state);
        }
        if (action == DedicatedAction.Revoke) return await RevokeDedicated(account, state);
        if (action == DedicatedAction.Refresh || action == DedicatedAction.Claim && state.Stage == "ready")
        {
            // Sends only the credential commitment, with the session header. The view counts as
            // active only when the stage is "ready" and the server's region matches the journal;
            // then the server's generation is stored.
            var r = await Send("v1/dedicated-ip/credentials/status", new { accountId = account.AccountId, deviceId = account.DeviceId, sessionToken = account.SessionToken, credentialCommitment = Commitment("credential-commitment", state.Credential) }, null, account);
            var region = Region(r); var ready = state.Stage == "ready" && region == state.Region;
            if (ready) SaveDedicated(account, state with { Generation = r.GetProperty("credentialGeneration").GetInt32() });
            return new(ready ? "ded_active" : "ded_pending", state.Region, false, false, ready);
        }
        // Recovery's request key is saved before it is sent, so a retry repeats it.
        if (state.Stage == "ready") { state = state with { Stage = "recover", Request = GrantRequest.New(false) }; SaveDedicated(account, state); }
        return await ResumeDedicated(account, state);
    }
    /// <summary>
    /// Runs the stages in sequence, and each stage saves its new stage before the next request, so
    /// a run that stops part way resumes from the last saved stage.
    /// </summary>
    private async Task<DedicatedView> ResumeDedicated(LocalAccount account, CredentialState state)
    {
        // Recovery sends the raw secrets and expects positive credential and license generations.
        // A null revocation on a replayed reply throws "ded_recovery_superseded". A receipt that
        // is not final returns pending with the stage unchanged, so the next call repeats recovery
        // with the same request key.
        if (state.Stage == "recover")
        {
            var result = await Send("v1/dedicated-ip/credentials/recover", new { account.AccountId, account.DeviceId, account.SessionToken, credential = state.Credential, licenseSecret = state.License, requestKey = state.Request.Key });
            var generation = result.GetProperty("credentialGeneration").GetInt32();
            Check(generation > 0 && result.GetProperty("licenseGeneration").GetInt32() > 0);
            var region = Region(result);
            var operationId = DedicatedOperationId(state.Credential, state.License, "rotate");
            var revocation = result.GetProperty("runtimeRevocation");
            if (revocation.ValueKind is JsonValueKind.Null && result.GetProperty("replayed").GetBoolean()) throw new ClientFailure("ded_recovery_superseded");
            if (!TerminalReceipt(revocation, operationId)) return new("ded_pending", null, false, false, false);
            // Authorization starts with a fresh request that carries no transfer secret; the
            // region and generation now come from the recovery reply.
            state = state with { Stage = "authorize", Region = region, Generation = generation, Request = GrantRequest.New(false) };
            SaveDedicated(account, state);
        }
        if (state.Stage == "claim_receipt")
        {
            // Stays pending until the claim receipt is final, then moves to authorize with a fresh
            // request.
            if (!await PollReceipt(state, "claim")) return new("ded_pending", state.Region, false, false, false);
            state = state with { Stage = "authorize", Request = GrantRequest.New(false) };
            SaveDedicated(account, state);
        }
        // An expired claim grant may already have been redeemed, so the claim receipt is polled
        // first. "missing" leaves committed null, and the claim continues with a new grant below.
        // True moves to authorize and false to claim_receipt, both with generation 1.
        if (state.Stage == "claim" && state.Request.Grant is not null && state.Request.Expires is { } deadline && deadline <= DateTimeOffset.UtcNow)
        {
            bool? committed = null;
            try { committed = await PollReceipt(state, "claim"); }
            catch (ClientFailure e) when (e.Code == "missing") { }
            if (committed is { } value)
            {
                state = state with { Stage = value ? "authorize" : "claim_receipt", Generation = 1, Request = GrantRequest.New(false) };
                SaveDedicated(account, state);
                if (!value) return new("ded_pending", state.Region, false, false, false);
            }
        }
        // A grant is issued when none exists or the saved one has expired; otherwise the saved
        // grant is redeemed again. The purpose sent is the current stage, either "claim" or
        // "authorize".
        if (state.Request.Grant is null || state.Request.Expires is { } expires && expires <= DateTimeOffset.UtcNow)
        {
            var issueBody = new Dictionary<string, string>
            {
                ["accountId"] = account.AccountId, ["deviceId"] = account.DeviceId!, ["sessionToken"] = account.SessionToken,
                ["purpose"] = state.Stage, ["region"] = state.Region, ["grantNonce"] = state.Request.Nonce,
                ["credentialCommitment"] = Commitment("credential-commitment", state.Credential),
                ["licenseSecret"] = state.License, ["requestKey"] = state.Request.Key
            };
            if (state.Request.Transfer is not null) issueBody["allocationTransferSecret"] = state.Request.Transfer;
            var issued = await Send("v1/dedicated-ip/credentials/issue", issueBody);
            var grant = Required(issued, "grant"); var grantExpiry = Future(Required(issued, "grantExpiresAt"), TimeSpan.FromMinutes(5)); var authorizedUntil = Required(issued, "authorizationExpiresAt");
            // The grant must start with "dipg1.", be 80–2048 characters long and expire within the
            // five-minute window. The authorization must end within 72 hours and after the grant.
            // For example, a grant expiring in four minutes with 48 hours of authorization passes.
            Check(issued.GetProperty("schemaVersion").GetInt32() is 1 && Required(issued, "protocol") == "commitment_token_v1" && Required(issued, "purpose") == state.Stage && !issued.GetProperty("zeroKnowledgeClaimed").GetBoolean() && issued.GetProperty("licenseGeneration").GetInt32() > 0 && grant.StartsWith("dipg1.", StringComparison.Ordinal) && grant.Length is >= 80 and <= 2048 && Future(authorizedUntil, TimeSpan.FromHours(72)) > grantExpiry);
            state = state with { Request = state.Request with { Grant = grant, Expires = grantExpiry, AuthorizedUntil = authorizedUntil } };
            // Saved before redeeming, so an interrupted redeem is retried with this grant until it
            // expires.
            SaveDedicated(account, state);
        }
        // Redeem is sent without account or device headers. A claim expects credential generation
        // 1, and other stages expect the stored generation.
        var redeemed = await Send("v1/dedicated-ip/credentials/redeem", new { grant = state.Request.Grant, credential = state.Credential });
        var expectedGeneration = state.Stage == "claim" ? 1 : state.Generation;
        var stateText = Required(redeemed, "state"); var privacy = redeemed.GetProperty("privacy");
        Check(redeemed.GetProperty("schemaVersion").GetInt32() is 2 && Required(redeemed, "feature") == "dedicated_ip" && stateText is "active" or "provisioning" or "suspended" && redeemed.GetProperty("locationLocked").GetBoolean() && Region(redeemed.GetProperty("assignment")) == state.Region && redeemed.GetProperty("credentialGeneration").GetInt32() == expectedGeneration && Required(redeemed, "authorizationExpiresAt") == state.Request.AuthorizedUntil && Required(privacy, "crowdAnonymity") == "single_credential_exit" && Required(privacy, "allocationLinkage") == "credential_commitment_separated" && Required(privacy, "credentialRecovery") == "device_secure_storage_required" && privacy.GetProperty("customerDisclosureRequired").GetBoolean() && !privacy.GetProperty("zeroKnowledgeClaimed").GetBoolean());
        // Rechecks that the saved authorization end has not passed, since a saved grant can be
        // redeemed again after a delay.
        Future(state.Request.AuthorizedUntil!, TimeSpan.FromHours(72));
        // A claim must carry a final claim receipt. An unfinished one saves "claim_receipt" and
        // returns pending, so the next call polls instead of redeeming again.
        if (state.Stage == "claim")
        {
            var operationId = DedicatedOperationId(state.Credential, state.License, "claim");
            if (!TerminalReceipt(redeemed.GetProperty("runtimeRevocation"), operationId))
            {
                SaveDedicated(account, state with { Stage = "claim_receipt", Generation = expectedGeneration });
                return new("ded_pending", state.Region, false, false, false);
            }
        }
        else
        {
            // Redeems for any stage other than claim must carry no runtime revocation receipt.
            Check(!redeemed.TryGetProperty("runtimeRevocation", out var empty) || empty.ValueKind == JsonValueKind.Null);
        }
        // The grant request is dropped once ready, and "provisioning" maps to "ded_preparing". The
        // view's last flag is true only here and for a Refresh of a ready journal.
        SaveDedicated(account, state with { Stage = "ready", Generation = expectedGeneration, Request = null });
        return new(stateText == "active" ? "ded_active" : stateText == "suspended" ? "ded_suspended" : "ded_preparing", state.Region, false, false, true);
    }
    /// <summary>
    /// Recomputes the operation id from the secrets and purpose and returns true once that receipt
    /// is final. A "missing" failure propagates, and the expired-claim step catches it.
    /// </summary>
    private async Task<bool> PollReceipt(CredentialState state, string purpose)
    {
        var operationId = DedicatedOperationId(state.Credential, state.License, purpose);
        var result = await Send("v1/dedicated-ip/credentials/revocations/status", new { operationId, purpose, credential = state.Credential, licenseSecret = state.License });
        return TerminalReceipt(result, operationId);
    }
    /// <summary>
    /// The server must confirm "revoked". An inline object receipt is checked directly; otherwise
    /// the receipt is polled. If the receipt is not final, the journal is kept and the next Revoke
    /// sends the revoke again; a final receipt clears the journal.
    /// </summary>
    private async Task<DedicatedView> RevokeDedicated(LocalAccount account, CredentialState state)
    {
        var result = await Send("v1/dedicated-ip/credentials/revoke", new { credential = state.Credential, licenseSecret = state.License });
        Check(result.GetProperty("revoked").GetBoolean());
        var terminal = result.TryGetProperty("runtimeRevocation", out var receipt) && receipt.ValueKind == JsonValueKind.Object
            ? TerminalReceipt(receipt, DedicatedOperationId(state.Credential, state.License, "revoke"))
            : await PollReceipt(state, "revoke");
        if (!terminal) return new("ded_pending", state.Region, false, false, false);
        SaveDedicated(account, null);
        return new("ded_revoked", null, false, false, false);
    }
}
