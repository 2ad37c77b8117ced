/*
 * Starts the photo-booth studio app. The constructor sets the render mode, starts a background
 * sweep of stale temp recording folders and log files, and installs three crash-logging handlers.
 * OnStartup then runs the integrity check, scroll-helper registration, update-leftover removal and
 * zombie cleanup in that order, and finally calls ShowSignIn. ShowSignIn makes the sign-in window
 * the main window and gives it a callback that builds the studio window invisibly, waits for its
 * first render, reveals it and closes sign-in. Whenever sign-in closes before that handover
 * finishes, the whole process ends; all logs go to the Logs folder under AppPaths.UserRoot.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

using LandaLor.Services;
using LandaLor.Views;

namespace LandaLor;

public partial class App : Application
{
    /// <summary>
    /// Blocks reentry into ShowSignIn while a sign-in window is up; it is cleared only after the
    /// studio window has been shown and activated.
    /// </summary>
    private bool _showingSignIn;

    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            base.OnStartup(e);
            AppIntegrityGuard.RunSelfCheck();
            Services.TouchMouseScrollHelper.RegisterGlobal();
            CleanupOldUpdateArtifacts();
            App.KillZombieInstances();
            ShowSignIn();
        }
        catch (Exception ex)
        {
            // Any startup failure is written to onstartup_error.log, replacing the previous one; a
            // failure to log is swallowed so the original exception is what gets rethrown.
            try
            {
                var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                Directory.CreateDirectory(logDir);
                File.WriteAllText(Path.Combine(logDir, "onstartup_error.log"), ex.ToString());
            }
            catch { }
            throw;
        }
    }

    private static void CleanupOldUpdateArtifacts()
    {
        try
        {
            // Searches the install folder and every subfolder; each delete is tried on its own so
            // a locked file doesn't stop the rest, and a failed enumeration is ignored.
            foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.old_upd", SearchOption.AllDirectories))
            {
                try { File.Delete(file); } catch { }
            }
        }
        catch { }
    }

    /// <summary>Xoá instance LandaLor cũ bị treo — process còn sống nhưng không
    /// có cửa sổ (MainWindowHandle == 0).</summary>
    private static void KillZombieInstances()
    {
        try
        {
            var self = Environment.ProcessId;
            var name = Process.GetCurrentProcess().ProcessName;
            // Every process with this executable name is checked, each in its own try, so one that
            // exits or denies access mid-loop is just skipped.
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (p.Id == self) continue;
                    // Instance hợp lệ luôn có cửa sổ, nên chỉ bắt cái không cửa sổ cùng tên process.
                    if (p.MainWindowHandle != IntPtr.Zero) continue;
                    p.Kill();
                    p.Dispose();
                }
                catch { }
            }
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        // After the base exit handling, the process kills itself, falling back to
        // Environment.Exit(0) if Kill throws, so no lingering thread can keep it alive.
        try { Process.GetCurrentProcess().Kill(); }
        catch { Environment.Exit(0); }
    }

    public void ShowSignIn()
    {
        if (_showingSignIn) return;
        _showingSignIn = true;

        // Explicit shutdown keeps the app running while the main window changes hands, so closing
        // the previous window cannot end it.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Kept so that on a repeat call the old window is closed only after the new sign-in window
        // is on screen.
        var previous = MainWindow;
        var login = new LoginWindow();
        MainWindow = login;
        login.Closed += (_, _) =>
        {
            // Exits only while sign-in is still the main window; once the studio window takes
            // over, the login.Close() at the end of the handover does not end the app.
            if (ReferenceEquals(MainWindow, login))
            {
                try { Shutdown(); } catch { }
                try { Process.GetCurrentProcess().Kill(); } catch { }
                Environment.Exit(0);
            }
        };
        login.OpenStudioAsync = async () =>
        {
            if (login.IsClosed) return;
            MainWindow? main = null;
            try
            {
                // Lets sign-in finish its current frame before the studio window is built; the
                // IsClosed check after it catches a close during the yield.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                if (login.IsClosed) return;
                // Invisible and unfocused until drawn, placed over sign-in, with a floor of
                // 1024×640; for example, an 800×600 sign-in window gives 1024×640.
                main = new MainWindow
                {
                    Opacity = 0,
                    ShowActivated = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = login.Left,
                    Top = login.Top,
                    Width = Math.Max(1024, login.ActualWidth),
                    Height = Math.Max(640, login.ActualHeight),
                };
                // Resolves true on the first render or false if the window closes first;
                // TrySetResult makes whichever event comes second do nothing.
                var rendered = new TaskCompletionSource<bool>();
                main.ContentRendered += (_, _) => rendered.TrySetResult(true);
                main.Closed += (_, _) => rendered.TrySetResult(false);
                // Taking over as MainWindow before Show disarms the sign-in Closed handler's exit
                // path.
                MainWindow = main;
                main.Show();
                if (!await rendered.Task || login.IsClosed)
                {
                    main.Close();
                    Shutdown();
                    try { Process.GetCurrentProcess().Kill(); } catch { }
                    Environment.Exit(0);
                    return;
                }
                main.Opacity = 1;
                // ContextIdle lets the now-opaque window settle before checking that it is still
                // visible.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ContextIdle);
                if (login.IsClosed || !main.IsVisible)
                {
                    main.Close();
                    Shutdown();
                    try { Process.GetCurrentProcess().Kill(); } catch { }
                    Environment.Exit(0);
                    return;
                }
                main.ShowActivated = true;
                main.Activate();
                // The flag is reset and shutdown switched to OnMainWindowClose before sign-in
                // closes, so closing the studio window later ends the app.
                _showingSignIn = false;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                login.Close();
            }
            catch (Exception ex)
            {
                try
                {
                    var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                    Directory.CreateDirectory(logDir);
                    File.WriteAllText(Path.Combine(logDir, "startup_error.log"), ex.ToString());
                }
                catch { }
                // Sign-in is restored as main window so closing it still exits, and the partly
                // built studio window is closed before rethrowing.
                MainWindow = login;
                main?.Close();
                throw;
            }
        };
        login.Show();
        previous?.Close();
    }

    public App()
    {
        try { System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default; } catch { /* môi trường cấm đổi RenderMode: chạy tiếp */ }

        // Runs alongside startup on a pool thread, and every error is swallowed, so cleanup never
        // delays or breaks launch.
        Task.Run(() =>
        {
            try
            {
                var tmp = Path.GetTempPath();
                foreach (var dir in Directory.GetDirectories(tmp, "gn_live_rec_*"))
                {
                    try
                    {
                        var info = new DirectoryInfo(dir);
                        // A folder last written at 10:00 UTC and checked at 12:01 UTC is over two
                        // hours old and is deleted with its contents.
                        if (DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromHours(2))
                            Directory.Delete(dir, recursive: true);
                    }
                    catch { }
                }
                // Trim log dir: log > 5 MB thì rotate sang ".old"; > 14 ngày thì xoá.
                var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                if (Directory.Exists(logDir))
                {
                    foreach (var f in Directory.GetFiles(logDir, "*.log"))
                    {
                        try
                        {
                            var info = new FileInfo(f);
                            // Over 5,242,880 bytes, a log moves to its .old slot, replacing any
                            // earlier one; only logs at or under that size are deleted once older
                            // than 14 days.
                            if (info.Length > 5L * 1024 * 1024)
                            {
                                // Rotate: keep 1 previous slot.
                                var prev = f + ".old";
                                if (File.Exists(prev)) File.Delete(prev);
                                File.Move(f, prev, overwrite: true);
                            }
                            else if (DateTime.UtcNow - info.LastWriteTimeUtc > TimeSpan.FromDays(14))
                            {
                                File.Delete(f);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        });
        // UI-thread crashes are logged with a timestamped name and shown as a warning, then marked
        // handled so the app keeps running.
        DispatcherUnhandledException += (s, e) =>
        {
            // Luôn ghi log trước để không mất vết
            try
            {
                var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                Directory.CreateDirectory(logDir);
                File.WriteAllText(Path.Combine(logDir, $"crash_dispatcher_{DateTime.Now:yyyyMMdd_HHmmss}.log"), e.Exception.ToString());
            }
            catch { }

            try
            {
                var targetOwner = System.Windows.Application.Current?.MainWindow as MainWindow;
                // The dialog shows unless the main window is a topmost studio window, so it also
                // appears while sign-in is the main window.
                if (targetOwner == null || !targetOwner.Topmost)
                {
                    System.Windows.MessageBox.Show($"Đã xảy ra sự cố không mong muốn:\n\n{e.Exception.Message}\n\nỨng dụng vẫn tiếp tục hoạt động. Vui lòng thử lại.", "LANDALOR - Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch { }
            e.Handled = true;
        };
        // Crash layer 2: AppDomain (non-UI threads — Task.Run, etc.).
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            try
            {
                var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                Directory.CreateDirectory(logDir);
                File.WriteAllText(Path.Combine(logDir, $"crash_domain_{DateTime.Now:yyyyMMdd_HHmmss}.log"), e.ExceptionObject?.ToString() ?? "Unknown domain error");
            }
            catch { }
        };
        // Crash layer 3: Task continuation throws (Task.Run / async void còn chìm).
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            try
            {
                var logDir = Path.Combine(AppPaths.UserRoot, "Logs");
                Directory.CreateDirectory(logDir);
                File.WriteAllText(Path.Combine(logDir, $"crash_task_{DateTime.Now:yyyyMMdd_HHmmss}.log"), e.Exception?.ToString() ?? "Unknown task error");
            }
            catch { }
            // Marking the exception observed keeps the runtime from escalating it.
            e.SetObserved();
        };
    }
}
