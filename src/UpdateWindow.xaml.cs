/*
 * Dialog for an available update: it shows the version and notes, and for a mandatory update keeps
 * the later button disabled. Updating downloads with a progress bar, shuts the application down on
 * success, and on failure restores the buttons and shows a warning.
 */
using JalmeRo.Services;
using System;
using System.Windows;

namespace JalmeRo.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _info;
        /// <summary>
        /// Set while a download runs so repeated clicks and the later button are ignored.
        /// </summary>
        private bool _busy;

        public UpdateWindow(UpdateInfo info)
        {
            InitializeComponent();
            _info = info;
            VersionLine.Text = $"Version {info.LatestVersion} · installiert: {UpdateService.CurrentVersion}";
            NotesText.Text = string.IsNullOrWhiteSpace(info.Notes) ? "Verbesserungen und Fehlerbehebungen." : info.Notes;
            if (info.Mandatory)
            {
                LaterButton.IsEnabled = false;
                LaterButton.ToolTip = "Dieses Update ist erforderlich.";
            }
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            UpdateButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressText.Text = "Update wird heruntergeladen …";

            // A Progress created on the UI thread reports back on it, so controls can be set
            // directly; a report of 0.42 shows 42 percent.
            var progress = new Progress<double>(p =>
            {
                ProgressBarCtrl.Value = p * 100;
                ProgressText.Text = $"Update wird heruntergeladen … {(int)(p * 100)}%";
            });

            var ok = await UpdateService.DownloadAndApplyAsync(_info, progress);
            if (ok)
            {
                ProgressText.Text = "Installation startet … die App wird neu gestartet.";
                // The pause keeps the message readable before shutdown.
                await Task.Delay(800);
                Application.Current.Shutdown();
            }
            else
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                UpdateButton.IsEnabled = true;
                // After a failure the later button returns only for optional updates.
                LaterButton.IsEnabled = !_info.Mandatory;
                _busy = false;
                MessageBox.Show("Das Update konnte nicht installiert werden. Bitte später erneut versuchen oder die neueste Version manuell von cloud-client.example/downloads laden.", "Update fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Setting DialogResult requires the window to have been opened with ShowDialog, as
            // CheckForUpdatesQuiet does.
            DialogResult = false;
            Close();
        }
    }
}
