using System;
using System.Linq;

namespace Dormetra.Core;

/// <summary>
/// Default URLs for Dormetra services.
/// </summary>
public static class ApiConstants
{
    /// <summary>
    /// Base URL for the Dormetra API.
    /// </summary>
    public const string ApiBase = "https://api.voicehub.example";

    /// <summary>
    /// The base every API call is built on: the DORMETRA_API_BASE environment variable when set
    /// (e.g. http://127.0.0.1:8765 for the stand-in), else <see cref="ApiBase"/>.
    /// </summary>
    public static string EffectiveApiBase =>
        Environment.GetEnvironmentVariable("DORMETRA_API_BASE") is { Length: > 0 } configured
            ? configured.TrimEnd('/')
            : ApiBase;

    /// <summary>
    /// Base URL for the Dormetra website.
    /// </summary>
    public const string WebBase = "https://voicehub.example";

    /// <summary>
    /// The comparison is exact, so a subdomain not listed here, such as one under api, is refused.
    /// </summary>
    private static readonly string[] AllowedHosts =
    {
        "api.voicehub.example",
        "voicehub.example",
        "www.voicehub.example",
    };

    /// <summary>
    /// True only when <paramref name="url"/> is an absolute HTTPS URL whose host is one of
    /// Dormetra's own servers. Use this before opening in the browser or sending an Authorization
    /// header.
    /// </summary>
    internal static bool IsSafeUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        // Relative URLs fail here, so a bare path never reaches the scheme or host checks.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // Plain HTTP is refused even for an allowed host.
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        return AllowedHosts.Contains(uri.Host);
    }
}
