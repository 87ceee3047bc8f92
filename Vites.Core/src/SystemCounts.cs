namespace Vites.Core;

/// <summary>
/// Live process, thread and handle counts. A steadily climbing
/// <see cref="Handles"/> figure is the classic signature of a handle leak.
/// </summary>
public sealed record SystemCounts(int Processes, int Threads, int Handles);
