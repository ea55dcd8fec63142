namespace JalmeRo.Models;

/// <summary>Ein Cloud-Speicher des Kontos mit eigenen SFTP-Zugangsdaten.</summary>
public sealed class CloudSpace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int DiskGb { get; set; }
    public int UsedMb { get; set; }
    public SftpCreds Sftp { get; set; } = new();
}
