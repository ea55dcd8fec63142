/*
 * Lists every picture and video of the attached session, newest first, loading them once on
 * demand.
 */
using System.Windows.Controls;
using JalmeRo.Services;
using JalmeRo.ViewModels;

namespace JalmeRo.Views.Pages;

public partial class MediaPage : UserControl
{
    private SftpService? _sftp;
    private bool _loaded;

    public MediaPage()
    {
        InitializeComponent();
    }

    public void Attach(SftpService sftp) => _sftp = sftp;

    /// <summary>Listet beim ersten Aufruf mit einer Sitzung alle Bilder und Videos, neueste zuerst.</summary>
    public async Task EnsureLoaded()
    {
        // _loaded is set before the await, so a call while the search runs returns at once instead
        // of starting a second scan.
        if (_sftp == null || _loaded) return;
        _loaded = true;
        StatusTxt.Text = "Suche Bilder und Videos …";
        try
        {
            // Scans from the root, so every folder of the space is searched, with the whole
            // recursion on a worker thread.
            var items = await Task.Run(() => MediaItem.FindAll(_sftp, "/").OrderByDescending(m => m.Modified).ToList());
            MediaList.ItemsSource = items;
            StatusTxt.Text = items.Count == 0 ? "Keine Bilder oder Videos vorhanden." : $"{items.Count} Bilder und Videos";
        }
        catch (Exception ex)
        {
            // Der nächste Besuch versucht es erneut.
            _loaded = false;
            StatusTxt.Text = "Fehler: " + ex.Message;
            LogService.Error("media", "Medien konnten nicht geladen werden: " + ex.Message);
        }
    }
}
