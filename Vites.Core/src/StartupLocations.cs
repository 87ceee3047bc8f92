using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace Vites.Core;

/// <summary>
/// Registry and filesystem locations that Windows honors for per-user startup programs.
/// </summary>
[SupportedOSPlatform("windows")]
[ExcludeFromCodeCoverage]
public sealed record StartupLocations(
  string UserRunKey,
  string UserApprovedRunKey,
  string UserApprovedFolderKey,
  string UserStartupFolder,
  bool IncludeSystemWide)
{
  /// <summary>
  /// A subkey path with no hive prefix, so the key paths in Default are relative and the caller
  /// chooses the hive when opening them. Verbatim strings keep each backslash literal.
  /// </summary>
  private const string CurrentVersion = @"Software\Microsoft\Windows\CurrentVersion";

  /// <summary>
  /// The default per-user startup locations, including system-wide ones.
  /// </summary>
  public static StartupLocations Default { get; } = new(
      UserRunKey: $@"{CurrentVersion}\Run",
      UserApprovedRunKey: $@"{CurrentVersion}\Explorer\StartupApproved\Run",
      UserApprovedFolderKey: $@"{CurrentVersion}\Explorer\StartupApproved\StartupFolder",
      UserStartupFolder: Environment.GetFolderPath(Environment.SpecialFolder.Startup),
      IncludeSystemWide: true);
}
