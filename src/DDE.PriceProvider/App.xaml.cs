/*
 * Runs the provider as a tray-resident WPF process. With the register-only option it registers the
 * provider identity and exits. Otherwise it claims a named mutex so a second instance exits at
 * once, then starts the main window's background services and adds a tray icon whose menu or
 * double-click reopens the window, opens the logs folder or exits. On exit it hides the icon,
 * logs, and releases the mutex only if this process owns it.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Application = System.Windows.Application;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace DDE.PriceProvider;

public partial class App : Application
{
    private Forms.NotifyIcon? _notifyIcon;
    private MainWindow? _mainWindow;
    private Mutex? _instanceMutex;
    private bool _ownsInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Explicit mode keeps the process alive when the main window is hidden or closed, so only
        // Shutdown calls end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        base.OnStartup(e);

        var options = ProviderStartupOptions.Parse(e.Args);
        // This path never takes the mutex, so it can run while another instance is up; it exits
        // with 0 on success and 3 on failure.
        if (options.RegisterOnly)
        {
            ProviderRuntimePaths.EnsureDataRoot();
            Environment.ExitCode = ProviderIdentityRegistration.TryRegister() ? 0 : 3;
            Shutdown(Environment.ExitCode);
            return;
        }

        _instanceMutex = new Mutex(true, ProviderInstance.MutexName, out var createdNew);
        // Another process holds the mutex, so drop this handle and exit with code 2 before any
        // window or tray icon exists.
        if (!createdNew)
        {
            _instanceMutex.Dispose();
            _instanceMutex = null;
            Environment.ExitCode = 2;
            Shutdown(Environment.ExitCode);
            return;
        }
        // OnExit checks this flag because releasing a mutex this thread does not own throws.
        _ownsInstanceMutex = true;

        ProviderRuntimePaths.EnsureDataRoot();
        ProviderFileLog.Write($"DDE Provider 啟動。Version={ProviderVersion.Value}; Mode={options.WindowMode}");
        // Unlike the register-only path, the result is ignored and startup continues.
        ProviderIdentityRegistration.TryRegister();
        _mainWindow = new MainWindow();
        _mainWindow.StartBackgroundServices();
        // A tray-only start leaves the window hidden until the user opens it from the tray.
        if (!options.StartTrayOnly)
        {
            _mainWindow.WindowState = WindowState.Minimized;
            _mainWindow.Show();
        }

        _notifyIcon = new Forms.NotifyIcon
        {
            Icon = new Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "PriceProvider.ico")),
            Text = "MPP(精誠DDE)",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        ProviderFileLog.Write($"DDE Provider 程序結束。ExitCode={e.ApplicationExitCode}");
        if (_ownsInstanceMutex)
        {
            _instanceMutex?.ReleaseMutex();
            _ownsInstanceMutex = false;
        }
        _instanceMutex?.Dispose();
        _instanceMutex = null;
        base.OnExit(e);
    }

    private Forms.ContextMenuStrip BuildTrayMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("顯示狀態", null, (_, _) => ShowMainWindow());
        menu.Items.Add("開啟 Log 資料夾", null, (_, _) => OpenLogFolder());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("結束", null, (_, _) => ExitApplication());
        return menu;
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }
        _mainWindow.Show();
        _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    private static void OpenLogFolder()
    {
        var logsDirectory = ProviderRuntimePaths.LogsDirectory;
        // Creating the folder first keeps the shell open from failing on a missing directory.
        Directory.CreateDirectory(logsDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = logsDirectory,
            UseShellExecute = true
        });
    }

    private void ExitApplication()
    {
        ProviderFileLog.Write("使用者從系統匣要求結束 DDE Provider。");
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
        }
        if (_mainWindow is not null)
        {
            _mainWindow.AllowClose = true;
            _mainWindow.Close();
            _mainWindow = null;
        }
        Shutdown();
    }
}
