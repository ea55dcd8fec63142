/*
 * Main application window: it receives an access token, SFTP credentials and quota from its
 * caller, lists the user's storage spaces, opens an SFTP session for the selected one and shows
 * lazily created pages in a content area chosen from the side navigation. On load it applies
 * autostart, loads the spaces and fills the switcher, connects, and only then may check for
 * updates. Switching space or logging out stops sync and disposes the session before anything else
 * changes. Quota figures come from the constructor, from each space and from the server, and feed
 * the sidebar and the overview page. A tray service is created only under the settings below and
 * is disposed on logout or application exit.
 */
using Microsoft.Win32;
using JalmeRo.Services;
using Renci.SshNet.Sftp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalmeRo.Models;
using JalmeRo.Views.Pages;

using System.Diagnostics;

namespace JalmeRo.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sent with every panel API call made here: the space list and the quota request.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// Replaced by the chosen space's credentials on a switch; ConnectAndInit assumes it is
        /// set.
        /// </summary>
        private SftpCreds? _creds;
        private List<CloudSpace> _spaces = new();
        private string _currentSpaceId = "";
        /// <summary>
        /// Set for the whole of SwitchSpace so selector changes raised meanwhile are ignored.
        /// </summary>
        private bool _switching;
        /// <summary>
        /// Set while PopulateSpaceSwitcher fills the selector, so the selection it makes is not
        /// taken as a user switch.
        /// </summary>
        private bool _populatingSpaces;
        private SftpService? _sftp;
        /// <summary>
        /// Quota in GB and MB; replaced by the space's values on a switch and by server values
        /// whenever the server reports a disk size above zero.
        /// </summary>
        private int _diskGb;
        private int _usedMb;

        /// <summary>
        /// Pages are created on first visit and then cached.
        /// </summary>
        private OverviewPage? _overview;
        private FilesPage? _files;
        private MediaPage? _media;
        private SyncPage? _sync;
        private ActivityPage? _activity;
        private SettingsPage? _settings;

        private TrayService? _tray;
        private AppSettings _appSettings = AppSettings.Load();

        public MainWindow(string token, SftpCreds creds, int diskGb, int usedMb, List<CloudSpace>? spaces = null, string? accountId = null)
        {
            InitializeComponent();
            _token = token;
            _creds = creds;
            _diskGb = diskGb;
            _usedMb = usedMb;

            _spaces = spaces ?? new List<CloudSpace>();
            // An explicit account id wins, else the first space, else empty; EnsureSpacesLoaded
            // fills an empty id later if it fetches spaces.
            _currentSpaceId = accountId ?? (_spaces.Count > 0 ? _spaces[0].Id : "");

            UserName.Text = NiceName(creds.Username);
            UserEmail.Text = "TorvaRio";
            UpdateSidebarQuota();

            if (_appSettings.MinimizeToTray)
            {
                // Don't hook tray while debugging, unless started hidden
                if (!Debugger.IsAttached || App.StartHidden)
                {
                    _tray = new TrayService(this);
                    _tray.HookClose();
                }
            }

            // Autostart: hide window immediately, only keep tray icon
            if (App.StartHidden && _tray != null)
            {
                // This needs a tray, so an autostarted window without one stays visible.
                ShowInTaskbar = false;
                Loaded += (_, _) => Hide();
            }

            // Order matters: spaces must be known before the switcher is filled, and the update
            // check waits until connecting has finished or failed, since ConnectAndInit catches
            // its own errors.
            Loaded += async (_, _) =>
            {
                _appSettings.ApplyAutoStart();

                await EnsureSpacesLoaded();
                PopulateSpaceSwitcher();

                await ConnectAndInit();

                // Auto-check for updates on start (not when started hidden)
                if (_appSettings.CheckUpdatesOnStart && !App.StartHidden)
                {
                    await CheckForUpdatesQuiet();
                }
            };

            Application.Current.Exit += (_, _) =>
            {
                // Clean up SFTP only on real exit
                try { _sftp?.Dispose(); _tray?.Dispose(); } catch { }
            };
        }

        /// <summary>Navigates to a page by nav tag (used by tray menu).</summary>
        public async void NavigateExternal(string tag)
        {
            // Select matching nav item
            foreach (var item in NavList.Items)
            {
                // Selecting the item keeps the navigation highlight in step with the page opened
                // from the tray.
                if (item is ListBoxItem lbi && (string?)lbi.Tag == tag)
                {
                    NavList.SelectedItem = lbi;
                    break;
                }
            }
            await NavigateTo(tag);
        }

        private async Task CheckForUpdatesQuiet()
        {
            var info = await UpdateService.CheckAsync();
            // The dialog appears only when the check returned data with a newer version; a null
            // result stays silent.
            if (info != null && UpdateService.IsNewer(info.LatestVersion))
            {
                LogService.Info("update", "Update verfügbar: " + info.LatestVersion);
                var dlg = new UpdateWindow(info) { Owner = this };
                dlg.ShowDialog();
            }
        }

        private async Task EnsureSpacesLoaded()
        {
            // Fetches only when the caller passed no spaces; a failed request is swallowed,
            // leaving the list empty so the switcher stays hidden.
            if (_spaces.Count == 0)
            {
                try
                {
                    var api = new ApiClient(App.PanelBaseUrl);
                    _spaces = await api.GetSpacesAsync(_token);
                    if (_spaces.Count > 0 && string.IsNullOrEmpty(_currentSpaceId))
                        _currentSpaceId = _spaces[0].Id;
                }
                catch { }
            }
        }

        private void PopulateSpaceSwitcher()
        {
            // With zero or one space there is nothing to switch to.
            if (_spaces.Count <= 1)
            {
                SpaceSwitcher.Visibility = Visibility.Collapsed;
                return;
            }
            _populatingSpaces = true;
            SpaceSelector.ItemsSource = _spaces;
            // If the current id matches no space the first one is shown as selected, though
            // _currentSpaceId itself is left unchanged.
            var current = _spaces.FirstOrDefault(s => s.Id == _currentSpaceId) ?? _spaces[0];
            SpaceSelector.SelectedItem = current;
            SpaceSwitcher.Visibility = Visibility.Visible;
            _populatingSpaces = false;
        }

        private async void SpaceSelector_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_populatingSpaces || _switching) return;
            // Picking the space already in use does nothing.
            if (SpaceSelector.SelectedItem is CloudSpace s && s.Id != _currentSpaceId)
                await SwitchSpace(s);
        }

        private async Task SwitchSpace(CloudSpace s)
        {
            // The flag is cleared in finally so a failed switch does not leave the selector
            // ignored for good.
            _switching = true;
            SetConnection(false, "Wechsle Speicher…");
            try
            {
                // Disconnect current
                _sync?.StopSync();
                // Sync is stopped before the session it uses is disposed.
                try { _sftp?.Dispose(); } catch { }
                _sftp = null;

                // New credentials
                _creds = s.Sftp;
                _currentSpaceId = s.Id;
                _diskGb = s.DiskGb;
                _usedMb = s.UsedMb;

                // Reset pages so they reload for new space
                _overview = null;
                // Together with _overview these are the pages bound to the old session; the next
                // NavigateTo builds fresh ones, while the activity and settings pages are kept.
                _files = null;
                _media = null;
                _sync = null;
                UpdateSidebarQuota();

                // Return to overview
                NavList.SelectedIndex = 0;
                // Reconnects with the new credentials, refreshes the quota and opens the overview.
                await ConnectAndInit();
                LogService.Info("space", "Speicher gewechselt: " + s.Name);
            }
            finally { _switching = false; }
        }

        private void TitleBar_Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // A double click toggles maximise; a single press starts a window drag.
                if (e.ClickCount == 2) Max_Click(sender, new RoutedEventArgs());
                else DragMove();
            }
        }
        private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Max_Click(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ManageStorage_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed to open an address in the default browser on .NET Core and
            // later.
            Process.Start(new ProcessStartInfo(App.PanelBaseUrl + "/cloud") { UseShellExecute = true });
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            var ask = MessageBox.Show("Wirklich abmelden? Gespeicherte Zugangsdaten werden geloescht.", "Abmelden", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes) return;
            LogService.Info("auth", "Abmelden ...");
            // Sync stops before the session is disposed, as in SwitchSpace.
            _sync?.StopSync();
            try { _sftp?.Dispose(); } catch { }
            // The tray's close hook is told to let the Close() at the end through before the tray
            // is disposed.
            _tray?.AllowNextClose();
            try { _tray?.Dispose(); } catch { }
            _tray = null;
            CredentialStore.Clear();
            var login = new LoginWindow();
            login.Show();
            Close();
        }

        private void AutoStartSyncIfNeeded()
        {
            // Sync starts only when it is enabled and the configured local folder exists;
            // otherwise it is skipped silently.
            var cfg = SyncSettings.Load();
            if (!cfg.Enabled) return;
            if (string.IsNullOrEmpty(cfg.LocalFolder)) return;
            if (!Directory.Exists(cfg.LocalFolder)) return;
            // An existing sync page is reused; a new one gets the current session, which is
            // connected when this runs from ConnectAndInit.
            if (_sync == null)
            {
                _sync = new SyncPage();
                _sync.Attach(_sftp);
            }
            _sync.AutoStart();
        }

        private async Task ConnectAndInit()
        {
            SetConnection(false, "Verbinde…");
            try
            {
                // _sftp is assigned before Connect, so after a failed connect it holds an
                // unconnected session; the files page checks IsConnected before using it.
                _sftp = new SftpService(_creds!);
                // Connecting runs on a worker thread to keep the UI responsive.
                await Task.Run(() => _sftp.Connect());
                SetConnection(true, "Verbindung hergestellt");
                LogService.Success("auth", "Mit TorvaRio verbunden.");
                // Quota, sync and the overview follow only a successful connect.
                await RefreshQuota();
                AutoStartSyncIfNeeded();
                NavigateTo("overview");
            }
            catch (Exception ex)
            {
                SetConnection(false, "Fehler: " + ex.Message);
                LogService.Error("auth", "SFTP-Verbindung fehlgeschlagen: " + ex.Message);
                MessageBox.Show("SFTP-Verbindung fehlgeschlagen: " + ex.Message, "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task RefreshQuota()
        {
            // prefer server quota (authoritative for the selected space)
            try
            {
                var api = new ApiClient(App.PanelBaseUrl);
                var (disk, used) = await api.GetQuotaAsync(_token, _currentSpaceId);
                // A disk size of zero or less is treated as no answer and the current values stay.
                if (disk > 0)
                {
                    _diskGb = disk;
                    _usedMb = used;
                }
            }
            catch { /* keep previous values */ }

            // Runs even when the request failed, so sidebar and overview show the kept values.
            UpdateSidebarQuota();
            _overview?.SetQuota(_usedMb, _diskGb);
        }

        private void UpdateSidebarQuota()
        {
            // Example: 1536 MB used of 10 GB gives 1.5 GB and 1.5 / 10 * 100 = 15 percent; a disk
            // size of 0 gives 0 percent instead of dividing by zero, and use above the disk size
            // gives more than 100.
            var usedGb = Math.Round(_usedMb / 1024.0, 2);
            var pct = _diskGb > 0 ? (int)Math.Round(_usedMb / 1024.0 / _diskGb * 100.0) : 0;
            SidebarQuotaBar.Value = pct;
            SidebarQuotaTxt.Text = $"{usedGb} GB von {_diskGb} GB";
            SidebarQuotaPct.Text = $"{pct}% belegt";
        }

        private void SetConnection(bool ok, string text)
        {
            ConnDot.Fill = (Brush)Application.Current.Resources[ok ? "SuccessBrush" : "DangerBrush"];
            ConnText.Text = text;
        }

        private async void Nav_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores cleared selections and entries that are not list items; a null tag falls
            // back to the overview.
            if (NavList.SelectedItem is not ListBoxItem item) return;
            var tag = (string?)item.Tag ?? "overview";
            await NavigateTo(tag);
        }

        private ContentControl GetHost() => ContentHost;

        private async Task NavigateTo(string tag)
        {
            var host = GetHost();
            if (host == null) return;

            // An unknown tag leaves the current content as it is.
            switch (tag)
            {
                case "overview":
                    // Handlers are wired once, when the page is created, so revisits do not stack
                    // subscriptions.
                    if (_overview == null)
                    {
                        _overview = new OverviewPage();
                        _overview.UploadRequested += async (_, _) => await SwitchToFilesAndUpload();
                        _overview.RefreshRequested += async (_, _) =>
                        {
                            await RefreshQuota();
                            await ReloadOverview();
                        };
                    }
                    host.Content = _overview;
                    // Every visit pushes greeting, connection state and quota, then reloads the
                    // recent list.
                    _overview.SetGreeting(NiceName(_creds!.Username));
                    _overview.SetConnection("TorvaRio", _sftp?.IsConnected == true);
                    _overview.SetQuota(_usedMb, _diskGb);
                    await ReloadOverview();
                    break;

                case "files":
                    if (_files == null)
                    {
                        _files = new FilesPage();
                        _files.Changed += async () => await RefreshQuota();
                    }
                    // Attach and the root listing wait until the session is connected, so a page
                    // opened while connecting gets both on a later visit; after that, visits keep
                    // the folder the user was in.
                    if (_sftp?.IsConnected == true && _files.Attach(_sftp))
                        await _files.LoadDirectory("/");
                    host.Content = _files;
                    break;

                case "media":
                    if (_media == null) _media = new MediaPage();
                    // Media is reattached on every visit, unlike sync, which is attached only when
                    // created.
                    if (_sftp != null) _media.Attach(_sftp);
                    host.Content = _media;
                    await _media.EnsureLoaded();
                    break;

                case "uploads":
                    // A new placeholder is built on each visit.
                    host.Content = new PlaceholderPage().Configure("\uE898", "Uploads-Verlauf", "Übersicht laufender und abgeschlossener Uploads kommt in einer kommenden Version.");
                    break;

                case "sync":
                    if (_sync == null)
                    {
                        _sync = new SyncPage();
                        if (_sftp != null) _sync.Attach(_sftp);
                    }
                    host.Content = _sync;
                    break;

                case "activity":
                    if (_activity == null) _activity = new ActivityPage();
                    host.Content = _activity;
                    break;

                case "settings":
                    if (_settings == null) _settings = new SettingsPage();
                    host.Content = _settings;
                    break;
            }
        }

        private async Task SwitchToFilesAndUpload()
        {
            foreach (var item in NavList.Items)
            {
                if (item is ListBoxItem lbi && (string?)lbi.Tag == "files") { NavList.SelectedItem = lbi; break; }
            }
            // The short pause lets the navigation started by the selection change run first, so
            // _files exists when the upload starts; if it still does not, no upload starts.
            await Task.Delay(50);
            _files?.Upload_Click(this, new RoutedEventArgs());
        }

        private async Task ReloadOverview()
        {
            if (_sftp == null || _overview == null) return;
            try
            {
                // Lists the root off the UI thread, newest first; the count is the number of root
                // entries returned, and a failure leaves the overview as it was.
                var items = await Task.Run(() => _sftp!.List("/").Select(FileItem.From)
                    .OrderByDescending(x => x.Modified).ToList());
                _overview.SetFileCount(items.Count);
                _overview.SetRecent(items);
            }
            catch { }
        }

        private static string NiceName(string sftpUsername)
        {
            // Generated account names like "cloud-xxxx-benutzer" are shown as a plain greeting.
            if (sftpUsername.StartsWith("cloud-")) return "👋";
            return sftpUsername;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }
        private async void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Dropping before the files page exists opens it so it is created; if it exists but is
            // not shown, uploads run without switching view.
            if (_files == null) { await NavigateTo("files"); }
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            foreach (var p in paths)
            {
                // Entries that are not existing files, such as folders, are skipped; uploads run
                // one after another.
                if (File.Exists(p)) await _files!.UploadOne(p);
            }
            // Listing and quota are refreshed once after all uploads.
            await _files!.LoadDirectory(_files.CurrentPath);
            await RefreshQuota();
        }
    }
}
