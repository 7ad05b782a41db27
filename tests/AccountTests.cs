/*
 * Tests sign-in, sign-out and word usage against a freshly started stub server.
 * CredentialManager.Instance is one shared object, so each test either calls Logout first or signs
 * in through StubServer.SignInAsync, which logs out itself. Disposing the stub at the end of each
 * test clears the API address again.
 */
using System.Threading.Tasks;
using Dormetra.Core;
using Dormetra.Models;
using Xunit;

namespace Dormetra.Tests;

public class AccountTests
{
    [Fact]
    public async Task SignInThroughTheFormGivesTheTypedName()
    {
        using var stub = new StubServer();
        int changes = 0;
        void Count() => changes++;
        // Logging out first makes the sign-in below the single change being counted.
        CredentialManager.Instance.Logout();
        CredentialManager.Instance.OnAuthChanged += Count;
        try
        {
            await CredentialManager.Instance.HandleAuthCallbackAsync(
                await StubServer.SignInFormAsync("Grace Hopper", "grace@example.com"));
        }
        finally
        {
            // The handler is removed even if the callback throws, so the shared manager does not
            // keep counting into later tests.
            CredentialManager.Instance.OnAuthChanged -= Count;
        }

        Assert.True(CredentialManager.Instance.IsLoggedIn);
        Assert.Equal("Grace Hopper", CredentialManager.Instance.UserName);
        Assert.Equal("free", CredentialManager.Instance.UserPlan);
        // Exactly one OnAuthChanged event is expected for a complete sign-in.
        Assert.Equal(1, changes);
    }

    [Fact]
    public async Task UsedCodeLeavesSignedOutManagerSignedOut()
    {
        using var stub = new StubServer();
        var link = await StubServer.SignInFormAsync("Ada Lovelace", "ada@example.com");
        await CredentialManager.Instance.HandleAuthCallbackAsync(link);
        CredentialManager.Instance.Logout();

        // The same callback link is replayed after logout; its code has already been used once, so
        // the manager must stay signed out.
        await CredentialManager.Instance.HandleAuthCallbackAsync(link);

        Assert.False(CredentialManager.Instance.IsLoggedIn);
    }

    [Fact]
    public async Task LogoutForgetsTheToken()
    {
        using var stub = new StubServer();
        await StubServer.SignInAsync();
        Assert.NotNull(await CredentialManager.Instance.GetAccessTokenAsync());

        CredentialManager.Instance.Logout();

        Assert.False(CredentialManager.Instance.IsLoggedIn);
        Assert.Null(await CredentialManager.Instance.GetAccessTokenAsync());
        Assert.Null(CredentialManager.Instance.UserName);
    }

    [Fact]
    public async Task UsageCountsTranscribedWords()
    {
        using var stub = new StubServer();
        await StubServer.SignInAsync();
        var before = await UsageService.FetchUsageAsync();

        var result = await new CloudTranscriber().TranscribeAsync(Speech.Say("hello world this is a test"), new AppSettings());
        var after = await UsageService.FetchUsageAsync();

        // Usage is read right after signing in on a fresh stub, so nothing has been counted yet.
        Assert.Equal(0, before!.WordsUsed);
        Assert.Equal(2500, after!.WordLimit);
        // The expected count comes from the returned text, not the spoken phrase: if six words
        // come back, six are counted.
        Assert.Equal(result!.Text.Split(' ').Length, after.WordsUsed);
    }

    [Fact]
    public async Task UsageIsNullWhenSignedOut()
    {
        using var stub = new StubServer();
        CredentialManager.Instance.Logout();

        Assert.Null(await UsageService.FetchUsageAsync());
    }
}
