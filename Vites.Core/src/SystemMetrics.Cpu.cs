using Vites.Core.Native;

namespace Vites.Core;

public sealed partial class SystemMetrics
{
    /// <summary>
    /// Idle, kernel (idle included) and user times of each logical processor since boot, in 100 ns
    /// units. Empty when the query fails.
    /// </summary>
    private static unsafe CpuTicks[] ReadCpuTicks()
    {
        int size = sizeof(NativeMethods.SystemProcessorPerformanceInfo);
        var buffer = NativeMethods.QuerySystemInformation(
            NativeMethods.SystemProcessorPerformanceInformation, Math.Max(1, Environment.ProcessorCount) * size, out int length);

        var ticks = new CpuTicks[length / size];
        fixed (byte* start = buffer)
        {
            var cores = (NativeMethods.SystemProcessorPerformanceInfo*)start;
            for (int i = 0; i < ticks.Length; i++)
                ticks[i] = new CpuTicks(cores[i].IdleTime, cores[i].KernelTime, cores[i].UserTime);
        }
        return ticks;
    }
}
