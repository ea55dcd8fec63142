/*
 * Settings page that copies the stored AppSettings into checkboxes when constructed and writes
 * them back on Save. It also runs a manual update check through UpdateService and can open the
 * download link.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using JalmeRo.Services;

namespace JalmeRo.Views.Pages;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// This initial instance is replaced by AppSettings.Load() in the constructor.
    /// </summary>
    private AppSettings _settings = new();

    public SettingsPage()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        MinimizeToTrayChk.IsChecked = _settings.MinimizeToTray;
        StartWithWindowsChk.IsChecked = _settings.StartWithWindows;
        StartMinimizedChk.IsChecked = _settings.StartMinimized;
        AutoUpdateChk.IsChecked = _settings.CheckUpdatesOnStart;
        VersionTxt.Text = "Aktuelle Version: " + UpdateService.CurrentVersion;
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool. Comparing with true maps an indeterminate null state to
        // false.
        _settings.MinimizeToTray = MinimizeToTrayChk.IsChecked == true;
        _settings.StartWithWindows = StartWithWindowsChk.IsChecked == true;
        _settings.StartMinimized = StartMinimizedChk.IsChecked == true;
        _settings.CheckUpdatesOnStart = AutoUpdateChk.IsChecked == true;
        _settings.Save();
        SaveStatus.Text = "✓ Gespeichert";
        LogService.Info("settings", "Einstellungen gespeichert");
        // After two seconds the continuation runs off the UI thread, so Dispatcher.Invoke is
        // needed to clear the label. After two quick saves, the first timer clears the label
        // early.
        Task.Delay(2000).ContinueWith(_ => Dispatcher.Invoke(() => SaveStatus.Text = ""));
    }

    private async void CheckUpdate_Click(object s, RoutedEventArgs e)
    {
        // The button stays disabled while the check is in flight so checks cannot overlap.
        CheckUpdateBtn.IsEnabled = false;
        UpdateStatusTxt.Text = "Prüfe Updates …";
        var info = await UpdateService.CheckAsync();
        CheckUpdateBtn.IsEnabled = true;
        // A null result is reported as the update server being unreachable.
        if (info == null)
        {
            UpdateStatusTxt.Text = "Konnte Update-Server nicht erreichen.";
            UpdateStatusTxt.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["DangerBrush"];
            return;
        }
        // Any result where IsNewer is false is shown as up to date.
        if (UpdateService.IsNewer(info.LatestVersion))
        {
            UpdateStatusTxt.Text = $"Neue Version {info.LatestVersion} verfügbar!";
            UpdateStatusTxt.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"];
            var r = MessageBox.Show(
                $"Version {info.LatestVersion} ist verfügbar (aktuell: {UpdateService.CurrentVersion}).\n\nJetzt herunterladen?",
                "Update verfügbar", MessageBoxButton.YesNo, MessageBoxImage.Information);
            // UseShellExecute is required so the URL opens in the default handler. Without it,
            // .NET would try to start the URL as an executable and throw.
            if (r == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(info.DownloadUrl) { UseShellExecute = true });
        }
        else
        {
            UpdateStatusTxt.Text = "Du nutzt die neueste Version.";
            UpdateStatusTxt.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SuccessBrush"];
        }
    }
}
