/*
 * Keeps e-mail and password as a JSON file through SettingsFile so App can sign in without the
 * login window at start; Clear deletes that file.
 */
namespace JalmeRo.Services;

/// <summary>Gespeicherte Anmeldedaten für die automatische Anmeldung beim Start.</summary>
public sealed class CredentialStore
{
    private const string FileName = "credentials.json";

    public string Email { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>null, wenn nichts (Lesbares) gespeichert ist.</summary>
    public static CredentialStore? Load()
    {
        var saved = SettingsFile.Load<CredentialStore>(FileName);
        // SettingsFile returns a default instance for a missing or unreadable file, and its empty
        // Email is turned into null here.
        return saved.Email.Length == 0 ? null : saved;
    }

    public static void Save(string email, string password) =>
        SettingsFile.Save(FileName, new CredentialStore { Email = email, Password = password });

    public static void Clear() => SettingsFile.Delete(FileName);
}
