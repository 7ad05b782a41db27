using System.Threading.Tasks;

namespace Dormetra.Core;

/// <summary>Words used this week against the plan's weekly limit (negative = unlimited).</summary>
public sealed record UsageInfo(int WordsUsed, int WordLimit);

public static class UsageService
{
    /// <summary>This week's usage from /v1/usage; null when signed out or on failure.</summary>
    public static Task<UsageInfo?> FetchUsageAsync() =>
        CredentialManager.Instance.GetAuthorizedAsync<UsageInfo>("/v1/usage");
}
