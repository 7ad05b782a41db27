/*
 * Runs the Python stub API as a child process for one test. The constructor starts it with port 0,
 * passes any extra settings as environment variables, reads the chosen port from the first line it
 * prints, and points DORMETRA_API_BASE at it. The sign-in helpers post the stub's form the way a
 * browser would and hand the resulting callback link to the shared CredentialManager. Dispose
 * clears the variable and stops the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Dormetra.Core;

namespace Dormetra.Tests;

/// <summary>
/// Starts stubs/api/server.py on a free port and points DORMETRA_API_BASE at it.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer() : this(new Dictionary<string, string>()) { }

    public StubServer(IDictionary<string, string> settings)
    {
        var start = new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(RepoRoot, "stubs", "api", "server.py"), "--port", "0" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // These variables reach only the child process, so each test can set its own STUB_
        // settings.
        foreach (var (name, value) in settings)
            start.Environment[name] = value;
        _process = Process.Start(start)!;
        // Error output is read and thrown away so the child never stalls on a full pipe.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        // The first line the stub prints on standard output is taken as its port; if it exits
        // before printing anything, start-up fails.
        var port = _process.StandardOutput.ReadLine()
            ?? throw new InvalidOperationException("the stand-in did not start");
        Environment.SetEnvironmentVariable("DORMETRA_API_BASE", $"http://127.0.0.1:{port}");
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // The search walks up from the test binaries until it finds the stub script, and
            // throws once it passes the filesystem root.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "api", "server.py")))
                dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/api/server.py");
            return dir.FullName;
        }
    }

    /// <summary>
    /// Fills in the stand-in's sign-in form as a browser would and returns the dormetra:// link
    /// it redirects to.
    /// </summary>
    public static async Task<Uri> SignInFormAsync(string name, string email)
    {
        var authUrl = new Uri(CredentialManager.Instance.GetGoogleAuthUrl());
        // Redirects are turned off so the final redirect's Location can be read instead of being
        // followed.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        (await client.GetAsync(authUrl)).EnsureSuccessStatusCode();
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["name"] = name,
            ["email"] = email,
            ["redirect_uri"] = HttpUtility.ParseQueryString(authUrl.Query)["redirect_uri"]!,
        });
        // The form is posted to the auth URL without its query string.
        var response = await client.PostAsync(authUrl.GetLeftPart(UriPartial.Path), form);
        if (response.StatusCode != HttpStatusCode.Redirect)
            throw new InvalidOperationException($"sign-in form answered {response.StatusCode}");
        return response.Headers.Location!;
    }

    /// <summary>Signs the shared CredentialManager in on this stand-in.</summary>
    public static async Task SignInAsync(string name = "Ada Lovelace", string email = "ada@example.com")
    {
        CredentialManager.Instance.Logout();
        await CredentialManager.Instance.HandleAuthCallbackAsync(await SignInFormAsync(name, email));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DORMETRA_API_BASE", null);
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored so cleanup can finish.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.WaitForExit();
        _process.Dispose();
    }
}
