using System;
using System.Net.Http;

namespace Dormetra.Core;

/// <summary>
/// The one HttpClient every API call shares, so connections are pooled across the app.
/// </summary>
public static class HttpService
{
    public static HttpClient Client { get; } = new() { Timeout = TimeSpan.FromSeconds(60) };
}
