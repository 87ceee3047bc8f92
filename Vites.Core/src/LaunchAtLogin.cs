using Microsoft.Win32;

namespace Vites.Core;

/// <summary>
/// Vites'in oturum açılınca başlaması: bu kullanıcının Run anahtarındaki <c>"&lt;exe&gt;" --tray</c>
/// kaydı. Kayıt başka bir konumdaki Vites'i gösteriyorsa eskimiştir.
/// </summary>
public sealed class LaunchAtLogin
{
    private const string ValueName = "Vites";
    private readonly StartupLocations _locations;

    public LaunchAtLogin(StartupLocations? locations = null) => _locations = locations ?? StartupLocations.Default;

    /// <summary>The command in the Run entry, or null when there is none.</summary>
    public string? Command
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(_locations.UserRunKey);
            return key?.GetValue(ValueName) as string;
        }
    }

    /// <summary>On when the entry starts this path and Task Manager has not switched it off.</summary>
    public bool IsEnabled(string path) =>
        Command is not null && !IsStale(path)
        && StartupScanner.IsApproved(Registry.CurrentUser, _locations.UserApprovedRunKey, ValueName);

    /// <summary>True when an entry exists but starts a program at another path.</summary>
    public bool IsStale(string path) =>
        Command is { } command
        && !string.Equals(CommandLine.ExecutablePath(command), path, StringComparison.OrdinalIgnoreCase);

    public void SetEnabled(string path, bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(_locations.UserRunKey);
        if (!enabled)
        {
            run.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        run.SetValue(ValueName, $"\"{path}\" --tray");
        // A switch-off left by Task Manager would keep Windows from running the new entry.
        using var approved = Registry.CurrentUser.OpenSubKey(_locations.UserApprovedRunKey, writable: true);
        approved?.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    /// <summary>Points an entry left by an earlier install at this path; with no entry nothing is written.</summary>
    public void Relocate(string path)
    {
        if (IsStale(path)) SetEnabled(path, true);
    }
}
