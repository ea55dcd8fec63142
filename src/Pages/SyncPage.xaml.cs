/*
 * Page that starts and stops a SyncService between a chosen local folder and a remote path, using
 * the SftpService passed to Attach. Folder values come from SyncSettings when the page is built.
 * The start button saves them before starting, while AutoStart uses the stored values without
 * saving. StopSync drops the service so a later start builds a new one. Log entries from source
 * "sync" are shown newest first and capped at 200 lines.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JalmeRo.Models;
using JalmeRo.Services;

namespace JalmeRo.Views.Pages;

public partial class SyncPage : UserControl
{
    private SftpService? _sftp;
    private SyncService? _sync;
    private SyncSettings _settings = new();
    public ObservableCollection<LogEntry> SyncEntries { get; } = new();

    public SyncPage()
    {
        InitializeComponent();
        _settings = SyncSettings.Load();
        LocalPathBox.Text = _settings.LocalFolder;
        // An empty stored remote path is shown as "/sync", the same default used when starting.
        RemotePathBox.Text = string.IsNullOrEmpty(_settings.RemoteFolder) ? "/sync" : _settings.RemoteFolder;
        SyncLogList.ItemsSource = SyncEntries;
        UpdateStatus(false);
        // The page subscribes before backfilling. Reversing and then inserting each entry at index
        // 0 keeps LogService.Entries order: [a,b,c] becomes c, then b,c, then a,b,c.
        LogService.Added += OnLogAdded;
        foreach (var e in LogService.Entries.Where(e => e.Source == "sync").Reverse())
            SyncEntries.Insert(0, e);

        // Status korrekt setzen, wenn der Tab sichtbar wird.
        IsVisibleChanged += (_, _) => { if (IsVisible) UpdateStatus(_sync?.Running == true); };
    }

    /// <summary>
    /// Must be called before AutoStart or the start button can do anything. Without it AutoStart
    /// returns silently and the button shows "SFTP nicht verbunden."
    /// </summary>
    public void Attach(SftpService sftp) => _sftp = sftp;

    /// <summary>Sync direkt im Hintergrund starten (ohne UI-Zutun).</summary>
    public void AutoStart()
    {
        // AutoStart returns without a message if sync is already running, no SFTP service is
        // attached, no folder is set or the folder does not exist.
        if (_sync != null && _sync.Running) return;
        if (_sftp == null || string.IsNullOrEmpty(_settings.LocalFolder)) return;
        if (!Directory.Exists(_settings.LocalFolder)) return;
        // A service kept from an earlier stop is reused. It was built with this same settings
        // object.
        _sync ??= new SyncService(_sftp, _settings);
        _sync.Start();
        // Before the page is loaded, the status is not touched here. The visibility handler sets
        // it when the tab is shown.
        if (IsLoaded) UpdateStatus(true);
    }

    /// <summary>Sync sauber stoppen (z. B. beim Beenden der App).</summary>
    public void StopSync()
    {
        // Setting _sync to null makes the next start create a fresh SyncService. The button's stop
        // path keeps the old instance.
        _sync?.Stop();
        _sync = null;
        if (IsLoaded) UpdateStatus(false);
    }

    private void OnLogAdded(LogEntry e)
    {
        if (e.Source != "sync") return;
        // Entries can arrive from any thread, so the insert runs on the UI thread. Invoke blocks
        // the logging thread until the insert is done.
        Dispatcher.Invoke(() =>
        {
            SyncEntries.Insert(0, e);
            // New entries go in at index 0, so the oldest entry is dropped from the end once the
            // list passes 200.
            if (SyncEntries.Count > 200) SyncEntries.RemoveAt(SyncEntries.Count - 1);
        });
    }

    private void PickLocal_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = "Lokalen Ordner für Sync wählen" };
        if (dlg.ShowDialog() == true) LocalPathBox.Text = dlg.FolderName;
    }

    private void Toggle_Click(object s, RoutedEventArgs e)
    {
        if (_sync != null && _sync.Running)
        {
            _sync.Stop();
            UpdateStatus(false);
        }
        else
        {
            // Only blank input is rejected here. Unlike AutoStart, this path does not check that
            // the folder exists.
            if (_sftp == null) { MessageBox.Show("SFTP nicht verbunden."); return; }
            if (string.IsNullOrWhiteSpace(LocalPathBox.Text))
            { MessageBox.Show("Bitte lokalen Ordner wählen."); return; }
            // The settings are saved with Enabled set to true before starting. Stopping through
            // this button neither clears Enabled nor saves.
            _settings.LocalFolder = LocalPathBox.Text;
            _settings.RemoteFolder = string.IsNullOrWhiteSpace(RemotePathBox.Text) ? "/sync" : RemotePathBox.Text;
            _settings.Enabled = true;
            _settings.Save();
            _sync ??= new SyncService(_sftp, _settings);
            _sync.Start();
            UpdateStatus(true);
        }
    }

    private void UpdateStatus(bool running)
    {
        StatusDot.Fill = (System.Windows.Media.Brush)Application.Current.Resources[running ? "SuccessBrush" : "MuteBrush"];
        StatusText.Text = running ? "Sync läuft" : "Inaktiv";
        ToggleBtn.Content = running ? "Sync stoppen" : "Sync starten";
    }
}
