/*
 * Runs a background loop that compares a local folder tree with a remote one over a shared
 * SftpService and copies missing or newer files in either direction. Start and Stop switch the
 * loop through a CancellationTokenSource. Each pass walks subfolders recursively, logs to
 * LogService and catches errors per entry, so one failing file does not stop the rest.
 */
using Renci.SshNet.Sftp;

namespace JalmeRo.Services;

/// <summary>
/// Gleicht LocalFolder und RemoteFolder ab, beim Start und danach alle paar Sekunden: Dateien, die
/// nur auf einer Seite liegen, werden kopiert, bei Unterschieden gewinnt die neuere Seite. Die Kopie
/// behält die Änderungszeit der Quelle, damit sie beim nächsten Durchlauf als gleich gilt. Gelöscht
/// wird nichts.
/// </summary>
public sealed class SyncService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly SftpService _sftp;
    private readonly SyncSettings _settings;
    private CancellationTokenSource? _cts;

    public SyncService(SftpService sftp, SyncSettings settings)
    {
        _sftp = sftp;
        _settings = settings;
    }

    public bool Running => _cts != null;

    public void Start()
    {
        if (Running) return;
        // The loop captures its own token, so after Stop and a new Start the old loop still sees
        // its cancelled token and ends while the new one runs.
        var cts = _cts = new CancellationTokenSource();
        LogService.Info("sync", $"Sync gestartet: {_settings.LocalFolder} ⇄ {_settings.RemoteFolder}");
        Task.Run(() => Loop(cts.Token));
    }

    public void Stop()
    {
        if (!Running) return;
        // The loop stops at its next check; a file transfer already in progress runs to its end.
        _cts!.Cancel();
        _cts = null;
        LogService.Info("sync", "Sync gestoppt");
    }

    private async Task Loop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Ein Fehler beendet nur diesen Durchlauf, nicht die Schleife.
            try { SyncFolder(_settings.LocalFolder, _settings.RemoteFolder, token); }
            catch (Exception ex) { LogService.Error("sync", "Sync fehlgeschlagen: " + ex.Message); }
            // Cancelling during the wait throws OperationCanceledException, which is swallowed so
            // the while condition ends the loop.
            try { await Task.Delay(Interval, token); }
            catch (OperationCanceledException) { }
        }
    }

    private void SyncFolder(string local, string remote, CancellationToken token)
    {
        // Creates a missing folder on either side, so a subfolder that exists on only one side is
        // mirrored before its entries are compared.
        Directory.CreateDirectory(local);
        if (!_sftp.Exists(remote)) _sftp.CreateDirectory(remote);
        var remoteFiles = _sftp.List(remote).ToDictionary(f => f.Name);
        // Union merges local and remote names without duplicates and compares them
        // case-sensitively, so a name present on both sides is handled once.
        var names = Directory.EnumerateFileSystemEntries(local).Select(Path.GetFileName).Union(remoteFiles.Keys);
        foreach (var name in names)
        {
            if (token.IsCancellationRequested) return;
            var localPath = Path.Combine(local, name!);
            var remotePath = remote.TrimEnd('/') + "/" + name;
            remoteFiles.TryGetValue(name!, out var remoteFile);
            try
            {
                // A name that is a folder on either side recurses; anything else goes to SyncFile.
                if (Directory.Exists(localPath) || remoteFile?.IsDirectory == true)
                    SyncFolder(localPath, remotePath, token);
                else
                    SyncFile(localPath, remotePath, remoteFile);
            }
            catch (Exception ex) { LogService.Error("sync", $"{remotePath}: {ex.Message}"); }
        }
    }

    private void SyncFile(string localPath, string remotePath, ISftpFile? remoteFile)
    {
        // SFTP speichert die Änderungszeit auf Sekunden genau.
        var localTime = File.GetLastWriteTimeUtc(localPath);
        // Cuts the time to whole seconds, e.g. 12:00:05.7 becomes 12:00:05 and then equals a
        // remote 12:00:05, so neither side wins.
        localTime = localTime.AddTicks(-(localTime.Ticks % TimeSpan.TicksPerSecond));
        // Uploads when the remote file is missing or the local copy is strictly newer; equal times
        // reach neither branch.
        if (remoteFile == null || (File.Exists(localPath) && localTime > remoteFile.LastWriteTimeUtc))
        {
            _sftp.Upload(localPath, remotePath);
            _sftp.SetLastWriteTimeUtc(remotePath, localTime);
            LogService.Success("sync", "Hochgeladen: " + remotePath);
        }
        else if (remoteFile.IsRegularFile && (!File.Exists(localPath) || remoteFile.LastWriteTimeUtc > localTime))
        {
            // Reached only for a regular remote file when the local one is missing or older;
            // copying the remote time makes both sides equal on the next pass.
            _sftp.Download(remotePath, localPath);
            File.SetLastWriteTimeUtc(localPath, remoteFile.LastWriteTimeUtc);
            LogService.Success("sync", "Heruntergeladen: " + remotePath);
        }
    }
}
