/*
 * Wraps one SSH.NET SftpClient built from SftpCreds; Connect must run before any listing or
 * transfer, and Dispose ends the session. All calls block, so the pages call them inside Task.Run
 * and SyncService calls them from its background loop.
 */
using JalmeRo.Models;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace JalmeRo.Services;

/// <summary>SFTP-Sitzung zu einem Cloud-Speicher.</summary>
public sealed class SftpService : IDisposable
{
    private readonly SftpClient _client;

    /// <summary>
    /// Only hands the credentials to the client; no network traffic happens until Connect.
    /// </summary>
    public SftpService(SftpCreds creds) =>
        _client = new SftpClient(creds.Host, creds.Port, creds.Username, creds.Password);

    public bool IsConnected => _client.IsConnected;

    public void Connect() => _client.Connect();

    /// <summary>Inhalt eines Ordners ohne die Einträge "." und "..".</summary>
    public List<ISftpFile> List(string path) =>
        _client.ListDirectory(path).Where(f => f.Name is not "." and not "..").ToList();

    public bool Exists(string path) => _client.Exists(path);

    public void CreateDirectory(string path) => _client.CreateDirectory(path);

    /// <summary>Lädt eine lokale Datei hoch und überschreibt eine vorhandene.</summary>
    public void Upload(string localPath, string remotePath)
    {
        using var stream = File.OpenRead(localPath);
        _client.UploadFile(stream, remotePath, true);
    }

    public void Download(string remotePath, string localPath)
    {
        // File.Create truncates an existing local file before the download writes into it.
        using var stream = File.Create(localPath);
        _client.DownloadFile(remotePath, stream);
    }

    /// <summary>
    /// SyncService calls this after each upload so the remote copy carries the local time and both
    /// sides compare equal on the next pass.
    /// </summary>
    public void SetLastWriteTimeUtc(string remotePath, DateTime time) => _client.SetLastWriteTimeUtc(remotePath, time);

    public void Dispose() => _client.Dispose();
}
