/*
 * Runs an in-process account API on a loopback port and drives it through the desktop
 * AccountClient, checking local account storage, the account lifecycle from creation to
 * revocation, restore into a second store, and offer and billing links. InitializeAsync must run
 * before any test, because the shared HttpClient takes its base address from the started server's
 * first URL. DisposeAsync disposes the client, stops the server and deletes the temporary folder.
 * Each test builds its own AccountStore over that folder or a subfolder of it, so saved accounts
 * persist on disk between clients within one test.
 */
using DradaTo.AccountApi;
using Jaldatra.Desktop;
using Microsoft.Extensions.DependencyInjection;

namespace DradaTo.Tests;

public sealed class AccountTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so every test gets its own empty temp
    /// folder.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("dradato-").FullName;
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and the real URL can only be read from
    /// api.Urls after StartAsync.
    /// </summary>
    readonly Microsoft.AspNetCore.Builder.WebApplication api = AccountApi.AccountApi.Build(["--urls", "http://127.0.0.1:0"]);
    HttpClient http = null!;
    /// <summary>
    /// The trailing slash makes relative paths append under the base address instead of replacing
    /// its last segment.
    /// </summary>
    public async Task InitializeAsync() { await api.StartAsync(); http = new HttpClient { BaseAddress = new Uri(api.Urls.First() + "/") }; }
    public async Task DisposeAsync() { http.Dispose(); await api.DisposeAsync(); Directory.Delete(folder, true); }
    AccountClient Client(AccountStore store) => new(http, store);

    [Fact]
    public void StoreSavesReadsAndClears()
    {
        var store = new AccountStore(folder);
        Assert.Null(store.Read());
        // Assert.Equal below compares the saved and the read account by value, so Read must return
        // the same field values that Save wrote.
        var account = LocalAccount.New();
        store.Save(account);
        Assert.Equal(account, store.Read());
        store.Clear();
        Assert.Null(store.Read());
    }

    [Fact]
    public async Task AccountRunsFromCreateToRevoke()
    {
        var store = new AccountStore(folder); var client = Client(store);
        var account = await client.CreateAsync("en");
        Assert.False(account.PendingCreate); Assert.NotNull(account.DeviceId);
        // A newly created account starts on the free plan with status inactive, which is the
        // baseline for the later checks.
        Assert.Equal(new Rights("free", "inactive", 1, 5), await client.ReadRights(account));
        // Billing stays unpaid, so the claim is refused until the test grants the address.
        Assert.Equal("auth", (await Assert.ThrowsAsync<ClientFailure>(() => client.Dedicated(account, DedicatedAction.Claim, "tokyo"))).Code);
        // Writes the region straight into the server's ApiStore from its service container, and
        // the next Claim then succeeds.
        api.Services.GetRequiredService<ApiStore>().Accounts[account.AccountId].DedicatedRegion = "tokyo";
        // Claim with and without a region, Refresh and Recover all return the same active view, so
        // repeating them changes nothing once the region is held.
        Assert.Equal(new DedicatedView("ded_active", "tokyo", false, false, true), await client.Dedicated(account, DedicatedAction.Claim, "tokyo"));
        Assert.Equal(new DedicatedView("ded_active", "tokyo", false, false, true), await client.Dedicated(account, DedicatedAction.Refresh));
        Assert.Equal(new DedicatedView("ded_active", "tokyo", false, false, true), await client.Dedicated(account, DedicatedAction.Claim));
        Assert.Equal(new DedicatedView("ded_active", "tokyo", false, false, true), await client.Dedicated(account, DedicatedAction.Recover));
        Assert.Equal("ded_revoked", (await client.Dedicated(account, DedicatedAction.Revoke)).Message);
        // Revoking the dedicated address also clears the journal kept in the saved account.
        Assert.Null(store.Read()!.DedicatedJournal);
        // Revoking the account removes the local entry, and the server then rejects the old
        // credentials with code auth.
        await client.Revoke(account);
        Assert.Null(store.Read());
        Assert.Equal("auth", (await Assert.ThrowsAsync<ClientFailure>(() => client.ReadRights(account))).Code);
    }

    [Fact]
    public async Task RestoreChecksInputsAndRegistersANewDevice()
    {
        var first = await Client(new AccountStore(folder)).CreateAsync("en");
        // The restore side uses a separate store in a subfolder, so it starts signed out.
        var other = new AccountStore(Path.Combine(folder, "other")); var client = Client(other);
        // A seven-character id is rejected with fields, while a well-formed id with a wrong token
        // gets missing.
        Assert.Equal("fields", (await Assert.ThrowsAsync<ClientFailure>(() => client.RestoreAsync("1234567", first.AccountToken))).Code);
        Assert.Equal("missing", (await Assert.ThrowsAsync<ClientFailure>(() => client.RestoreAsync(first.AccountId, first.AccountToken + "x"))).Code);
        // Spaces around the id are trimmed; restore keeps the account id and store token but
        // registers a new device, which brings the count to 2.
        var restored = await client.RestoreAsync(" " + first.AccountId + " ", first.AccountToken);
        Assert.Equal((first.AccountId, first.StoreToken), (restored.AccountId, restored.StoreToken));
        Assert.NotEqual(first.DeviceId, restored.DeviceId);
        Assert.Equal(2, (await client.ReadRights(restored)).Count);
        // Once this store holds an account, any further restore is refused with sign_out_first,
        // even for a different id.
        Assert.Equal("sign_out_first", (await Assert.ThrowsAsync<ClientFailure>(() => client.RestoreAsync(LocalAccount.New().AccountId, first.AccountToken))).Code);
    }

    [Fact]
    public async Task OffersAndBillingLinksComeBackUnpaid()
    {
        var client = Client(new AccountStore(folder));
        var account = await client.CreateAsync("en");
        var offers = await client.FixedOffers(account);
        Assert.Contains(new FixedOffer("private_ip", "london"), offers);
        Assert.Equal(10, offers.Count);
        // Checkout returns a URL on the payment provider's checkout host, and an unknown period
        // such as weekly is refused with request.
        Assert.Equal("checkout.stripe.com", (await client.FixedCheckout(account, "en", offers[0], "monthly", new string('k', 16))).Host);
        Assert.Equal("request", (await Assert.ThrowsAsync<ClientFailure>(() => client.FixedCheckout(account, "en", offers[0], "weekly", new string('k', 16)))).Code);
        // A plan with a four-letter uppercase invite gets checkout and a three-letter lowercase
        // one is refused as bad_invite; with no plan, a billing portal link comes back instead.
        Assert.Equal("checkout.stripe.com", (await client.Billing(account, "en", "plus", "monthly", new string('k', 16), "ABCD")).Host);
        Assert.Equal("bad_invite", (await Assert.ThrowsAsync<ClientFailure>(() => client.Billing(account, "en", "plus", "monthly", new string('k', 16), "abc"))).Code);
        Assert.Equal("billing.stripe.com", (await client.Billing(account, "en", null, "monthly", new string('k', 16))).Host);
        // Creating links pays nothing, so the status stays inactive.
        Assert.Equal("inactive", (await client.ReadRights(account)).Status);
        Assert.Equal(5, (await client.Catalog()).Count);
    }
}
