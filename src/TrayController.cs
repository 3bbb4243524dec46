/*
 * Puts a notification-area icon with a context menu in front of a WPF main window. Menu items and
 * a double-click queue calls onto the window's dispatcher, Update switches which of start and stop
 * is enabled and rewrites the tooltip, and Dispose tears the icon down.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace SuperMiner.Desktop;

internal sealed class TrayController : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly Icon artwork;
    private readonly ToolStripMenuItem start;
    private readonly ToolStripMenuItem stop;
    private readonly ContextMenuStrip menu = new();

    internal TrayController(MainWindow window)
    {
        using var resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/inout.ico")).Stream;
        artwork = new Icon(resource);
        // Handlers fire on the WinForms side; BeginInvoke queues each window call on the WPF
        // dispatcher and returns without waiting for it to run.
        menu.Items.Add("显示主窗口", null, (_, _) =>
            window.Dispatcher.BeginInvoke(window.RestoreFromTray));
        start = new ToolStripMenuItem("开始挖矿", null, (_, _) =>
            window.Dispatcher.BeginInvoke(() => window.StartMining()));
        menu.Items.Add(start);
        stop = new ToolStripMenuItem("停止挖矿", null, (_, _) =>
            window.Dispatcher.BeginInvoke(() => window.StopMining()));
        menu.Items.Add(stop);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出（停止挖矿）", null, (_, _) =>
            window.Dispatcher.BeginInvoke(() => window.ExitApplication()));
        icon = new NotifyIcon
        {
            Icon = artwork,
            Text = "Super Miner · 未启动",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) =>
            window.Dispatcher.BeginInvoke(window.RestoreFromTray);
    }

    internal bool Visible => icon.Visible;

    internal void Update(bool busy, string rate)
    {
        // Start and stop are always set opposite, so only the action that fits the current state
        // can be chosen.
        start.Enabled = !busy;
        stop.Enabled = busy;
        var value = busy ? $"Super Miner · {rate} MP/s" : "Super Miner · 未启动";
        // Truncates the tooltip to 63 characters: a 70-character value keeps its first 63, and a
        // shorter one is unchanged.
        icon.Text = value[..Math.Min(value.Length, 63)];
    }

    public void Dispose()
    {
        // Hides the icon before disposing it, and frees the menu and icon image only after the
        // NotifyIcon that uses them.
        icon.Visible = false;
        icon.Dispose();
        menu.Dispose();
        artwork.Dispose();
    }
}
