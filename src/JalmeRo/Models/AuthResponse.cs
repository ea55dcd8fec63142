namespace JalmeRo.Models;

/// <summary>Antwort der Anmeldung am Panel.</summary>
public sealed class AuthResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Token { get; set; }
    public string? AccountId { get; set; }
    public int DiskGb { get; set; }
    public int UsedMb { get; set; }
    // Fehlt, wenn die Antwort nur Zugangsdaten je Speicher liefert.
    public SftpCreds? Sftp { get; set; }
    public List<CloudSpace> Spaces { get; set; } = new();
}
