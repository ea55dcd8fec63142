/*
 * Stores whether syncing is on and which local and remote folders form the pair, as JSON through
 * SettingsFile; RemoteFolder defaults to /sync.
 */
namespace JalmeRo.Services;

/// <summary>Ordnerpaar der Synchronisation; gespeichert in sync.json.</summary>
public sealed class SyncSettings
{
    private const string FileName = "sync.json";

    public bool Enabled { get; set; }
    public string LocalFolder { get; set; } = "";
    public string RemoteFolder { get; set; } = "/sync";

    public static SyncSettings Load() => SettingsFile.Load<SyncSettings>(FileName);

    public void Save() => SettingsFile.Save(FileName, this);
}
