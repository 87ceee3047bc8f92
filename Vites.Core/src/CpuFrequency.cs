namespace Vites.Core;

/// <summary>
/// Processor clock frequency, in megahertz.
/// <list type="bullet">
/// <item><description><see cref="CurrentMhz"/> — what each core is actually
/// running at right now (the "Actual" figure in Task Manager's Performance
/// tab). Falls short of <see cref="MaxMhz"/> when the core is idling or
/// clamped by the OS power manager.</description></item>
/// <item><description><see cref="MaxMhz"/> — the processor's rated maximum
/// (the value labelling Task Manager's frequency graph). Taken from the kernel
/// power-capability table, so — unlike WMI's
/// <c>Win32_Processor.MaxClockSpeed</c> — it is the raw advertised rating
/// without any adjustment by a platform power-performance policy, and does not
/// depend on a WMI namespace that can be absent or corrupt.</description></item>
/// <item><description><see cref="LimitMhz"/> — the *current* ceiling set by
/// Windows thermal throttling and the active power scheme, via
/// <c>CallNtPowerInformation(ProcessorInformation)</c>. This is what produces
/// the "clock capped by ~50 %" state: during thermal/power events it can drop
/// tens to hundreds of MHz <em>below any achievable current clock</em> and
/// persist after the CPU cools because the OS hasn't re-raised it. Equals
/// <see cref="MaxMhz"/> when Windows isn't limiting.</description></item>
/// </list>
/// </summary>
/// <remarks>
/// <para>
/// <see cref="CurrentMhz"/> and <see cref="MaxMhz"/> are read from the kernel
/// (<c>CallNtPowerInformation(ProcessorInformation)</c> and
/// <c>CallNtPowerInformation(ProcessorPerformanceLevel)</c>). On current
/// platform-policy systems WMI's <c>Win32_Processor.MaxClockSpeed</c> is adjusted
/// downward to reflect the firmware power profile rather than reporting the raw
/// silicon maximum, so it was sometimes stale or divergent.
/// </para>
/// <para>
/// <see cref="LimitMhz"/> was added after a real incident: an Intel Core
/// Ultra 5 125H under air cooling capped out at ~1166 MHz against a
/// ~3600 MHz rating — nearly 70 % starved — while the CPU ran cool and
/// never transitioned back to boost even after load stopped. Without this
/// signal, systems showed low utilization and an unexplained slowdown.
/// </para>
/// </remarks>
public sealed record CpuFrequency(uint CurrentMhz, uint MaxMhz, uint LimitMhz)
{
    /// <summary>
    /// <see cref="LimitMhz"/> as a 0..1 fraction of <see cref="MaxMhz"/>.
    /// A value at 1.0 means no throttling; smaller values drive
    /// the <see cref="ThermalLevel"/> set in <see cref="SystemMetrics.Thermal"/>.
    /// </summary>
    public double LimitFraction => MaxMhz == 0 ? 1.0 : Math.Min(1.0, (double)LimitMhz / MaxMhz);
}
