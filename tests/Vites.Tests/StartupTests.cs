/*
 * Tests StartupScanner, LaunchAtLogin and CommandLine against test registry keys under Root and a
 * temp startup folder, never the real startup locations. The constructor builds StartupLocations
 * from those keys, and Dispose removes them from both the current-user and the machine hive. The
 * machine entries are written to HKLM under the same path the locations use for user Run entries,
 * and IncludeSystemWide makes the scanner read them.
 */
using Microsoft.Win32;
using Vites.Core;

namespace Vites.Tests;

public class StartupTests : IDisposable
{
    private const string Root = @"Software\VitesTests";
    private readonly string _folder = Directory.CreateTempSubdirectory("vites-startup").FullName;
    private readonly StartupLocations _locations;

    public StartupTests() => _locations = new(
        $@"{Root}\Run", $@"{Root}\Approved\Run", $@"{Root}\Approved\StartupFolder", _folder, IncludeSystemWide: true);

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(Root, throwOnMissingSubKey: false);
        Registry.LocalMachine.DeleteSubKeyTree(Root, throwOnMissingSubKey: false);
        Directory.Delete(_folder, recursive: true);
    }

    private static string Notepad => Path.Combine(Environment.SystemDirectory, "notepad.exe");

    [Fact]
    public void Launch_lists_run_values_and_folder_items_with_kind_state_and_path()
    {
        using (var run = Registry.CurrentUser.CreateSubKey(_locations.UserRunKey))
        {
            // One command quotes its path and the other does not; both must resolve to
            // notepad.exe.
            run.SetValue("Not", $"\"{Notepad}\" /a");
            run.SetValue("Kapali", $"{Notepad} /b");
        }
        using (var approved = Registry.CurrentUser.CreateSubKey(_locations.UserApprovedRunKey))
            approved.SetValue("Kapali", new byte[] { 3, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }, RegistryValueKind.Binary);
        using (var machine = Registry.LocalMachine.CreateSubKey(_locations.UserRunKey))
            machine.SetValue("Makine", Notepad);
        var script = Path.Combine(_folder, "betik.cmd");
        // The script is listed under its name without the extension, as betik.
        File.WriteAllText(script, "@echo off");

        var items = new StartupScanner(_locations).Scan();

        // Only the first four items are the seeded ones; the assertions ignore anything further
        // the scan returns.
        var seeded = items.Take(4).ToDictionary(i => i.Name, i => (i.Kind, i.IsEnabled, i.ExecutablePath, i.IsEditable));
        Assert.Equal((StartupItemKind.UserRun, true, Notepad, true), seeded["Not"]);
        Assert.Equal((StartupItemKind.UserRun, false, Notepad, true), seeded["Kapali"]);
        Assert.Equal((StartupItemKind.UserStartupFolder, true, script, true), seeded["betik"]);
        // Machine entries are listed but marked as not editable.
        Assert.Equal((StartupItemKind.MachineRun, true, Notepad, false), seeded["Makine"]);
        // Groups come in the order vitesctl and the page show them.
        Assert.Equal([StartupItemKind.UserRun, StartupItemKind.UserRun, StartupItemKind.UserStartupFolder, StartupItemKind.MachineRun],
            items.Take(4).Select(i => i.Kind));
    }

    [Fact]
    public void SetEnabled_switches_user_entries_in_place_and_refuses_machine_ones()
    {
        using (var run = Registry.CurrentUser.CreateSubKey(_locations.UserRunKey))
            run.SetValue("Not", Notepad);
        using (var machine = Registry.LocalMachine.CreateSubKey(_locations.UserRunKey))
            machine.SetValue("Makine", Notepad);
        var scanner = new StartupScanner(_locations);
        var user = scanner.Scan().Single(i => i.Name == "Not");

        // Reuses the first scanned item for both switches, then checks that the Run value data is
        // still the plain notepad path.
        scanner.SetEnabled(user, false);
        Assert.False(scanner.Scan().Single(i => i.Name == "Not").IsEnabled);
        scanner.SetEnabled(user, true);
        Assert.True(scanner.Scan().Single(i => i.Name == "Not").IsEnabled);
        using (var run = Registry.CurrentUser.OpenSubKey(_locations.UserRunKey)!)
            Assert.Equal(Notepad, run.GetValue("Not"));

        var machineItem = scanner.Scan().Single(i => i.Name == "Makine");
        // Trying to change a machine entry throws instead of editing it.
        Assert.Throws<StartupItemException>(() => scanner.SetEnabled(machineItem, false));
    }

    [Fact]
    public void LaunchAtLogin_writes_the_tray_entry_sees_it_stale_and_relocates_it()
    {
        var login = new LaunchAtLogin(_locations);
        var old = @"C:\Eski Yer\Vites.exe";
        var current = @"C:\Yeni Yer\Vites.exe";

        // The stored command is the quoted exe path followed by --tray.
        login.SetEnabled(old, true);
        Assert.Equal($"\"{old}\" --tray", login.Command);
        // IsEnabled holds only for the path written; an entry written for another path counts as
        // stale.
        Assert.True(login.IsEnabled(old));
        Assert.True(login.IsStale(current));
        Assert.False(login.IsEnabled(current));

        // Relocate rewrites the entry for the current path, clearing the stale state.
        login.Relocate(current);
        Assert.True(login.IsEnabled(current));
        Assert.False(login.IsStale(current));

        // Disabling removes the entry, so Command is null and nothing is stale.
        login.SetEnabled(current, false);
        Assert.Null(login.Command);
        Assert.False(login.IsStale(current));
    }

    [Fact]
    public void CommandLine_takes_the_first_path_of_a_command()
    {
        // Quotes are stripped from a quoted path, and the arguments after it are dropped.
        Assert.Equal(@"C:\Program Files\A\a.exe", CommandLine.ExecutablePath("\"C:\\Program Files\\A\\a.exe\" --x"));
        // Without quotes the first token is taken even when later arguments are paths themselves.
        Assert.Equal(@"C:\Tools\run.cmd", CommandLine.ExecutablePath(@"C:\Tools\run.cmd C:\Apps\app.exe /y"));
        // A bare file name resolves to its full path in the system folder.
        Assert.Equal(Notepad, CommandLine.ExecutablePath("notepad.exe"));
        // A name that cannot be resolved yields an empty string.
        Assert.Equal("", CommandLine.ExecutablePath("yok-boyle-bir-sey.exe"));
    }
}
