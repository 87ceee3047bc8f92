/*
 * Starts the WinUI app and allows one running instance per user. Unhandled exceptions are appended
 * to a crash log, and the --section, --theme and --tray command-line options choose the first
 * section, the theme and whether the window is shown. A second launch signals the running instance
 * and exits; otherwise Kadran.Install runs before the main window is built.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.UI.Xaml;
using Vites.App.Theme;

namespace Vites.App;

/// <summary>Uygulama yaşam döngüsü: tek örnek, temalar, kabuk.</summary>
public partial class App : Application
{
    private MainWindow? _window;
    /// <summary>
    /// Kept in a static field so the mutex object stays reachable while the app runs.
    /// </summary>
    private static Mutex? _single;

    public static new App Current => (App)Application.Current!;

    public void SetLaunchAtLogin(bool enabled) => _window?.SetLaunchAtLogin(enabled);

    public App()
    {
        UnhandledException += (_, e) => CrashLog.Write(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => CrashLog.Write((Exception)e.ExceptionObject);
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            throw;
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var argv = Environment.GetCommandLineArgs();
        // Arg lowercases the value, so "--section Startup" gives Section.Startup; a missing or
        // unknown value gives Panel.
        var section = Arg("--section", argv) switch
        {
            "surecler" or "süreçler" or "processes" => Section.Processes,
            "baslangic" or "başlangıç" or "startup" => Section.Startup,
            "temizlik" or "cleanup" => Section.Cleanup,
            _ => Section.Panel,
        };
        ElementTheme? theme = Arg("--theme", argv) switch
        {
            "light" or "acik" or "açık" => ElementTheme.Light,
            "dark" or "koyu" => ElementTheme.Dark,
            _ => null,
        };
        // The name includes the user name, so each user gets their own instance.
        _single = new Mutex(true, @"Local\Vites." + Environment.UserName, out var createdNew);
        if (!createdNew)
        {
            TrayIcon.SignalRunningInstance();
            Exit();
            return;
        }
        var trayOnly = argv.Contains("--tray");
        try
        {
            Kadran.Install(Resources);
            _window = new MainWindow(section, theme);
            if (!trayOnly) _window.Activate();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
            throw;
        }
    }

    private static string? Arg(string name, string[] argv)
    {
        var i = Array.IndexOf(argv, name);
        // Uses only the first occurrence of the name; null when it is absent or is the last
        // argument.
        return i >= 0 && i + 1 < argv.Length ? argv[i + 1].ToLowerInvariant() : null;
    }
}

internal static class CrashLog
{
    public static void Write(Exception ex)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Vites");
            Directory.CreateDirectory(folder);
            // Each entry is a round-trip timestamp and the exception text; any logging failure is
            // swallowed by the empty catch.
            File.AppendAllText(Path.Combine(folder, "crash.log"), $"{DateTime.Now:O}\n{ex}\n\n");
        }
        catch
        {
        }
    }
}
