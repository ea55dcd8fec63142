/*
 * Lets the user sign in through ApiClient and passes a successful response to ShowMain, which
 * opens MainWindow; App also calls ShowMain at start with saved credentials. Credentials are
 * stored and this window closes only when MainWindow actually opened.
 */
using System.Windows;
using JalmeRo.Models;
using JalmeRo.Services;

namespace JalmeRo.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Öffnet das Hauptfenster mit der Antwort der Anmeldung; false, wenn sie abgelehnt wurde oder
    /// keine SFTP-Zugangsdaten enthält. Ohne "sftp" auf oberster Ebene gilt der erste Speicher.
    /// </summary>
    public static bool ShowMain(AuthResponse auth)
    {
        // A top-level sftp block wins over per-space credentials; without it the first space's
        // login is used, and with no spaces creds stays null.
        var creds = auth.Sftp ?? auth.Spaces.FirstOrDefault()?.Sftp;
        if (!auth.Success || auth.Token == null || creds == null) return false;
        new MainWindow(auth.Token, creds, auth.DiskGb, auth.UsedMb, auth.Spaces, auth.AccountId).Show();
        return true;
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (email.Length == 0 || password.Length == 0)
        {
            ErrorText.Text = "Bitte E-Mail und Passwort eingeben.";
            return;
        }
        // The button stays disabled while the request runs, so a second click cannot start a
        // parallel sign-in; finally re-enables it on every path.
        LoginButton.IsEnabled = false;
        ErrorText.Text = "";
        try
        {
            var auth = await new ApiClient(App.PanelBaseUrl).LoginAsync(email, password);
            if (!auth.Success)
                ErrorText.Text = auth.Message ?? "Anmeldung fehlgeschlagen.";
            else if (!ShowMain(auth))
                ErrorText.Text = "Der Server hat keine SFTP-Zugangsdaten geliefert.";
            else
            {
                // Saved only after MainWindow opened, so a rejected or incomplete response never
                // replaces stored credentials.
                CredentialStore.Save(email, password);
                LogService.Success("auth", "Angemeldet als " + email);
                Close();
            }
        }
        catch (Exception ex) { ErrorText.Text = "Netzwerkfehler: " + ex.Message; }
        finally { LoginButton.IsEnabled = true; }
    }
}
