using System.Diagnostics.CodeAnalysis;

namespace Vites.Core;

/// <summary>
/// Identifies the kind of startup item.
/// </summary>
[ExcludeFromCodeCoverage]
public enum StartupItemKind
{
  /// <summary>An entry in <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>.</summary>
  UserRun = 0,

  /// <summary>An entry in <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Run</c>.</summary>
  MachineRun = 1,

  /// <summary>A shortcut (<c>.lnk</c>) or other file present in the user's Startup folder.</summary>
  ShellStart = 2,

  /// <summary>A Windows service configured with a start type of <c>Automatic</c>.</summary>
  Service = 3,

  /// <summary>Any other persistence mechanism.</summary>
  Other = 4
}

/// <summary>
/// Extension methods for <see cref="StartupItemKind"/>.
/// </summary>
[ExcludeFromCodeCoverage]
public static class StartupItemKindExtensions
{
  /// <summary>
  /// True if the entry can be toggled or removed. Registry-backed entries are editable.
  /// </summary>
  public static bool IsEditable(this StartupItemKind kind)
  {
    // ShellStart, Service and Other all return false, so StartupItem.IsEditable is false for them.
    // A new enum member is also read-only until it is listed here, since anything unmatched yields
    // false.
    return kind is StartupItemKind.UserRun or StartupItemKind.MachineRun;
  }
}
