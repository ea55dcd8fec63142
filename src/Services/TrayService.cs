/*
 * Puts an icon with a context menu in the notification area whose entries show MainWindow or move
 * it to a page by tag. HookClose turns closing the window into hiding it until _allowClose is set,
 * either by the Beenden entry or by AllowNextClose.
 */
using System.Drawing;
using System.Windows.Forms;
using JalmeRo.Views;

namespace JalmeRo.Services;

/// <summary>Symbol im Infobereich; solange es besteht, blendet Schließen das Hauptfenster nur aus.</summary>
public sealed class TrayService : IDisposable
{
    private readonly MainWindow _window;
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Once set it stays set, so every later Closing event is let through.
    /// </summary>
    private bool _allowClose;

    public TrayService(MainWindow window)
    {
        _window = window;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => ShowWindow());
        menu.Items.Add("Dateien", null, (_, _) => Open("files"));
        menu.Items.Add("Synchronisation", null, (_, _) => Open("sync"));
        menu.Items.Add("Aktivität", null, (_, _) => Open("activity"));
        menu.Items.Add("Einstellungen", null, (_, _) => Open("settings"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            // Set before Shutdown so the Closing handler neither cancels nor hides.
            _allowClose = true;
            System.Windows.Application.Current.Shutdown();
        });
        _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = "TorvaRio", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowWindow();
    }

    /// <summary>
    /// Needs one call after construction; each further call adds another handler.
    /// </summary>
    public void HookClose() => _window.Closing += (_, e) =>
    {
        if (_allowClose) return;
        e.Cancel = true;
        _window.Hide();
    };

    public void AllowNextClose() => _allowClose = true;

    private void ShowWindow()
    {
        // Brings back the taskbar button, then restores a minimized window and gives it focus.
        _window.ShowInTaskbar = true;
        _window.Show();
        if (_window.WindowState == System.Windows.WindowState.Minimized) _window.WindowState = System.Windows.WindowState.Normal;
        _window.Activate();
    }

    private void Open(string tag)
    {
        ShowWindow();
        _window.NavigateExternal(tag);
    }

    public void Dispose()
    {
        // Hiding the icon before Dispose removes it from the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
