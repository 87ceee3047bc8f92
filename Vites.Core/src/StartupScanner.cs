/*
 * Gathers every program that starts with Windows or at sign-in into StartupItem records, and
 * switches the current user's items on or off. Scan always reads the user Run key and user Startup
 * folder; with IncludeSystemWide it also reads the machine Run key, the all-users Startup folder,
 * Task Scheduler and services. Every source goes through Item, which adds the file's publisher,
 * and a final pass marks items whose executable is running. SetEnabled writes only the
 * StartupApproved data under HKCU that IsApproved reads, so a change shows on the next Scan.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;

namespace Vites.Core;

/// <summary>
/// Windows açılırken ve oturum açılınca çalışan öğeleri okur: Run anahtarları, Başlangıç
/// klasörleri, oturum açılışında ya da açılışta tetiklenen görevler ve otomatik servisler.
/// Açık/kapalı durumu Görev Yöneticisi'nin yazdığı StartupApproved anahtarlarından gelir.
/// </summary>
public sealed class StartupScanner
{
    private readonly StartupLocations _locations;

    public StartupScanner(StartupLocations? locations = null) => _locations = locations ?? StartupLocations.Default;

    public IReadOnlyList<StartupItem> Scan()
    {
        var items = new List<StartupItem>();
        RunKey(items, Registry.CurrentUser, "HKCU", StartupItemKind.UserRun);
        Folder(items, _locations.UserStartupFolder, Registry.CurrentUser, StartupItemKind.UserStartupFolder);
        if (_locations.IncludeSystemWide)
        {
            RunKey(items, Registry.LocalMachine, "HKLM", StartupItemKind.MachineRun);
            Folder(items, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine,
                StartupItemKind.CommonStartupFolder);
            ScheduledTasks(items);
            Services(items);
        }

        // Compared case-insensitively; processes without a path are dropped, so an item with an
        // empty ExecutablePath is never marked running.
        var running = new ProcessMonitor().Sample()
            .Select(p => p.Path ?? "")
            .Where(p => p.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The with expression copies each record with IsRunning set; Item always creates items
        // with false.
        return items.Select(i => i with { IsRunning = running.Contains(i.ExecutablePath) }).ToList();
    }

    /// <summary>
    /// Görev Yöneticisi gibi: kayıt ya da kısayol yerinde kalır, yalnızca StartupApproved değeri
    /// değişir. Yalnızca bu kullanıcının öğeleri değiştirilebilir.
    /// </summary>
    public void SetEnabled(StartupItem item, bool enabled)
    {
        // Only user Run and user Startup folder items map to a key; any other kind throws before
        // the registry is touched. Folder items use the file name with its extension, the same
        // name Folder passes to IsApproved.
        var (approvedKey, valueName) = item.Kind switch
        {
            StartupItemKind.UserRun => (_locations.UserApprovedRunKey, item.Name),
            StartupItemKind.UserStartupFolder => (_locations.UserApprovedFolderKey, Path.GetFileName(item.Command)),
            _ => throw new StartupItemException(
                $"{item.Name} tüm kullanıcılar ya da sistem için kayıtlı; değiştirmek yönetici izni ister. Vites yalnızca gösterir."),
        };
        // CreateSubKey opens or creates the key, so the first toggle works even when no approval
        // key exists yet.
        using var key = Registry.CurrentUser.CreateSubKey(approvedKey);
        key.SetValue(valueName, ApprovedValue(enabled), RegistryValueKind.Binary);
    }

    /// <summary>
    /// Task Manager writes 02 (or 06) first for on and an odd byte for off; no value means on.
    /// </summary>
    internal static bool IsApproved(RegistryKey hive, string approvedKey, string name)
    {
        using var key = hive.OpenSubKey(approvedKey);
        // A missing key, a missing value, non-binary data and empty data all count as enabled;
        // otherwise bit 0 of the first byte decides, so 02 is on and 03 off.
        return key?.GetValue(name) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
    }

    /// <summary>Twelve bytes: the flag, then for off the time it was switched off.</summary>
    private static byte[] ApprovedValue(bool enabled)
    {
        var data = new byte[12];
        // 2 for on and 3 for off; every other byte stays zero except bytes 4 to 11 when off.
        data[0] = enabled ? (byte)2 : (byte)3;
        // A FILETIME is 8 bytes, so writing it at index 4 fills the 12-byte value exactly.
        if (!enabled) BitConverter.TryWriteBytes(data.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        return data;
    }

    private void RunKey(List<StartupItem> items, RegistryKey hive, string hiveName, StartupItemKind kind)
    {
        // Both hives are read at the same UserRunKey path; the location string prefixes that path
        // with the hive name, e.g. "HKLM\" plus the path.
        using var key = hive.OpenSubKey(_locations.UserRunKey);
        if (key is null) return;
        foreach (string name in key.GetValueNames())
        {
            // Skips the unnamed default value and any value that is not a string.
            if (name.Length == 0 || key.GetValue(name) is not string command) continue;
            items.Add(Item(name, kind, command, CommandLine.ExecutablePath(command), $@"{hiveName}\{_locations.UserRunKey}",
                IsApproved(hive, _locations.UserApprovedRunKey, name)));
        }
    }

    private void Folder(List<StartupItem> items, string folder, RegistryKey hive, StartupItemKind kind)
    {
        // An empty or missing folder adds nothing.
        if (folder.Length == 0 || !Directory.Exists(folder)) return;
        foreach (string file in Directory.EnumerateFiles(folder))
        {
            string fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // A non-shortcut file is its own executable; a .lnk resolves through Shortcut.Target,
            // and one without a target gets an empty path.
            string path = !file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? file
                : Shortcut.Target(file) is { } target ? CommandLine.ExecutablePath(target) : "";
            // The item name drops the extension, but approval is looked up by the full file name.
            items.Add(Item(Path.GetFileNameWithoutExtension(file), kind, file, path, folder,
                IsApproved(hive, _locations.UserApprovedFolderKey, fileName)));
        }
    }

    /// <summary>Tasks outside \Microsoft, not authored by Microsoft, triggered at boot or logon.</summary>
    private static void ScheduledTasks(List<StartupItem> items)
    {
        try
        {
            // Without a registered Task Scheduler class, no tasks are added.
            if (Type.GetTypeFromProgID("Schedule.Service") is not { } type) return;
            // Late-bound through dynamic, so a member mismatch surfaces as RuntimeBinderException,
            // which the filter below catches.
            dynamic service = Activator.CreateInstance(type)!;
            service.Connect();
            Tasks(items, service.GetFolder(@"\"));
        }
        catch (Exception e) when (e is COMException or RuntimeBinderException or NotImplementedException
                                      or InvalidCastException or UnauthorizedAccessException)
        {
            // Without the Task Scheduler, the list simply has no tasks.
        }
    }

    private static void Tasks(List<StartupItem> items, dynamic folder)
    {
        // Returning here skips the whole \Microsoft subtree, because subfolders are only walked
        // further down; the root "\" does not match.
        if (((string)folder.Path).StartsWith(@"\Microsoft", StringComparison.OrdinalIgnoreCase)) return;

        dynamic tasks = folder.GetTasks(1); // TASK_ENUM_HIDDEN
        // Task Scheduler collections are 1-based.
        for (int i = 1; i <= (int)tasks.Count; i++)
        {
            dynamic task = tasks.Item(i);
            dynamic definition = task.Definition;
            bool atStart = false;
            for (int t = 1; t <= (int)definition.Triggers.Count; t++)
                atStart |= (int)definition.Triggers.Item(t).Type is 8 or 9; // TASK_TRIGGER_BOOT, TASK_TRIGGER_LOGON
            // A task without an author counts as empty and is kept.
            string author = (string?)definition.RegistrationInfo.Author ?? "";
            if (!atStart || author.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;

            string command = "";
            // Stops at the first exec action; a task with none gets an empty command and path.
            for (int a = 1; a <= (int)definition.Actions.Count && command.Length == 0; a++)
            {
                dynamic action = definition.Actions.Item(a);
                if ((int)action.Type != 0) continue; // TASK_ACTION_EXEC
                string program = (string?)action.Path ?? "";
                string arguments = (string?)action.Arguments ?? "";
                // A program path containing spaces is quoted so it stays apart from its arguments;
                // e.g. C:\Program Files\a.exe with -q becomes "C:\Program Files\a.exe" -q.
                command = (program.Contains(' ') ? $"\"{program}\"" : program) + (arguments.Length > 0 ? " " + arguments : "");
            }
            items.Add(Item((string)task.Name, StartupItemKind.ScheduledTask, command, CommandLine.ExecutablePath(command),
                (string)task.Path, (bool)task.Enabled));
        }

        // Recurses depth-first into each subfolder after the folder's own tasks.
        dynamic folders = folder.GetFolders(0);
        for (int i = 1; i <= (int)folders.Count; i++)
            Tasks(items, folders.Item(i));
    }

    /// <summary>Automatic services whose program lies outside the Windows folder.</summary>
    private static void Services(List<StartupItem> items)
    {
        const string root = @"SYSTEM\CurrentControlSet\Services";
        using var services = Registry.LocalMachine.OpenSubKey(root);
        if (services is null) return;
        // Ending in a backslash keeps a sibling such as C:\WindowsX from counting as inside
        // C:\Windows.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + '\\';
        foreach (string name in services.GetSubKeyNames())
        {
            using var key = services.OpenSubKey(name);
            // Start 2 is automatic; types 0x10 and 0x20 are programs rather than drivers.
            if (key?.GetValue("Start") is not 2 || key.GetValue("Type") is not int type || (type & 0x30) == 0) continue;
            string command = key.GetValue("ImagePath") as string ?? "";
            string path = CommandLine.ExecutablePath(command);
            // Services whose path cannot be extracted are dropped along with those under Windows.
            if (path.Length == 0 || path.StartsWith(windows, StringComparison.OrdinalIgnoreCase)) continue;
            string display = key.GetValue("DisplayName") as string ?? "";
            // A DisplayName starting with '@' is a resource reference, so the key name is shown
            // instead; services always count as enabled.
            items.Add(Item(display.Length > 0 && !display.StartsWith('@') ? display : name, StartupItemKind.Service,
                command, path, $@"HKLM\{root}\{name}", true));
        }
    }

    /// <summary>
    /// Every item starts as not running; Scan fills that in afterwards.
    /// </summary>
    private static StartupItem Item(string name, StartupItemKind kind, string command, string path, string location, bool enabled) =>
        new(name, kind, command, path, location, Publisher(path), enabled, false);

    /// <summary>The company in the file's version info; empty when there is none.</summary>
    private static string Publisher(string path)
    {
        try
        {
            // An empty or missing path gives an empty publisher, and so does a file without a
            // company name.
            return path.Length > 0 && File.Exists(path) ? FileVersionInfo.GetVersionInfo(path).CompanyName?.Trim() ?? "" : "";
        }
        catch (IOException)
        {
            return "";
        }
    }
}
