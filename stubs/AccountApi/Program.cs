/*
 * Stand-in for the account API at https://api.vpn-service.example/. It keeps accounts, devices and
 * dedicated-address credentials in memory and answers every path the desktop's AccountClient and
 * NetworkChecks call. Billing is a stand-in too: checkout and portal links point at the billing
 * hosts, which the README maps to loopback, where this app answers that nothing was charged; the
 * entitlement stays unpaid.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DradaTo.AccountApi;

public sealed class Account(string token, string storeToken)
{
    public string Token { get; } = token;
    public string StoreToken { get; } = storeToken;
    public Dictionary<string, Device> Devices { get; } = [];
    /// <summary>
    /// The region of a paid dedicated address; billing here never sets it.
    /// </summary>
    public string? DedicatedRegion { get; set; }
}
public sealed record Device(string Id, string Session, string Fingerprint);
sealed record Grant(string AccountId, string Purpose, string Region, string Commitment, string License, string Text, DateTimeOffset Expires, string AuthorizedUntil);
sealed record Credential(string AccountId, string Region, int Generation, string License);

public sealed class ApiStore
{
    public static readonly string[] Regions = ["tokyo", "singapore", "los-angeles", "frankfurt", "london"];
    public Dictionary<string, Account> Accounts { get; } = [];
    internal readonly Dictionary<string, Grant> Grants = [];
    internal readonly Dictionary<string, Grant> GrantsByKey = [];
    internal readonly Dictionary<string, Credential> Credentials = [];
    internal readonly Dictionary<string, object> Receipts = [];
}

public static class AccountApi
{
    const int DeviceLimit = 5;
    public static void Main(string[] args) => Build(args).Run();
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<ApiStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<ApiStore>();
        app.Use(async (context, next) =>
        {
            // A body that is not the JSON a path expects is a bad request, as on the real API.
            try { await next(context); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or BadHttpRequestException)
            { context.Response.StatusCode = 400; await context.Response.WriteAsJsonAsync(new { error = "invalid_request" }); }
        });
        Map(app, store);
        return app;
    }
    static IResult Fail(int status, string error) => Results.Json(new { error }, statusCode: status);
    static string S(JsonElement body, string name) => body.GetProperty(name).GetString() ?? throw new InvalidOperationException();
    static Account? Owner(ApiStore store, HttpRequest request, string accountId) =>
        store.Accounts.TryGetValue(accountId, out var account) && request.Headers["x-jaldatra-account-token"] == account.Token ? account : null;
    static Device? Session(Account account, string? deviceId, string? session) =>
        deviceId is not null && account.Devices.TryGetValue(deviceId, out var device) && device.Session == session ? device : null;
    static Device? Session(Account account, HttpRequest request) => Session(account, request.Headers["x-jaldatra-device-id"], request.Headers["x-jaldatra-session-token"]);
    static string Hex(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    static bool RequestKey(JsonElement body) => S(body, "requestKey") is { Length: >= 16 and <= 120 };

    static void Map(WebApplication app, ApiStore store)
    {
        app.MapPost("/v1/accounts", (HttpRequest request, JsonElement body) =>
        {
            string id = S(body, "accountId"), token = S(body, "accountAccessToken"), storeToken = S(body, "appStoreAccountToken");
            if (!Guid.TryParseExact(storeToken, "D", out _) || request.Headers["idempotency-key"] != "jaldatra-account-create:" + storeToken || id.Length is < 8 or > 80 || token.Length is < 16 or > 160) return Fail(400, "invalid_request");
            lock (store)
            {
                // A repeated create with the same values is answered again; another owner of the id is a conflict.
                if (store.Accounts.TryGetValue(id, out var existing) && (existing.Token != token || existing.StoreToken != storeToken)) return Fail(409, "account_exists");
                store.Accounts.TryAdd(id, new Account(token, storeToken));
            }
            return Results.Json(new { accountId = id, accountAccessToken = token, appStoreAccountToken = storeToken });
        });
        app.MapPost("/v1/accounts/restore", (JsonElement body) =>
        {
            string id = S(body, "supportCode"), key = S(body, "recoveryKey");
            lock (store)
                return store.Accounts.TryGetValue(id, out var account) && account.Token == key
                    ? Results.Json(new { accountId = id, accountAccessToken = key, appStoreAccountToken = account.StoreToken }) : Fail(404, "account_not_found");
        });
        app.MapPost("/v1/devices", (HttpRequest request, JsonElement body) =>
        {
            string id = S(body, "accountId"), fingerprint = S(body, "deviceFingerprint"), session = S(body, "requestedSessionToken");
            if (fingerprint.Length < 16 || session.Length < 35 || S(body, "platform") != "windows") return Fail(400, "invalid_request");
            lock (store)
            {
                if (Owner(store, request, id) is not { } account) return Fail(403, "auth");
                // A device registering again with its fingerprint keeps its id and takes the new session.
                var device = account.Devices.Values.FirstOrDefault(d => d.Fingerprint == fingerprint);
                if (device is null && account.Devices.Count >= DeviceLimit) return Fail(409, "device_limit_reached");
                device = new Device(device?.Id ?? Guid.NewGuid().ToString("D"), session, fingerprint);
                account.Devices[device.Id] = device;
                return Results.Json(new { accountId = id, deviceId = device.Id, sessionToken = session });
            }
        });
        app.MapGet("/v1/accounts/{id}/entitlement", (HttpRequest request, string id) =>
        {
            lock (store)
            {
                if (!store.Accounts.TryGetValue(id, out var account) || Session(account, request) is null) return Fail(401, "auth");
                return Results.Json(new { accountId = id, plan = "free", status = "inactive", deviceCount = account.Devices.Count, deviceLimit = DeviceLimit });
            }
        });
        app.MapPost("/v1/device-sessions/revoke", (HttpRequest request, JsonElement body) =>
        {
            lock (store)
            {
                if (Owner(store, request, S(body, "accountId")) is not { } account || Session(account, request) is not { } device || device.Fingerprint != S(body, "deviceFingerprint")) return Fail(403, "auth");
                account.Devices.Remove(device.Id);
                return Results.Json(new { revoked = true });
            }
        });
        // Billing answers with a link and changes nothing: the entitlement stays unpaid.
        IResult Billing(HttpRequest request, JsonElement body, string host, string path)
        {
            var id = S(body, "accountId");
            if (!RequestKey(body)) return Fail(400, "invalid_request");
            if (body.TryGetProperty("interval", out var interval) && interval.GetString() is not ("weekly" or "monthly" or "quarterly" or "yearly")) return Fail(400, "invalid_request");
            if (body.TryGetProperty("region", out var region) && Array.IndexOf(ApiStore.Regions, region.GetString()) < 0) return Fail(400, "invalid_request");
            lock (store)
            {
                if (Owner(store, request, id) is null) return Fail(403, "auth");
                if (body.TryGetProperty("referralIntentId", out var intent) && intent.GetString() != Intent(id, S(body, "requestKey"))) return Fail(409, "referral_intent_mismatch");
            }
            return Results.Json(new { url = $"https://{host}/{path}/cs_stub_{Hex(id + ":" + S(body, "requestKey"))[..24]}" });
        }
        app.MapPost("/v1/billing/web/portal", (HttpRequest r, JsonElement b) => Billing(r, b, "billing.stripe.com", "p/session"));
        app.MapPost("/v1/billing/web/checkout", (HttpRequest r, JsonElement b) => S(b, "plan") is "standard" or "plus" ? Billing(r, b, "checkout.stripe.com", "c/pay") : Fail(400, "invalid_request"));
        app.MapPost("/v1/billing/web/feature-checkout", (HttpRequest r, JsonElement b) => S(b, "feature") == "dedicated_ip" ? Billing(r, b, "checkout.stripe.com", "c/pay") : Fail(400, "invalid_request"));
        app.MapPost("/v1/billing/web/private-ip-checkout", (HttpRequest r, JsonElement b) => Billing(r, b, "checkout.stripe.com", "c/pay"));
        app.MapGet("/{kind:regex(^(c|p)$)}/{**rest}", () => Results.Text("Billing stand-in: nothing was charged and the subscription stays unpaid."));
        app.MapPost("/v1/attributions/claim", (HttpRequest request, JsonElement body) =>
        {
            var code = S(body, "code");
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[A-Za-z0-9_-]{4,32}$")) return Fail(400, "invalid_request");
            lock (store) if (Owner(store, request, S(body, "accountId")) is null) return Fail(403, "auth");
            return Results.Json(new { code = code.ToUpperInvariant() });
        });
        app.MapPost("/v1/checkout/quote", (HttpRequest request, JsonElement body) =>
        {
            var id = S(body, "accountId");
            if (!RequestKey(body)) return Fail(400, "invalid_request");
            lock (store) if (Owner(store, request, id) is null) return Fail(403, "auth");
            return Results.Json(new { intentId = Intent(id, S(body, "requestKey")), plan = S(body, "plan"), interval = S(body, "interval") });
        });
        object Commerce() => new { availability = "available", availableRegions = ApiStore.Regions };
        app.MapGet("/v1/fixed-egress/catalog", () => Results.Json(new { schemaVersion = 1, products = new[] { new { feature = "dedicated_ip", commerce = Commerce() }, new { feature = "private_ip", commerce = Commerce() } } }));
        app.MapGet("/v1/private-ip/status", (HttpRequest request, string accountId) =>
        {
            lock (store)
                return Owner(store, request, accountId) is { } account
                    ? Results.Json(new { schemaVersion = 1, eligibility = account.Devices.Count > 0 ? "eligible" : "ineligible", state = "not_entitled", commerce = Commerce() }) : Fail(403, "auth");
        });
        app.MapGet("/v1/nodes", () => Results.Json(new { nodes = ApiStore.Regions.Select(region => new { region }) }));
        app.MapGet("/v2/tunnel/egress-observation", (HttpContext context, string challenge) =>
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(challenge, "^[0-9a-f]{32}$")) return Fail(400, "invalid_request");
            var address = context.Connection.RemoteIpAddress!;
            if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
            // Sent with a stated length, which the desktop requires.
            return Results.Bytes(JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, challenge, family = address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 4 : 6, address = address.ToString() }), "application/json");
        });
        MapDedicated(app, store);
    }
    static string Intent(string accountId, string requestKey) => "qi_" + Hex(accountId + ":" + requestKey)[..32];

    /// <summary>
    /// The server side of the commitment hashes: a 4-byte big-endian label length, the label, a
    /// 4-byte big-endian value length and the value, under SHA-256.
    /// </summary>
    static byte[] Bound(string domain, byte[] value)
    {
        var label = Encoding.UTF8.GetBytes("dradato:dedicated-ip:" + domain + ":v1");
        var bytes = new byte[8 + label.Length + value.Length];
        BinaryPrimitives.WriteInt32BigEndian(bytes, label.Length); label.CopyTo(bytes, 4);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(4 + label.Length), value.Length); value.CopyTo(bytes, 8 + label.Length);
        return SHA256.HashData(bytes);
    }
    static string Commit(string domain, string secret) => Convert.ToHexStringLower(Bound(domain, Convert.FromBase64String(secret.Replace('-', '+').Replace('_', '/') + "=")));
    static string CredentialOf(string credential) => Commit("credential-commitment", credential);
    static string LicenseOf(string license) => Commit("redeemer-license-commitment", license);
    static string OperationId(string credentialCommitment, string licenseCommitment, string purpose)
    {
        var raw = Bound("runtime-revocation-operation", JsonSerializer.SerializeToUtf8Bytes(new { credentialCommitment, licenseCommitment, purpose }));
        raw[6] = (byte)((raw[6] & 0x0F) | 0x80); raw[8] = (byte)((raw[8] & 0x3F) | 0x80);
        return new Guid(raw.AsSpan(0, 16), true).ToString("D");
    }
    static object Receipt(ApiStore store, string credentialCommitment, string licenseCommitment, string purpose)
    {
        var operationId = OperationId(credentialCommitment, licenseCommitment, purpose);
        // No tunnel runs here, so no session was cut: the receipt is final with a count of zero.
        var receipt = new { operationId, convergenceScope = "desired_set_only", establishedFlowTerminationAttested = false, runtimeConvergence = "not_applicable", revokedSessionCount = 0 };
        store.Receipts[operationId] = receipt;
        return receipt;
    }
    static string Iso(DateTimeOffset time) => time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    static bool DeviceSession(ApiStore store, JsonElement body) =>
        store.Accounts.TryGetValue(S(body, "accountId"), out var account) && Session(account, S(body, "deviceId"), S(body, "sessionToken")) is not null;

    static void MapDedicated(WebApplication app, ApiStore store)
    {
        const string path = "/v1/dedicated-ip/credentials/";
        app.MapPost(path + "issue", (JsonElement body) =>
        {
            string purpose = S(body, "purpose"), region = S(body, "region"), key = S(body, "requestKey"), commitment = S(body, "credentialCommitment"), license = S(body, "licenseSecret");
            if (!RequestKey(body) || S(body, "grantNonce").Length < 16 || Array.IndexOf(ApiStore.Regions, region) < 0) return Fail(400, "invalid_request");
            lock (store)
            {
                if (!DeviceSession(store, body)) return Fail(401, "auth");
                var accountId = S(body, "accountId");
                // A retry with the same request key gets the same grant while it lasts.
                if (!store.GrantsByKey.TryGetValue(key, out var grant) || grant.Expires <= DateTimeOffset.UtcNow)
                {
                    if (purpose == "claim")
                    {
                        if (store.Accounts[accountId].DedicatedRegion != region) return Fail(403, "dedicated_ip_not_entitled");
                        if (store.Credentials.Values.Any(c => c.AccountId == accountId)) return Fail(409, "dedicated_ip_claim_already_issued");
                    }
                    else if (purpose != "authorize") return Fail(400, "invalid_request");
                    else if (!store.Credentials.TryGetValue(commitment, out var held) || held.AccountId != accountId || held.License != LicenseOf(license)) return Fail(409, "dedicated_ip_credential_unavailable");
                    grant = new(accountId, purpose, region, commitment, LicenseOf(license), "dipg1." + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(48)),
                        DateTimeOffset.UtcNow.AddMinutes(4), Iso(DateTimeOffset.UtcNow.AddHours(48)));
                    store.GrantsByKey[key] = store.Grants[grant.Text] = grant;
                }
                return Results.Json(new { schemaVersion = 1, protocol = "commitment_token_v1", purpose = grant.Purpose, zeroKnowledgeClaimed = false, licenseGeneration = 1, grant = grant.Text, grantExpiresAt = Iso(grant.Expires), authorizationExpiresAt = grant.AuthorizedUntil });
            }
        });
        app.MapPost(path + "redeem", (JsonElement body) =>
        {
            var commitment = CredentialOf(S(body, "credential"));
            lock (store)
            {
                if (!store.Grants.TryGetValue(S(body, "grant"), out var grant) || grant.Expires <= DateTimeOffset.UtcNow) return Fail(404, "grant_not_found");
                if (grant.Commitment != commitment) return Fail(403, "auth");
                object? receipt = null;
                if (grant.Purpose == "claim")
                {
                    store.Credentials.TryAdd(commitment, new Credential(grant.AccountId, grant.Region, 1, grant.License));
                    receipt = Receipt(store, commitment, grant.License, "claim");
                }
                if (!store.Credentials.TryGetValue(commitment, out var credential)) return Fail(409, "dedicated_ip_credential_revoked");
                return Results.Json(new
                {
                    schemaVersion = 2, feature = "dedicated_ip", state = "active", locationLocked = true, assignment = new { region = credential.Region },
                    credentialGeneration = credential.Generation, authorizationExpiresAt = grant.AuthorizedUntil, runtimeRevocation = receipt,
                    privacy = new { crowdAnonymity = "single_credential_exit", allocationLinkage = "credential_commitment_separated", credentialRecovery = "device_secure_storage_required", customerDisclosureRequired = true, zeroKnowledgeClaimed = false }
                });
            }
        });
        app.MapPost(path + "status", (JsonElement body) =>
        {
            lock (store)
            {
                if (!DeviceSession(store, body)) return Fail(401, "auth");
                return store.Credentials.TryGetValue(S(body, "credentialCommitment"), out var credential) && credential.AccountId == S(body, "accountId")
                    ? Results.Json(new { region = credential.Region, credentialGeneration = credential.Generation }) : Fail(409, "dedicated_ip_credential_unavailable");
            }
        });
        app.MapPost(path + "recover", (JsonElement body) =>
        {
            string commitment = CredentialOf(S(body, "credential")), license = LicenseOf(S(body, "licenseSecret"));
            if (!RequestKey(body)) return Fail(400, "invalid_request");
            lock (store)
            {
                if (!DeviceSession(store, body)) return Fail(401, "auth");
                if (!store.Credentials.TryGetValue(commitment, out var credential) || credential.License != license || credential.AccountId != S(body, "accountId")) return Fail(409, "dedicated_ip_recoverable_assignment_missing");
                store.Credentials[commitment] = credential = credential with { Generation = credential.Generation + 1 };
                return Results.Json(new { credentialGeneration = credential.Generation, licenseGeneration = 1, region = credential.Region, runtimeRevocation = Receipt(store, commitment, license, "rotate"), replayed = false });
            }
        });
        app.MapPost(path + "revoke", (JsonElement body) =>
        {
            string commitment = CredentialOf(S(body, "credential")), license = LicenseOf(S(body, "licenseSecret"));
            lock (store)
            {
                if (!store.Credentials.TryGetValue(commitment, out var credential) || credential.License != license) return Fail(409, "dedicated_ip_credential_revoked");
                store.Credentials.Remove(commitment);
                return Results.Json(new { revoked = true, runtimeRevocation = Receipt(store, commitment, license, "revoke") });
            }
        });
        app.MapPost(path + "revocations/status", (JsonElement body) =>
        {
            // Only the holder of both secrets can read a receipt.
            var operationId = OperationId(CredentialOf(S(body, "credential")), LicenseOf(S(body, "licenseSecret")), S(body, "purpose"));
            if (operationId != S(body, "operationId")) return Fail(403, "auth");
            lock (store) return store.Receipts.TryGetValue(operationId, out var receipt) ? Results.Json(receipt) : Fail(404, "receipt_not_found");
        });
    }
}
