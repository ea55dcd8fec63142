/*
 * Checks that AppSettings, SyncSettings and CredentialStore come back unchanged from their JSON
 * files and fall back to defaults for missing or corrupt files. Each test points the per-user
 * config folder at its own temporary directory and deletes it afterwards.
 */
using JalmeRo.Services;
using Xunit;

namespace JalmeRo.Tests;

public class SettingsTests : IDisposable
{
    private readonly string _folder;

    public SettingsTests()
    {
        // ApplicationData on Linux follows XDG_CONFIG_HOME.
        var home = Directory.CreateTempSubdirectory("torvario-config").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        // Only the expected path; nothing creates the folder until a Save or the test does.
        _folder = Path.Combine(home, "TorvaRio");
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_folder)!, true);

    [Fact]
    public void SavedValuesComeBackOnLoad()
    {
        // StartWithWindows is only saved, not applied, so the registry stays untouched.
        new AppSettings { MinimizeToTray = false, StartWithWindows = true, CheckUpdatesOnStart = false }.Save();
        new SyncSettings { Enabled = true, LocalFolder = "/home/a/Cloud", RemoteFolder = "/backup" }.Save();
        CredentialStore.Save("a@example.com", "geheim");

        var app = AppSettings.Load();
        Assert.False(app.MinimizeToTray);
        Assert.True(app.StartWithWindows);
        Assert.False(app.CheckUpdatesOnStart);
        var sync = SyncSettings.Load();
        Assert.True(sync.Enabled);
        Assert.Equal("/home/a/Cloud", sync.LocalFolder);
        Assert.Equal("/backup", sync.RemoteFolder);
        Assert.Equal("geheim", CredentialStore.Load()!.Password);

        // After Clear the file is gone, so Load sees an empty Email and returns null.
        CredentialStore.Clear();
        Assert.Null(CredentialStore.Load());
    }

    [Fact]
    public void MissingOrBrokenFilesGiveDefaults()
    {
        Assert.True(AppSettings.Load().MinimizeToTray);
        Assert.Equal("/sync", SyncSettings.Load().RemoteFolder);
        // Before any save the TorvaRio folder does not exist yet, which counts as a missing file.
        Assert.Null(CredentialStore.Load());

        Directory.CreateDirectory(_folder);
        foreach (var name in new[] { "settings.json", "sync.json", "credentials.json" })
            File.WriteAllText(Path.Combine(_folder, name), "{ kaputt");
        Assert.True(AppSettings.Load().CheckUpdatesOnStart);
        Assert.False(SyncSettings.Load().Enabled);
        Assert.Null(CredentialStore.Load());
    }
}
