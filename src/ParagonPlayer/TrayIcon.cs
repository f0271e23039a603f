using System;
using Forms = System.Windows.Forms;

namespace ParagonPlayer;

/// <summary>
/// The notification-area icon with the operator's local menu: Refresh, Pause/Resume, Restart
/// Player and Re-pair. It only raises events; App decides what each one does.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _notifyIcon;
    private readonly Forms.ToolStripMenuItem _pauseResumeItem;

    public event Action? RefreshRequested;
    public event Action? PauseResumeToggled;
    public event Action? RestartRequested;
    public event Action? RepairRequested;

    public TrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Refresh", null, (_, _) => RefreshRequested?.Invoke());
        _pauseResumeItem = new Forms.ToolStripMenuItem("Pause", null, (_, _) => PauseResumeToggled?.Invoke());
        menu.Items.Add(_pauseResumeItem);
        menu.Items.Add("Restart Player", null, (_, _) => RestartRequested?.Invoke());
        menu.Items.Add("Re-pair", null, (_, _) => RepairRequested?.Invoke());

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "Paragon Player",
            ContextMenuStrip = menu,
            Visible = true,
        };
    }

    /// <summary>
    /// Shows "Resume" while paused and "Pause" otherwise.
    /// </summary>
    public void SetPaused(bool paused) => _pauseResumeItem.Text = paused ? "Resume" : "Pause";

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.ContextMenuStrip?.Dispose();
        _notifyIcon.Dispose();
    }
}
