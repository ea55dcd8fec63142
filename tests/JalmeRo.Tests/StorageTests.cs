/*
 * Integration tests run the SFTP, media, sync and update services against a shared cloud stub.
 * Each test logs in to the stub, writes files straight into its data directory and checks what the
 * services list, find or copy. The sync test polls the static log under its lock, because copying
 * goes on after Start returns. The update tests point the static base URL first at the stub and
 * then at a port where nothing listens.
 */
using JalmeRo.Models;
using JalmeRo.Services;
using JalmeRo.ViewModels;
using Xunit;

namespace JalmeRo.Tests;

/// <summary>
/// The collection attribute and constructor parameter give every test here the same CloudStub
/// instance, and xUnit does not run tests of one collection in parallel.
/// </summary>
[Collection("stub")]
public class StorageTests(CloudStub stub)
{
    [Fact]
    public async Task SftpUploadShowsInListing()
    {
        var auth = await stub.LoginAsync();
        var local = Path.Combine(stub.DataDir, "upload.txt");
        File.WriteAllText(local, "Hallo");
        using var sftp = new SftpService(auth.Sftp!);
        sftp.Connect();
        Assert.True(sftp.IsConnected);
        sftp.Upload(local, "/upload.txt");

        var names = sftp.List("/").Select(f => f.Name).ToList();
        Assert.Contains("upload.txt", names);
        Assert.DoesNotContain(".", names);
        Assert.DoesNotContain("..", names);
        // Uploading to "/" lands under spaces/s1 in the stub's data directory, so the login's SFTP
        // root is that folder.
        Assert.Equal("Hallo", File.ReadAllText(Path.Combine(stub.DataDir, "spaces", "s1", "upload.txt")));

        // Host, port and user are kept and only the password is wrong, so Connect must throw for
        // the bad credentials alone.
        using var wrong = new SftpService(new SftpCreds { Host = auth.Sftp!.Host, Port = auth.Sftp.Port, Username = auth.Sftp.Username, Password = "falsch" });
        Assert.ThrowsAny<Exception>(wrong.Connect);
    }

    [Fact]
    public async Task MediaAreFoundInEveryFolder()
    {
        var auth = await stub.LoginAsync();
        var space = Path.Combine(stub.DataDir, "spaces", "s1");
        Directory.CreateDirectory(Path.Combine(space, "urlaub", "tag1"));
        File.WriteAllText(Path.Combine(space, "urlaub", "tag1", "strand.JPG"), "bild");
        File.WriteAllText(Path.Combine(space, "urlaub", "clip.mp4"), "video");
        File.WriteAllText(Path.Combine(space, "urlaub", "notiz.txt"), "text");
        using var sftp = new SftpService(auth.Sftp!);
        sftp.Connect();

        // The search goes into nested folders, matches the upper-case ".JPG" extension and skips
        // notiz.txt. Keys are full remote paths.
        var media = MediaItem.FindAll(sftp, "/").ToDictionary(m => m.FullPath, m => m.IsVideo);
        Assert.Equal(new Dictionary<string, bool> { ["/urlaub/tag1/strand.JPG"] = false, ["/urlaub/clip.mp4"] = true }, media);
    }

    [Fact]
    public async Task SyncCopiesBothWaysUntilStopped()
    {
        var auth = await stub.LoginAsync();
        var local = Directory.CreateDirectory(Path.Combine(stub.DataDir, "lokal")).FullName;
        var cloud = Path.Combine(stub.DataDir, "spaces", "s2", "sync");
        Directory.CreateDirectory(Path.Combine(cloud, "fotos"));
        File.WriteAllText(Path.Combine(local, "lokal.txt"), "v1");
        File.WriteAllText(Path.Combine(cloud, "fotos", "cloud.txt"), "aus der Cloud");
        var cloudTime = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(cloud, "fotos", "cloud.txt"), cloudTime);
        // The second space's root is spaces/s2, which is why the cloud folder above sits there.
        using var sftp = new SftpService(auth.Spaces[1].Sftp);
        sftp.Connect();
        // A cloud folder that is a file fails the first pass; the folder is read again at the next.
        File.WriteAllText(Path.Combine(stub.DataDir, "spaces", "s2", "datei"), "");
        var settings = new SyncSettings { LocalFolder = local, RemoteFolder = "/datei" };
        var sync = new SyncService(sftp, settings);

        sync.Start();
        Assert.True(sync.Running);
        await Until(() => Logged(e => e.Source == "sync" && e.Level == "Fehler"));
        // The same settings object is changed while sync runs, so the next pass picks up the new
        // folder.
        settings.RemoteFolder = "/sync";
        // A copy is complete only once its log entry is written.
        await Until(() => Logged(e => e.Message == "Hochgeladen: /sync/lokal.txt") && Logged(e => e.Message == "Heruntergeladen: /sync/fotos/cloud.txt"));
        Assert.Equal("aus der Cloud", File.ReadAllText(Path.Combine(local, "fotos", "cloud.txt")));
        // The download keeps the cloud file's modification time instead of stamping the local copy
        // with the current time.
        Assert.Equal(cloudTime, File.GetLastWriteTimeUtc(Path.Combine(local, "fotos", "cloud.txt")));

        File.WriteAllText(Path.Combine(local, "lokal.txt"), "v2");
        // Setting the local time a minute ahead makes it newer than the cloud copy, so a later
        // pass uploads v2.
        File.SetLastWriteTimeUtc(Path.Combine(local, "lokal.txt"), DateTime.UtcNow.AddMinutes(1));
        await Until(() => File.ReadAllText(Path.Combine(cloud, "lokal.txt")) == "v2");
        Assert.True(Logged(e => e.Source == "sync" && e.Message.Contains("lokal.txt")));

        sync.Stop();
        Assert.False(sync.Running);
        File.WriteAllText(Path.Combine(local, "spaet.txt"), "zu spät");
        // The wait gives any pass that might still run time to act, so a missing file shows that
        // Stop really halted syncing.
        await Task.Delay(TimeSpan.FromSeconds(7));
        Assert.False(File.Exists(Path.Combine(cloud, "spaet.txt")));
    }

    private static bool Logged(Func<LogEntry, bool> match)
    {
        // The lock is held while reading Entries because the sync service can add entries at the
        // same moment.
        lock (LogService.Lock) return LogService.Entries.Any(match);
    }

    private static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times every 200 ms, about 20 seconds, then asserts once more so a
        // timeout fails the test.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(200);
        Assert.True(done());
    }

    [Fact]
    public async Task UpdateFeedGivesNewestInstaller()
    {
        var releases = Directory.CreateDirectory(Path.Combine(stub.DataDir, "releases")).FullName;
        File.WriteAllText(Path.Combine(releases, "TorvaRio-Setup-1.9.0.exe"), "alt");
        // 1.10.0 must beat 1.9.0, which only works if versions compare by number and not as text.
        File.WriteAllText(Path.Combine(releases, "TorvaRio-Setup-1.10.0.exe"), "neu");
        File.WriteAllText(Path.Combine(releases, "TorvaRio-Setup-1.10.0.exe.txt"), "Schneller Sync.");

        UpdateService.PanelBaseUrl = stub.BaseUrl;
        var info = await UpdateService.CheckAsync();
        Assert.Equal("1.10.0", info!.LatestVersion);
        Assert.Equal("Schneller Sync.", info.Notes);
        Assert.Equal(stub.BaseUrl + "/releases/TorvaRio-Setup-1.10.0.exe", info.DownloadUrl);
        Assert.Equal("neu", await new HttpClient().GetStringAsync(info.DownloadUrl));

        // Nothing listens on port 1, and CheckAsync must return null instead of throwing.
        UpdateService.PanelBaseUrl = "http://127.0.0.1:1";
        Assert.Null(await UpdateService.CheckAsync());
    }

    [Fact]
    public void IsNewerComparesWithTheBuildsVersion()
    {
        Assert.True(UpdateService.IsNewer("999.0.0"));
        Assert.False(UpdateService.IsNewer(UpdateService.CurrentVersion));
        // An extra ".0" part counts as the same version, not a newer one.
        Assert.False(UpdateService.IsNewer(UpdateService.CurrentVersion + ".0"));
        Assert.False(UpdateService.IsNewer("0.0.1"));
        Assert.False(UpdateService.IsNewer("neu"));
    }
}
