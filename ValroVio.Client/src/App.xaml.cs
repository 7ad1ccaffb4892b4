/*
 * Starts the client: reads whether the startup arguments contain the exact flag --minimized into a
 * static property, then creates and shows the main window with that flag.
 */
using System.Windows;

namespace ValroVio.Client;

public partial class App : System.Windows.Application
{
    /// <summary>开机自动启动时的后台参数：--minimized，隐藏主窗口、静默托盘。</summary>
    public static bool StartMinimized { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Args is checked for null before Contains, so missing arguments leave the flag false.
        StartMinimized = e.Args != null && System.Linq.Enumerable.Contains(e.Args, "--minimized");
        var window = new MainWindow(StartMinimized);
        window.Show();
    }
}
