/*
 * Tests LicenseService and LicenseStateStore against a loopback HTTP server that is built fresh
 * for each test on a random port. Its address goes into the environment variable the service
 * reads, and the saved state is reset first. Each LicenseService starts a refresh when built, and
 * the tests join it through AwaitBackgroundRefreshAsync before reading the snapshot. Refusal
 * leaves no trial, but a saved trial count is kept and only ever lowered. An activation is
 * rechecked when last validated 8 days ago but not 1 day ago, and with the server unreachable it
 * holds at 9 days and lapses at 11.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using MusicCleaner.Infrastructure.Licensing;
using StandInServer;

namespace MusicCleaner.Tests.Infrastructure;

/// <summary>
/// Runs against the refusing licence stand-in on loopback. Each test starts from an empty saved state
/// and sets MUSIC_CLEANER_LICENSE_BASE_URL itself; the tests of this class run one at a time.
/// </summary>
public sealed class LicenseServiceTests : IAsyncLifetime
{
    private const string BaseUrlVariable = "MUSIC_CLEANER_LICENSE_BASE_URL";
    /// <summary>
    /// Port 0 lets the operating system choose a free port; the real address is read from Urls
    /// after start.
    /// </summary>
    private readonly WebApplication _standIn = StandIn.Build(["--urls", "http://127.0.0.1:0"]);

    public async Task InitializeAsync()
    {
        await _standIn.StartAsync();
        // This is set only after StartAsync, since the bound port is known only then.
        Environment.SetEnvironmentVariable(BaseUrlVariable, _standIn.Urls.First());
        // Stores built without arguments share one saved state, so this reset is what every
        // service in the test loads.
        await new LicenseStateStore().SaveAsync(new LicenseLocalState(), CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await _standIn.DisposeAsync();
    }

    [Fact]
    public async Task ActivateAsync_IsRefusedAndTheSnapshotStaysUnactivated()
    {
        var service = await StartedServiceAsync();

        var reply = await service.ActivateAsync("user@example.com", "AAAA-BBBB-CCCC-DDDD");

        Assert.False(reply.Success);
        Assert.NotEmpty(reply.Message);
        // The server's error code reaches the caller unchanged.
        Assert.Equal("license_not_found", reply.Code);
        Assert.False((await service.AwaitBackgroundRefreshAsync()).IsActivated);
        // A second service built from the saved state also sees no activation, so the refused
        // attempt was not saved as one.
        Assert.False((await new LicenseService().AwaitBackgroundRefreshAsync()).IsActivated);
    }

    [Fact]
    public async Task RefreshAsync_AgainstTheRefusingServer_GivesNoTrial()
    {
        var snapshot = await (await StartedServiceAsync()).RefreshAsync();

        Assert.False(snapshot.IsActivated);
        // Nothing is saved and the server refuses, so the trial is neither available nor counted.
        Assert.False(snapshot.IsTrialAvailable);
        Assert.Equal(0, snapshot.TrialRemaining);
    }

    [Fact]
    public async Task RefusedServer_KeepsNoMoreTrialThanSaved_AndAChargeLowersIt()
    {
        // 17 used and 3 left of a limit of 20.
        await new LicenseStateStore().SaveAsync(new LicenseLocalState { TrialUsed = 17, TrialRemaining = 3, TrialLimit = 20 }, CancellationToken.None);
        var service = await StartedServiceAsync();

        var before = await service.AwaitBackgroundRefreshAsync();
        await service.ConsumeTrialAsync(2);
        var after = await service.RefreshAsync();

        Assert.True(before.IsTrialAvailable);
        Assert.Equal(3, before.TrialRemaining);
        // Consuming 2 of the 3 leaves 1, and the refresh against the refusing server neither
        // restores the count nor changes the limit of 20.
        Assert.Equal(1, after.TrialRemaining);
        Assert.Equal(20, after.TrialLimit);
    }

    [Fact]
    public async Task RefreshAsync_RevalidatesADueActivation_AndTheRefusalEndsIt()
    {
        var store = new LicenseStateStore();

        await store.SaveAsync(ActivatedState(validatedDaysAgo: 1), CancellationToken.None);
        // At 1 day the activation is not due for a check and stays active. At 8 days the refresh
        // asks the server, is refused, and writes the deactivation back to the store.
        var notDue = await new LicenseService().AwaitBackgroundRefreshAsync();
        await store.SaveAsync(ActivatedState(validatedDaysAgo: 8), CancellationToken.None);
        var due = await new LicenseService().AwaitBackgroundRefreshAsync();

        Assert.True(notDue.IsActivated);
        Assert.False(due.IsActivated);
        Assert.False((await store.LoadAsync(CancellationToken.None)).IsActivated);
    }

    [Fact]
    public async Task UnreachableServer_DoesNotThrow_AndHoldsAnActivationOnlyThroughTheOfflineGrace()
    {
        // Points the service at a loopback port with no listener, so every request fails to
        // connect.
        Environment.SetEnvironmentVariable(BaseUrlVariable, $"http://127.0.0.1:{ClosedLoopbackPort()}");
        var store = new LicenseStateStore();

        var fresh = await new LicenseService().AwaitBackgroundRefreshAsync();
        // With no server reachable, activation returns a failed reply instead of throwing.
        var reply = await (await StartedServiceAsync()).ActivateAsync("user@example.com", "AAAA-BBBB-CCCC-DDDD");
        await store.SaveAsync(ActivatedState(validatedDaysAgo: 9), CancellationToken.None);
        // 9 days without reaching the server is still within the offline grace; 11 days is past
        // it.
        var withinGrace = await new LicenseService().AwaitBackgroundRefreshAsync();
        await store.SaveAsync(ActivatedState(validatedDaysAgo: 11), CancellationToken.None);
        var pastGrace = await new LicenseService().AwaitBackgroundRefreshAsync();

        Assert.False(fresh.IsActivated);
        // A fresh state with the server unreachable gets no trial either.
        Assert.False(fresh.IsTrialAvailable);
        Assert.False(reply.Success);
        Assert.True(withinGrace.IsActivated);
        Assert.False(pastGrace.IsActivated);
    }

    [Fact]
    public async Task LicenseStateStore_RoundTripsTheSavedState()
    {
        var store = new LicenseStateStore();
        var saved = new LicenseLocalState
        {
            Email = "user@example.com",
            LicenseKey = "AAAA-BBBB-CCCC-DDDD",
            IsActivated = true,
            ActivatedAtUtc = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero),
            LastValidatedAtUtc = new DateTimeOffset(2026, 2, 3, 4, 5, 6, TimeSpan.Zero),
            LastMessage = "ok",
            TrialUsed = 4,
            TrialRemaining = 16,
            TrialLimit = 20,
            TrialLastSyncedAtUtc = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero)
        };

        await store.SaveAsync(saved, CancellationToken.None);
        var loaded = await new LicenseStateStore().LoadAsync(CancellationToken.None);

        // Every field must come back equal, timestamps included.
        Assert.Equivalent(saved, loaded, strict: true);
    }

    /// <summary>
    /// Joins the refresh each service starts, so no refresh outlives the step that made it.
    /// </summary>
    private static async Task<LicenseService> StartedServiceAsync()
    {
        var service = new LicenseService();
        await service.AwaitBackgroundRefreshAsync();
        return service;
    }

    private static LicenseLocalState ActivatedState(int validatedDaysAgo)
    {
        // Activation and last validation are both set to the given number of days before now, so
        // that age alone decides the outcome.
        var validated = DateTimeOffset.UtcNow.AddDays(-validatedDaysAgo);
        return new LicenseLocalState
        {
            Email = "user@example.com",
            LicenseKey = "AAAA-BBBB-CCCC-DDDD",
            IsActivated = true,
            ActivatedAtUtc = validated,
            LastValidatedAtUtc = validated
        };
    }

    /// <summary>
    /// Binds a listener on port 0, reads the port the system picked and stops again. This leaves a
    /// port that was just free and now has nothing listening, so connections to it are refused.
    /// </summary>
    private static int ClosedLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
