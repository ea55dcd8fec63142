/*
 * Starts a Python server script as a child process with a fresh temporary data folder and an
 * accounts file holding one user with two spaces, then reads the HTTP port from its first output
 * line. Tests share it through the stub collection, and Dispose kills the process and deletes the
 * folder.
 */
using System.Diagnostics;
using JalmeRo.Models;
using JalmeRo.Services;
using Xunit;

namespace JalmeRo.Tests;

/// <summary>Starts stubs/cloud_server.py on free loopback ports with its own data folder and accounts.</summary>
public sealed class CloudStub : IDisposable
{
    public const string Email = "test@example.com", Password = "geheim";
    private readonly Process _server;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("torvario-stub").FullName;
    public string BaseUrl { get; }

    public CloudStub()
    {
        var script = Path.GetFullPath("stubs/cloud_server.py", FindRepo());
        var accounts = Path.Combine(DataDir, "accounts.json");
        File.WriteAllText(accounts, $$"""
            [{"email": "{{Email}}", "password": "{{Password}}", "spaces": [
              {"id": "s1", "name": "Privat", "disk_gb": 10, "username": "cloud-test-1", "password": "pw1"},
              {"id": "s2", "name": "Arbeit", "disk_gb": 20, "username": "cloud-test-2", "password": "pw2"}]}]
            """);
        // Port 0 lets the script choose free ports; the interpreter path is fixed, so the tests
        // need python3 at that location.
        _server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
            [script, "--data", DataDir, "--accounts", accounts, "--http-port", "0", "--sftp-port", "0"])
        { RedirectStandardOutput = true })!;
        // Blocks until the script prints its first line; the port is the text after '=' in its
        // second space-separated word, e.g. "ready http=5123" gives 5123.
        var ready = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start");
        BaseUrl = "http://127.0.0.1:" + ready.Split(' ')[1].Split('=')[1];
    }

    public async Task<AuthResponse> LoginAsync()
    {
        var auth = await new ApiClient(BaseUrl).LoginAsync(Email, Password);
        Assert.True(auth.Success, auth.Message);
        return auth;
    }

    private static string FindRepo()
    {
        // Walks up from the test binary folder until the script appears; at the root
        // GetDirectoryName returns null and the next Path.Combine throws.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs/cloud_server.py"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public void Dispose()
    {
        _server.Kill();
        Directory.Delete(DataDir, true);
    }
}

/// <summary>
/// Ties the collection name used by ApiClientTests to one shared CloudStub.
/// </summary>
[CollectionDefinition("stub")]
public sealed class StubCollection : ICollectionFixture<CloudStub>;
