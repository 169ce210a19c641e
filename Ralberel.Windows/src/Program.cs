/*
 * Starts the Windows app. It runs Velopack's startup hook, rejects Windows builds below 19045 and
 * handles a restart handoff that waits for the old process. It then chooses the render mode and
 * resolves a writable data folder. A second instance forwards its arguments to the first and
 * exits, while the first builds MainWindow, logs each startup stage to diagnostics and runs the
 * dispatcher until an explicit shutdown.
 */
using System.Diagnostics;
using System.Windows;
using Ralberel.Windows.Services;
using Velopack;
namespace Ralberel.Windows;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack runs before anything else, with automatic update application at startup turned
        // off.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19045))
        { MessageBox.Show("Ralberel 需要 Windows 10 22H2（build 19045）或更新的 Windows 11 x64。", "Ralberel", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // Handles "--restart-wait <pid> [arg]": startup is abandoned if the old process is still
        // running after 30 seconds, while an ArgumentException from GetProcessById is swallowed
        // and startup continues. The optional third value becomes the only argument, so
        // ["--restart-wait","1234","--background"] becomes ["--background"].
        if (args.Length >= 2 && args[0] == "--restart-wait" && int.TryParse(args[1], out var oldPid))
        {
            try { if (!Process.GetProcessById(oldPid).WaitForExit(30000)) { MessageBox.Show("舊版 Ralberel 尚未正常結束；已取消此次重啟。", "Ralberel"); return; } }
            catch (ArgumentException) { }
            args = args.Length >= 3 ? [args[2]] : [];
        }
        // The smoke flag counts only as the sole argument and is then cleared, so it is never
        // treated as a file to open.
        var smoke = args.Length == 1 && args[0] == "--update-smoke"; if (smoke) args = [];
        var background = args.Length == 1 && args[0] == "--background";
        // Render mode must be set before any window is created; the environment variable decides
        // whether software-only rendering is used.
        System.Windows.Media.RenderOptions.ProcessRenderMode = StartupDiagnostics.UseSoftwareRendering(
                Environment.GetEnvironmentVariable("RALBEREL_RENDER_MODE"))
            ? System.Windows.Interop.RenderMode.SoftwareOnly
            : System.Windows.Interop.RenderMode.Default;
        // OnExplicitShutdown keeps the process alive with no visible window, which background mode
        // needs.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        AppPaths paths;
        try { paths = AppPaths.Resolve(); paths.EnsureWritable(); }
        catch (Exception ex) { MessageBox.Show("Ralberel portable 資料目錄不可寫：" + ex.Message, "Ralberel", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        // The instance check is scoped to the data root and disposed when Main returns.
        using var single = new SingleInstance(paths.Root);
        if (!single.IsPrimary)
        {
            // A secondary instance blocks until its arguments are handed over, then exits whether
            // or not that worked.
            try { single.ForwardAsync(args).GetAwaiter().GetResult(); }
            catch (Exception ex) { MessageBox.Show("無法交給已開啟的 Ralberel：" + ex.Message, "Ralberel"); }
            return;
        }
        var diagnostics = new StartupDiagnostics(paths.Data);
        diagnostics.Write($"start version={typeof(Program).Assembly.GetName().Version} os={Environment.OSVersion.Version} renderer={System.Windows.Media.RenderOptions.ProcessRenderMode} background={background}");
        app.DispatcherUnhandledException += (_, e) => diagnostics.Write("dispatcher-unhandled", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => diagnostics.Write("process-unhandled", e.ExceptionObject as Exception);
        app.Exit += (_, _) => diagnostics.Write("exit");
        MainWindow window;
        try
        {
            window = new MainWindow(paths, smoke, background, diagnostics);
            app.MainWindow = window;
            diagnostics.Write("window-built");
        }
        catch (Exception ex)
        {
            diagnostics.Write("window-construction-failed", ex);
            MessageBox.Show("Ralberel 設定無法載入：" + ex.Message, "Ralberel", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        window.SourceInitialized += (_, _) => diagnostics.Write("window-handle-ready");
        window.ContentRendered += (_, _) => diagnostics.Write("content-rendered");
        // Forwarded arguments and errors are marshalled onto the UI thread with Dispatcher.Invoke
        // before touching the window.
        single.Listen(paths => app.Dispatcher.Invoke(() => window.ReceiveForwarded(paths)),
            error => app.Dispatcher.Invoke(() => MessageBox.Show(window, error.Message, "Ralberel 單一實例")));
        diagnostics.Write(background ? "initialize-background" : "show-window");
        if (background) window.InitializeBackground(); else window.Show();
        // A file argument is opened only in foreground mode, after the window is shown.
        if (args.Length > 0 && !background) window.Open(args[0]);
        diagnostics.Write("dispatcher-run");
        app.Run();
    }
}
