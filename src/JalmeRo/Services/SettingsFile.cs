/*
 * Reads and writes objects as named JSON files in one per-user folder, which the settings, sync
 * and credential stores share.
 */
using System.Text.Json;

namespace JalmeRo.Services;

/// <summary>JSON-Dateien im Ordner "TorvaRio" unter den Anwendungsdaten des Benutzers.</summary>
internal static class SettingsFile
{
    private static string PathOf(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorvaRio", name);

    /// <summary>Fehlende oder unlesbare Datei: Standardwerte.</summary>
    public static T Load<T>(string name) where T : new()
    {
        // The bare catch maps a missing folder, a missing file or invalid JSON to new T(), and a
        // literal JSON null also becomes new T().
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(PathOf(name))) ?? new T(); }
        catch { return new T(); }
    }

    public static void Save<T>(string name, T value)
    {
        var path = PathOf(name);
        // Creates the folder on the first save; WriteAllText then replaces any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }

    public static void Delete(string name) => File.Delete(PathOf(name));
}
