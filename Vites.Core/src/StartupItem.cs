using System.Diagnostics.CodeAnalysis;

namespace Vites.Core;

/// <summary>
/// Represents a single Windows startup entry.
/// </summary>
/// <remarks>
/// The type is immutable.
/// </remarks>
/// <param name="Name">Display name of the entry.</param>
/// <param name="Kind">Which persistence mechanism this entry comes from.</param>
/// <param name="Command">The full command line as stored (may include arguments and quotes).</param>
/// <param name="ExecutablePath">Executable path of the entry.</param>
/// <param name="Location">Human-readable key or folder path (e.g. <c>HKCU\...\Run</c>).</param>
/// <param name="Publisher">Publisher display name when known.</param>
/// <param name="IsEnabled">True if the entry is enabled.</param>
/// <param name="IsRunning">True if the corresponding process is currently running.</param>
[ExcludeFromCodeCoverage]
public sealed record StartupItem(
  string Name,
  StartupItemKind Kind,
  string Command,
  string ExecutablePath,
  string Location,
  string Publisher,
  bool IsEnabled,
  bool IsRunning)
{
  /// <summary>
  /// Stable identifier used to detect changes between scans. Combines kind, location and name.
  /// </summary>
  public string Id => $"{Kind}:{Location}:{Name}";

  /// <summary>
  /// True if this entry's kind can be modified.
  /// </summary>
  public bool IsEditable => Kind.IsEditable();
}
