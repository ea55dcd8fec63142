namespace JalmeRo.Models;

public sealed class FileItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public string Icon { get; set; } = "";
    public long Size { get; set; }
    public DateTime Modified { get; set; }

    // Listen ohne Vorlage (z. B. "Zuletzt geändert") zeigen diese Zeile.
    public override string ToString() =>
        $"{Icon} {Name}   {Modified:dd.MM.yyyy HH:mm}" + (IsDirectory ? "" : $"   {Size / 1024.0:0.#} KB");
}
