using Renci.SshNet.Sftp;

namespace JalmeRo.Models;

public sealed class FileItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public string Icon { get; set; } = "";
    public long Size { get; set; }
    public DateTime Modified { get; set; }

    /// <summary>Eintrag aus einem SFTP-Listing (Übersicht und Dateien).</summary>
    public static FileItem From(ISftpFile f) => new()
    {
        Name = f.Name,
        FullPath = f.FullName,
        IsDirectory = f.IsDirectory,
        Icon = f.IsDirectory ? "📁" : "📄",
        Size = f.IsDirectory ? 0 : f.Length,
        Modified = f.LastWriteTime
    };

    // Listen ohne Vorlage (z. B. "Zuletzt geändert") zeigen diese Zeile.
    public override string ToString() =>
        $"{Icon} {Name}   {Modified:dd.MM.yyyy HH:mm}" + (IsDirectory ? "" : $"   {Size / 1024.0:0.#} KB");
}
