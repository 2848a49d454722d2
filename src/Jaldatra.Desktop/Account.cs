/*
 * The locally stored account and the small types the account client hands to the window.
 * AccountStore keeps the one LocalAccount as JSON in a file and replaces it atomically.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jaldatra.Desktop;

/// <summary>
/// PendingCreate stays true until the server has echoed the create; DeviceId stays null until the
/// device is registered. DedicatedJournal is the dedicated-address journal AccountClient rewrites.
/// </summary>
public sealed record LocalAccount(string AccountId, string AccountToken, string StoreToken, bool PendingCreate, string? DeviceId,
    string DeviceName, string Fingerprint, string SessionToken, string? DedicatedOrigin = null)
{
    public JsonElement? DedicatedJournal { get; set; }
    /// <summary>
    /// A fresh account: a 32-character id, a D-form Guid store token, a 32-character fingerprint
    /// and 43-character URL-safe secrets for the access and session tokens.
    /// </summary>
    public static LocalAccount New() => new(Guid.NewGuid().ToString("N"), Secret(), Guid.NewGuid().ToString("D"), true, null, Environment.MachineName, NewFingerprint(), Secret());
    /// <summary>
    /// A restored account, already created on the server, with a new device identity.
    /// </summary>
    public static LocalAccount ForDevice(string accountId, string key, string storeToken) => new(accountId, key, storeToken, false, null, Environment.MachineName, NewFingerprint(), Secret());
    static string Secret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string NewFingerprint() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}

public sealed class AccountStore(string path)
{
    readonly string file = Path.Combine(path, "account.json");
    public LocalAccount? Read() => File.Exists(file) ? JsonSerializer.Deserialize<LocalAccount>(File.ReadAllBytes(file)) : null;
    /// <summary>
    /// Writes a ".new" file and moves it over the old one, as SavePreferences does.
    /// </summary>
    public void Save(LocalAccount account)
    {
        Directory.CreateDirectory(path); File.WriteAllBytes(file + ".new", JsonSerializer.SerializeToUtf8Bytes(account)); File.Move(file + ".new", file, true);
    }
    public void Clear() => File.Delete(file);
}

public sealed record Rights(string Plan, string Status, int Count, int Limit);
public sealed record FixedOffer(string Feature, string Region);
public sealed class ClientFailure(string code) : Exception(code) { public string Code { get; } = code; }

internal static class Options
{
    /// <summary>
    /// The service writes lower-case names; matching ignores case.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
