using System;
using System.Diagnostics.CodeAnalysis;

namespace Vites.Core;

/// <summary>
/// Thrown when a startup item operation fails.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed class StartupItemException : Exception
{
  /// <summary>
  /// The only constructor, so every failure is described by its message alone.
  /// </summary>
  public StartupItemException(string message) : base(message) { }
}
