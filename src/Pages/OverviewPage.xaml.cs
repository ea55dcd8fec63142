/*
 * Dashboard page that the host fills through setters for greeting, connection state, file count,
 * quota and recent files. Its two buttons are passed on as UploadRequested and RefreshRequested
 * for the host to handle.
 */
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows;
using JalmeRo.Models;
using JalmeRo.ViewModels;

namespace JalmeRo.Views.Pages;

public partial class OverviewPage : UserControl
{
    public ObservableCollection<FileItem> Recent { get; } = new();

    public event RoutedEventHandler? UploadRequested;
    public event RoutedEventHandler? RefreshRequested;

    public OverviewPage()
    {
        InitializeComponent();
        // The list is bound once to this collection, and SetRecent only changes its contents, so
        // the binding keeps tracking it.
        RecentList.ItemsSource = Recent;
    }

    public void SetGreeting(string name) => GreetingTxt.Text = $"Hallo {name}!";

    public void SetConnection(string host, bool connected)
    {
        ConnStatusTxt.Text = connected ? "Aktiv" : "Getrennt";
        ConnStatusTxt.Foreground = connected
            ? (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["SuccessBrush"]
            : (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["DangerBrush"];
        ConnHostTxt.Text = host;
    }

    public void SetFileCount(int n) => FileCountTxt.Text = n.ToString();

    public void SetQuota(int usedMb, int diskGb)
    {
        // Example: usedMb 2560 and diskGb 10 give 2.5 GB and 25%. A diskGb of 0 shows 0% instead
        // of dividing by zero. Usage above quota shows more than 100%.
        double usedGb = Math.Round(usedMb / 1024.0, 2);
        int pct = diskGb > 0 ? (int)Math.Round(usedMb / 1024.0 / diskGb * 100) : 0;
        QuotaUsedTxt.Text = $"{usedGb} GB / {diskGb} GB";
        QuotaPctTxt.Text = $"{pct}% belegt";
        QuotaPctCircle.Text = $"{pct}%";
    }

    public void SetRecent(IEnumerable<FileItem> items)
    {
        Recent.Clear();
        // Directories are skipped, and the first five files in the given order are kept.
        foreach (var f in items.Where(x => !x.IsDirectory).Take(5))
            Recent.Add(f);
        EmptyRecent.Visibility = Recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The page becomes the sender, and the original event args are passed through.
    /// </summary>
    private void Upload_Click(object s, RoutedEventArgs e) => UploadRequested?.Invoke(this, e);
    private void Refresh_Click(object s, RoutedEventArgs e) => RefreshRequested?.Invoke(this, e);
}
