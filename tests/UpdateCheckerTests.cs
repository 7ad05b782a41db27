/*
 * Runs UpdateChecker.CheckNowAsync against stubs that report chosen versions and checks both the
 * raised UpdateInfo and UpdateState.Shared. CheckAsync collects the events raised during a single
 * check. One test sets the API address itself to a closed port, and it must clear that address
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dormetra.Core;
using Dormetra.Models;
using Xunit;

namespace Dormetra.Tests;

public class UpdateCheckerTests
{
    /// <summary>
    /// The handler is attached only for this one check and removed in finally, so the static event
    /// keeps no handler from an earlier test.
    /// </summary>
    private static async Task<List<UpdateInfo>> CheckAsync()
    {
        var raised = new List<UpdateInfo>();
        void Record(UpdateInfo info) => raised.Add(info);
        UpdateChecker.OnUpdateChecked += Record;
        try { await UpdateChecker.CheckNowAsync(); }
        finally { UpdateChecker.OnUpdateChecked -= Record; }
        return raised;
    }

    [Fact]
    public async Task NewerLatestIsAnAvailableUpdate()
    {
        // A force date five days out should give a DaysUntilForce of 5.
        var forceDate = DateTime.UtcNow.Date.AddDays(5).ToString("yyyy-MM-dd");
        using var stub = new StubServer(new Dictionary<string, string>
        {
            ["STUB_LATEST_VERSION"] = "99.0.0",
            ["STUB_FORCE_DATE"] = forceDate,
        });
        // The time is taken before the check so the stored check time can be compared against it.
        var before = DateTimeOffset.UtcNow;

        var raised = await CheckAsync();

        var info = Assert.Single(raised);
        Assert.Equal(UpdateStatus.UpdateAvailable, info.Status);
        Assert.Equal(UpdateChecker.AppVersion, info.CurrentVersion);
        Assert.Equal("99.0.0", info.LatestVersion);
        var state = UpdateState.Shared;
        Assert.True(state.UpdateAvailable);
        // Without a minimum version, a newer latest version is offered as an update but is not
        // forced.
        Assert.False(state.ForceUpdate);
        Assert.Equal("99.0.0", state.LatestVersion);
        Assert.Equal("https://voicehub.example/download", state.UpdateUrl);
        Assert.Equal(forceDate, state.ForceDate);
        Assert.Equal(5, state.DaysUntilForce);
        Assert.True(AppSettings.Instance.LastVersionCheckUtc >= before);
    }

    [Fact]
    public async Task MinimumAboveCurrentForcesTheUpdate()
    {
        using var stub = new StubServer(new Dictionary<string, string>
        {
            ["STUB_LATEST_VERSION"] = "99.0.0",
            ["STUB_MINIMUM_VERSION"] = "98.0.0",
        });

        var info = Assert.Single(await CheckAsync());

        Assert.Equal(UpdateStatus.ForceUpdate, info.Status);
        Assert.True(UpdateState.Shared.ForceUpdate);
    }

    [Fact]
    public async Task SameVersionIsUpToDate()
    {
        using var stub = new StubServer();

        var info = Assert.Single(await CheckAsync());

        // The stub's default versions lead to an up-to-date result.
        Assert.Equal(UpdateStatus.UpToDate, info.Status);
        Assert.False(UpdateState.Shared.UpdateAvailable);
    }

    [Fact]
    public async Task UnreachableServiceRaisesNothing()
    {
        // Port 9 on loopback has no listener here, so the request is refused.
        Environment.SetEnvironmentVariable("DORMETRA_API_BASE", "http://127.0.0.1:9");
        try
        {
            // A refused connection raises no event at all.
            Assert.Empty(await CheckAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("DORMETRA_API_BASE", null);
        }
    }
}
