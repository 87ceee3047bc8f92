/*
 * Process entry point that runs before any UI is created. Velopack's hook handling is built and
 * run first, because during install and uninstall Velopack starts the process only to run these
 * fast callbacks. Both hooks go through Guard, so a failure is logged instead of breaking the
 * installer. After that the WinRT COM wrappers are registered and WinUI is started, with the UI
 * thread's DispatcherQueue installed as the synchronization context before App is created.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;
using Microsoft.UI.Xaml.Media;
using Vites.Core;

namespace Vites.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => Guard(AfterInstall))
            .OnBeforeUninstallFastCallback(_ => Guard(BeforeUninstall))
            .Run();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Installing this context makes await continuations resume on the UI thread, which
            // code such as the updater's timer handler depends on.
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
        });
    }

    private static void AfterInstall()
    {
        // The trailing separator keeps the prefix match exact: a process under
        // "...\Programs\Vites\" matches, but one under "...\Programs\VitesOld\" does not.
        var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Vites") + Path.DirectorySeparatorChar;
        // Eski konumdan çalışan örnekler kapatılır.
        KillOthers(path => path.StartsWith(legacy, StringComparison.OrdinalIgnoreCase));
        if (Environment.ProcessPath is { } current)
        {
            new LaunchAtLogin().Relocate(current);
        }
    }

    private static void BeforeUninstall()
    {
        KillOthers(path => string.Equals(path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase));
        var start = new LaunchAtLogin();
        // The login entry is switched off only when a command exists and IsStale is false for this
        // executable; otherwise it is left as it is.
        if (Environment.ProcessPath is { } current && start.Command is not null && !start.IsStale(current))
        {
            start.SetEnabled(current, false);
        }
    }

    /// <summary>
    /// Goes through every process named "Vites" and kills the matching ones, waiting up to 5
    /// seconds for each to exit. It skips the current process and any process whose main-module
    /// path cannot be read. Each Process is disposed after use.
    /// </summary>
    private static void KillOthers(Func<string, bool> matches)
    {
        foreach (var process in Process.GetProcessesByName("Vites"))
        {
            using (process)
            {
                try
                {
                    // Reading MainModule can throw for processes it cannot access, and a process
                    // can exit between listing and killing. Those two exception types are
                    // swallowed so one process cannot stop the loop.
                    if (process.Id == Environment.ProcessId || process.MainModule?.FileName is not { } path || !matches(path))
                    {
                        continue;
                    }
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (Exception error) when (error is Win32Exception or InvalidOperationException)
                {
                }
            }
        }
    }

    // Kurulum kancalarındaki hatalar dışarı sızmaz, günlüğe yazılır.
    private static void Guard(Action action)
    {
        // Unlike KillOthers, every exception type is caught here.
        try
        {
            action();
        }
        catch (Exception error)
        {
            CrashLog.Write(error);
        }
    }
}
