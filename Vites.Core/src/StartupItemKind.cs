namespace Vites.Core;

/// <summary>
/// Identifies the kind of startup item.
/// </summary>
public enum StartupItemKind
{
  /// <summary>An entry in <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>.</summary>
  UserRun = 0,

  /// <summary>An entry in <c>HKLM\Software\Microsoft\Windows\CurrentVersion\Run</c>.</summary>
  MachineRun = 1,

  /// <summary>A shortcut (<c>.lnk</c>) or other file present in the user's Startup folder.</summary>
  UserStartupFolder = 2,

  /// <summary>A Windows service configured with a start type of <c>Automatic</c>.</summary>
  Service = 3,

  /// <summary>Any other persistence mechanism.</summary>
  Other = 4,

  /// <summary>A shortcut or other file in the Startup folder shared by all users.</summary>
  CommonStartupFolder = 5,

  /// <summary>A scheduled task, not Microsoft's, triggered at logon or at boot.</summary>
  ScheduledTask = 6
}
