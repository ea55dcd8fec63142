/*
 * Holds the user's app options and stores them as JSON through SettingsFile, so Load yields
 * defaults for a missing or unreadable file. ApplyAutoStart copies StartWithWindows and
 * StartMinimized into the current user's Run registry key and needs calling again after either
 * flag changes.
 */
using Microsoft.Win32;

namespace JalmeRo.Services;

/// <summary>Einstellungen der App; gespeichert in settings.json.</summary>
public sealed class AppSettings
{
    private const string FileName = "settings.json";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool CheckUpdatesOnStart { get; set; } = true;

    public static AppSettings Load() => SettingsFile.Load<AppSettings>(FileName);

    public void Save() => SettingsFile.Save(FileName, this);

    /// <summary>Trägt die App in den Autostart (Run-Schlüssel) ein oder entfernt sie; nur unter Windows.</summary>
    public void ApplyAutoStart()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The quotes keep a path with spaces intact, --minimized makes App start with only the
        // tray icon, and DeleteValue with false does not throw when no entry exists.
        if (StartWithWindows)
            key.SetValue("TorvaRio", $"\"{Environment.ProcessPath}\"" + (StartMinimized ? " --minimized" : ""));
        else
            key.DeleteValue("TorvaRio", false);
    }
}
