/*
 * Collects every picture and video below a remote folder by recursing through SftpService listings
 * and filtering on the file extension; MediaPage sorts and shows the result.
 */
using JalmeRo.Services;

namespace JalmeRo.ViewModels;

/// <summary>Ein Bild oder Video im Speicher, wie die Medien-Seite es listet.</summary>
public sealed class MediaItem
{
    /// <summary>
    /// Extensions are compared after lowercasing, so .JPG matches; a file whose extension is in
    /// neither list is skipped.
    /// </summary>
    private static readonly string[] Pictures = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic"];
    private static readonly string[] Videos = [".mp4", ".mov", ".avi", ".mkv", ".webm", ".m4v"];

    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsVideo { get; set; }
    public long Size { get; set; }
    public DateTime Modified { get; set; }

    /// <summary>
    /// Size is shown in MiB with one decimal, e.g. 3145728 bytes shows as 3.0 MB.
    /// </summary>
    public override string ToString() =>
        $"{(IsVideo ? "🎬" : "🖼")} {FullPath}   {Size / 1048576.0:0.0} MB   {Modified:dd.MM.yyyy}";

    /// <summary>Alle Bilder und Videos unter folder, aus allen Unterordnern.</summary>
    public static List<MediaItem> FindAll(SftpService sftp, string folder)
    {
        var found = new List<MediaItem>();
        foreach (var f in sftp.List(folder))
        {
            // Each subfolder costs one more listing call, and folders themselves are never added.
            if (f.IsDirectory) { found.AddRange(FindAll(sftp, f.FullName)); continue; }
            var ext = Path.GetExtension(f.Name).ToLowerInvariant();
            var video = Videos.Contains(ext);
            if (video || Pictures.Contains(ext))
                found.Add(new MediaItem { Name = f.Name, FullPath = f.FullName, IsVideo = video, Size = f.Length, Modified = f.LastWriteTime });
        }
        return found;
    }
}
