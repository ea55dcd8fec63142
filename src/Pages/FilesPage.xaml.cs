/*
 * Shows one remote folder at a time as a sorted list and lets the user open folders, go up and
 * upload files into the current folder. Listings and uploads run on worker threads through
 * Task.Run, while Items, CurrentPath and the text fields change only after the await. A host
 * passes the session through Attach, and listing and uploading return early until then.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using JalmeRo.Models;
using JalmeRo.Services;

namespace JalmeRo.Views.Pages;

public partial class FilesPage : UserControl
{
    private SftpService? _sftp;
    /// <summary>
    /// Bound to FileList in the constructor, so clearing and refilling it updates the list on
    /// screen.
    /// </summary>
    public ObservableCollection<FileItem> Items { get; } = new();
    public string CurrentPath { get; private set; } = "/";

    /// <summary>Nach Uploads über den Dialog, damit das Hauptfenster die Belegung neu lädt.</summary>
    public event Action? Changed;

    public FilesPage()
    {
        InitializeComponent();
        FileList.ItemsSource = Items;
    }

    /// <summary>Übernimmt die Sitzung; true, wenn sie neu ist.</summary>
    public bool Attach(SftpService sftp)
    {
        // Returning false for the same session lets the caller tell a repeat from a new session;
        // CurrentPath is kept either way.
        if (_sftp == sftp) return false;
        _sftp = sftp;
        return true;
    }

    /// <summary>Ordner zuerst, dann nach Namen. Ein Fehler lässt die bisherige Liste stehen.</summary>
    public async Task LoadDirectory(string path)
    {
        if (_sftp == null) return;
        try
        {
            var items = await Task.Run(() => _sftp.List(path).Select(FileItem.From)
                .OrderByDescending(x => x.IsDirectory).ThenBy(x => x.Name).ToList());
            // CurrentPath changes only after a successful listing, so a failed folder keeps both
            // the old path and the old items.
            CurrentPath = path;
            PathTxt.Text = path;
            Items.Clear();
            foreach (var item in items) Items.Add(item);
            StatusTxt.Text = $"{items.Count} Einträge";
        }
        catch (Exception ex)
        {
            StatusTxt.Text = "Fehler: " + ex.Message;
            LogService.Error("files", $"Ordner {path} konnte nicht geladen werden: {ex.Message}");
        }
    }

    public async void Upload_Click(object sender, RoutedEventArgs e)
    {
        if (_sftp == null) { MessageBox.Show("SFTP nicht verbunden."); return; }
        var dlg = new OpenFileDialog { Title = "Dateien hochladen", Multiselect = true };
        if (dlg.ShowDialog() != true) return;
        // Files upload one after another; a failed one is logged and the loop goes on with the
        // next.
        foreach (var file in dlg.FileNames) await UploadOne(file);
        await LoadDirectory(CurrentPath);
        Changed?.Invoke();
    }

    /// <summary>Lädt eine Datei in den aktuellen Ordner; Liste und Belegung lädt der Aufrufer neu.</summary>
    public async Task UploadOne(string localPath)
    {
        if (_sftp == null) return;
        // Targets the folder shown now, e.g. /docs and a local b.txt give /docs/b.txt, and from /
        // the TrimEnd prevents //b.txt.
        var remote = CurrentPath.TrimEnd('/') + "/" + Path.GetFileName(localPath);
        StatusTxt.Text = "Lade hoch: " + Path.GetFileName(localPath);
        try
        {
            await Task.Run(() => _sftp.Upload(localPath, remote));
            LogService.Success("upload", "Hochgeladen: " + remote);
        }
        catch (Exception ex)
        {
            StatusTxt.Text = "Fehler: " + ex.Message;
            LogService.Error("upload", $"{remote}: {ex.Message}");
        }
    }

    private async void FileList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileList.SelectedItem is FileItem { IsDirectory: true } dir) await LoadDirectory(dir.FullPath);
    }

    private async void Up_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentPath == "/") return;
        var trimmed = CurrentPath.TrimEnd('/');
        // Cuts at the last slash, e.g. /a/b/ becomes /a/b and then /a; for /a the parent is empty
        // and maps to /.
        var parent = trimmed[..trimmed.LastIndexOf('/')];
        await LoadDirectory(parent.Length == 0 ? "/" : parent);
    }
}
