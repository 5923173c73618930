using System;
using System.IO;
using System.Linq;
using SimSwitch.App.Services;
using SimSwitch.Core.Configuration;
using SimSwitch.Core.Services;
using SimSwitch.Core.Services.Interfaces;
using SimSwitch.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace SimSwitch.App;

public partial class App : Application
{
    private static System.Threading.Mutex? _mutex;
    private static bool _ownsMutex;
    private static string? _pendingSwitchProfile;
    private static bool _startMinimizedOverride;
    private static System.Threading.EventWaitHandle? _activateEvent;

    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>Profile name from --switch CLI argument. Null if not specified.</summary>
    public static string? PendingSwitchProfile => _pendingSwitchProfile;

    /// <summary>True when --minimize was passed (scheduled-task startup path).
    /// MainWindow checks this instead of ShowInTaskbar so the setting reflects
    /// whether the user explicitly asked to stay hidden rather than being
    /// overwritten by the initial window state.</summary>
    public static bool StartMinimizedOverride => _startMinimizedOverride;

    private static string PendingSwitchFile =>
        Path.Combine(SimSwitch.Core.AppPaths.DataDirectory, "pending-switch.txt");

    /// <summary>Parse a validated profile name from <c>--switch &lt;name&gt;</c>, or null.</summary>
    private static string? ParseSwitchArg(string[] args)
    {
        var idx = Array.IndexOf(args, "--switch");
        if (idx < 0 || idx + 1 >= args.Length) return null;
        var name = args[idx + 1];
        return name.Length <= 100 && !name.Any(char.IsControl) ? name : null;
    }

    /// <summary>Consume a forwarded switch request queued by a second instance,
    /// ignoring it if the file is stale enough that the command may have already
    /// been abandoned by the user.</summary>
    private static string? TakePendingSwitchRequest()
    {
        try
        {
            var file = new FileInfo(PendingSwitchFile);
            if (!file.Exists) return null;
            // Freshness is judged before the read and delete, so a stale file is still removed
            // rather than left to be picked up on a later signal.
            var fresh = DateTime.UtcNow - file.LastWriteTimeUtc < TimeSpan.FromSeconds(30);
            var name = File.ReadAllText(file.FullName).Trim();
            // Delete even when the contents are rejected; leaving the file would replay the same
            // request on the next activation signal.
            file.Delete();
            // Same limits as ParseSwitchArg: 1 to 100 characters with no control characters. An
            // empty file yields null, which the caller treats as a plain show-window request.
            return fresh && name is { Length: > 0 and <= 100 } && !name.Any(char.IsControl)
                ? name
                : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read forwarded --switch request");
            return null;
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // ── Single-instance guard ─────────────────────────────────────────────
        _mutex = new System.Threading.Mutex(true, "SimSwitch_SingleInstance_Mutex", out _ownsMutex);
        if (!_ownsMutex)
        {
            // A running instance owns the tray and game watcher. Deliver any
            // CLI action through it instead of making the stream deck wait for
            // this second process to boot and then having it exit anyway.
            try
            {
                // Write the file before setting the event; the owner reads it when woken, so the
                // reverse order could show the window instead of switching.
                var forwarded = ParseSwitchArg(e.Args);
                if (forwarded != null)
                    File.WriteAllText(PendingSwitchFile, forwarded);
            }
            catch { }

            try
            {
                // OpenExisting throws if the owner has not created the event yet, for example
                // during its own startup; the empty catch means this launch then exits silently.
                using var ev = System.Threading.EventWaitHandle.OpenExisting("SimSwitch_Activate_Event");
                ev.Set();
            }
            catch { }
            // A non-owner exits here without ever building Services or the logger, so OnExit must
            // tolerate both being unset.
            Shutdown(0);
            return;
        }
        // Discard stale requests left behind if the previous owner crashed.
        try { File.Delete(PendingSwitchFile); } catch { }

        // Named event: a second instance (e.g. a Desktop icon shortcut) signals
        // this event so the running instance can bring its window forward.
        _activateEvent = new System.Threading.EventWaitHandle(
            false, System.Threading.EventResetMode.AutoReset, "SimSwitch_Activate_Event");
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                // The event is AutoReset, so each Set from a second instance releases exactly one
                // WaitOne; several launches arriving together may coalesce into a single wake-up,
                // and only the latest pending file survives.
                while (_activateEvent.WaitOne())
                {
                    // Read the forwarded file on this background thread, before marshalling, so
                    // the file I/O and delete stay off the UI thread.
                    var forwardedProfile = TakePendingSwitchRequest();
                    Dispatcher.BeginInvoke(() =>
                    {
                        // The main window may not exist yet if a signal arrives early in startup;
                        // such a request is dropped.
                        if (MainWindow is not MainWindow mw) return;
                        if (forwardedProfile != null)
                            mw.RequestCliSwitch(forwardedProfile);
                        else
                        {
                            // Restore ShowInTaskbar before Show, since a minimized start hides the
                            // window from the taskbar.
                            mw.ShowInTaskbar = true;
                            mw.Show();
                            mw.WindowState = WindowState.Normal;
                            mw.Activate();
                        }
                    });
                }
            }
            catch (ObjectDisposedException) { /* event disposed during OnExit */ }
        });

        DispatcherUnhandledException += (s, args) =>
        {
            // Suppress COMException from display mode changes/monitor reconnect —
            // WPF rendering device reset during GPU mode switches. Not a real crash.
            if (args.Exception is COMException ce && ce.HResult == unchecked((int)0x88980406))
            {
                Log.Warning("UCEERR_RENDERTHREADFAILURE suppressed (GPU device reset during display change)");
                args.Handled = true;
                return;
            }

            Log.Fatal(args.Exception, "Unhandled dispatcher exception");
            MessageBox.Show(
                $"SimSwitch crashed:\n\n{args.Exception.Message}\n\n{args.Exception.InnerException?.Message}",
                "SimSwitch Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking fatal errors handled keeps the process alive after the message box instead
            // of terminating.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            if (args.ExceptionObject is Exception ex)
                Log.Fatal(ex, "Unhandled domain exception");
        };

        // Starts at Information so logging works before settings load; the saved level is applied
        // after the service provider is built.
        var loggingLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(loggingLevelSwitch)
            .WriteTo.File(
                Path.Combine(SimSwitch.Core.AppPaths.LogDirectory, "simswitch-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 10_000_000,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 30,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose,
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        Log.Information("SimSwitch starting up");

        try
        {
            var services = new ServiceCollection();

            // Core services
            services.AddSingleton<IDisplayService, DisplayService>();
            services.AddSingleton<IAudioService, AudioService>();
            services.AddSingleton<IPowerPlanService, PowerPlanService>();
            services.AddSingleton<IProcessService, ProcessService>();
            services.AddSingleton<IUsbDeviceService, UsbDeviceService>();
            services.AddSingleton<IProfileService, ProfileService>();
            services.AddSingleton<IWindowResizeService, WindowResizeService>();
            services.AddSingleton<IGameDetectionService, GameDetectionService>();

            // Profile switcher
            services.AddSingleton<IProfileSwitcher, ProfileSwitcher>();

            // Config
            services.AddSingleton<ConfigManager>();

            // Overlay + hotkey services
            services.AddSingleton<SwitchOverlayService>();
            services.AddSingleton<GlobalHotkeyService>();
            services.AddSingleton<OnboardingService>();
            services.AddSingleton<SimSwitch.Core.Services.UpdateCheckService>();

            // ViewModels
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<DashboardViewModel>();
            services.AddTransient<ProfileEditorViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<LogViewerViewModel>();
            services.AddSingleton<WidgetViewModel>();

            Services = services.BuildServiceProvider();

            // Apply persisted log level from settings
            var configManager = Services.GetRequiredService<ConfigManager>();
            // An unparsable or missing LogLevel string leaves the Information default in place.
            if (Enum.TryParse<LogEventLevel>(configManager.Settings.LogLevel, ignoreCase: true, out var savedLevel))
                loggingLevelSwitch.MinimumLevel = savedLevel;

            // Wire up WPF dispatcher to ProfileSwitcher (overlay + window layout)
            if (Services.GetRequiredService<IProfileSwitcher>() is ProfileSwitcher ps)
            {
                ps.WindowPositionCallback = Helpers.WindowLayoutHelper.RestoreWindowPositionAsync;
                ps.LightweightRepositionCallback = Helpers.WindowLayoutHelper.TryRepositionExistingWindow;
                ps.SnapshotStrayWindowsCallback = Helpers.WindowLayoutHelper.SnapshotAllWindows;
                ps.RestoreStrayWindowsCallback = Helpers.WindowLayoutHelper.RestoreStrayWindows;

                var overlayService = Services.GetRequiredService<SwitchOverlayService>();

                // Dispatcher.Invoke with Send priority and a 5 second timeout blocks the switcher
                // until the overlay and widget are hidden, but will not hang it forever if the UI
                // thread is busy.
                ps.BeforeDisplayChange = () =>
                    Current.Dispatcher.Invoke(() =>
                    {
                        overlayService.HideForDisplayChange();
                        (Current.MainWindow as MainWindow)?.HideWidgetForDisplayChange();
                    },
                    priority: DispatcherPriority.Send, cancellationToken: default, timeout: TimeSpan.FromSeconds(5));

                ps.AfterDisplayChange = () =>
                    Current.Dispatcher.Invoke(() =>
                    {
                        overlayService.ShowAfterDisplayChange();
                        (Current.MainWindow as MainWindow)?.ShowWidgetAfterDisplayChange();
                    },
                    priority: DispatcherPriority.Send, cancellationToken: default, timeout: TimeSpan.FromSeconds(5));
            }

            // Handle CLI args
            var args = e.Args;
            if (args.Contains("--minimize"))
                _startMinimizedOverride = true;

            // Checked separately from ParseSwitchArg so a rejected name still keeps the window
            // hidden and logs a warning.
            if (Array.IndexOf(args, "--switch") >= 0)
            {
                _pendingSwitchProfile = ParseSwitchArg(args);
                if (_pendingSwitchProfile == null)
                    Log.Warning("--switch argument rejected: invalid profile name");
                // Set whether or not the name was valid.
                _startMinimizedOverride = true; // Don't show window for CLI switch
            }

            // Runs before the main window is created, so StartWithWindows is already saved when
            // settings are first shown.
            CheckInstallerStartupFlag();

            var mainWindow = new MainWindow();
            mainWindow.DataContext = Services.GetRequiredService<MainViewModel>();
            mainWindow.Show();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Failed to start SimSwitch");
            MessageBox.Show(
                $"SimSwitch failed to start:\n\n{ex.Message}\n\n{ex.InnerException?.Message}",
                "SimSwitch Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void CheckInstallerStartupFlag()
    {
        try
        {
            var flagPath = Path.Combine(AppContext.BaseDirectory, "startup.flag");
            if (!File.Exists(flagPath)) return;

            Log.Information("Found installer startup marker — ensuring scheduled task exists");
            // Delete the marker first so a failure below is not retried on every launch.
            try { File.Delete(flagPath); } catch { }

            var configManager = Services.GetRequiredService<ConfigManager>();
            configManager.Settings.StartWithWindows = true;
            configManager.Save();

            // Falls back to a path under the app directory when ProcessPath is null.
            var exePath = Environment.ProcessPath
                ?? (AppContext.BaseDirectory + "SimSwitch.exe");

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName               = "schtasks.exe",
                Arguments              = "/Create /TN \"SimSwitch\" /TR \"\\\"" + exePath + "\\\" --minimize\" /SC ONLOGON /RL HIGHEST /F",
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
            };
            var proc = System.Diagnostics.Process.Start(psi);
            // Bound the wait: schtasks should be near-instant, and an unbounded
            // WaitForExit here could hang startup for the whole session.
            try
            {
                // With a null process, exited is false and the failure branch logs "unknown".
                var exited = proc?.WaitForExit(5000) == true;
                if (exited && proc?.ExitCode == 0)
                    Log.Information("Startup scheduled task created successfully from app (installer fallback)");
                else
                {
                    // stderr is read only after schtasks has exited; while it still runs, ReadToEnd
                    // would block until it closes stderr.
                    var stderr = exited ? proc!.StandardError.ReadToEnd() : "unknown";
                    Log.Warning("Failed to create startup task from app: exit={Code} exited={Exited} error={Error}",
                        proc?.ExitCode, exited, stderr);
                }
            }
            finally { proc?.Dispose(); }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "CheckInstallerStartupFlag failed (non-fatal)");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("SimSwitch shutting down");
        
        // Stop game detection background task before disposing services
        if (Services?.GetService(typeof(SimSwitch.Core.Services.Interfaces.IGameDetectionService)) is SimSwitch.Core.Services.Interfaces.IGameDetectionService gds)
        {
            gds.Stop();
        }
        
        if (Services?.GetService(typeof(SimSwitch.Core.Services.Interfaces.IWindowResizeService)) is SimSwitch.Core.Services.Interfaces.IWindowResizeService wrs)
        {
            wrs.StopProcessWatcher();
        }

        // Disposing the provider disposes the singletons it created.
        if (Services is IDisposable disposable)
            disposable.Dispose();

        // Flush logs before releasing the mutex so a new instance starting immediately does not
        // race final writes.
        Log.CloseAndFlush();
        _activateEvent?.Dispose();
        // Only release the mutex if this instance owns it — a secondary instance
        // that exited before the finally could call ReleaseMutex on a mutex it
        // never held → ApplicationException.
        if (_ownsMutex) _mutex?.ReleaseMutex();
        // Dispose runs for both owner and non-owner paths; only the owner releases first.
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
