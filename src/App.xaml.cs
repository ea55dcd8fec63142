using System.Windows;
using System.Windows.Data;
using JalmeRo.Services;
using JalmeRo.Views;

namespace JalmeRo;

public partial class App : Application
{
    /// <summary>Adresse des Panels; TORVARIO_PANEL_URL überschreibt sie.</summary>
    public static string PanelBaseUrl { get; } =
        Environment.GetEnvironmentVariable("TORVARIO_PANEL_URL") ?? "https://cloud-client.example";

    /// <summary>Gestartet mit --minimized (Autostart): nur das Tray-Symbol zeigen.</summary>
    public static bool StartHidden { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartHidden = e.Args.Contains("--minimized");
        UpdateService.PanelBaseUrl = PanelBaseUrl;
        // Der Sync protokolliert aus Hintergrund-Threads; die Listen binden unter derselben Sperre.
        BindingOperations.EnableCollectionSynchronization(LogService.Entries, LogService.Lock);

        // Gespeicherte Zugangsdaten melden direkt an; ohne sie oder bei Ablehnung kommt die Anmeldung.
        var saved = CredentialStore.Load();
        if (saved != null)
        {
            try
            {
                var auth = await new ApiClient(PanelBaseUrl).LoginAsync(saved.Email, saved.Password);
                if (LoginWindow.ShowMain(auth)) return;
                LogService.Error("auth", "Automatische Anmeldung abgelehnt: " + auth.Message);
            }
            catch (Exception ex) { LogService.Error("auth", "Automatische Anmeldung fehlgeschlagen: " + ex.Message); }
        }
        new LoginWindow().Show();
    }
}
