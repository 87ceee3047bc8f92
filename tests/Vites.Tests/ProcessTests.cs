/*
 * Tests ProcessMonitor and KnownServices against real cmd.exe processes: one spins and one waits,
 * CPU is compared between two samples, and termination must match the process's creation time. A
 * second test checks case-insensitive service lookup and which known names may be terminated.
 */
using System.Diagnostics;
using Vites.Core;

namespace Vites.Tests;

public class ProcessTests
{
    /// <summary>
    /// Redirected input keeps the /k shell waiting on an open pipe instead of reading the console.
    /// </summary>
    private static Process Cmd(string arguments) => Process.Start(new ProcessStartInfo(
        Path.Combine(Environment.SystemDirectory, "cmd.exe"), arguments)
    { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;

    [Fact]
    public void Top_shows_a_busy_process_above_an_idle_one_and_terminates_only_the_right_one()
    {
        // A zero step makes the loop run forever, keeping one core busy until it is killed.
        using var busy = Cmd("/c for /l %i in (0,0,1) do rem");
        using var idle = Cmd("/k");
        try
        {
            var monitor = new ProcessMonitor();
            // The first Sample is a baseline; the second, taken 1.5 s later, carries the
            // percentages compared below.
            monitor.Sample();
            Thread.Sleep(1500);
            var sample = monitor.Sample();
            var spinning = sample.Single(p => p.Id == busy.Id);
            var waiting = sample.Single(p => p.Id == idle.Id);

            Assert.Equal("cmd", spinning.Name);
            Assert.EndsWith(@"\cmd.exe", spinning.Path, StringComparison.OrdinalIgnoreCase);
            // The busy process must lead by more than half of 80% of one core; on 8 cores that is
            // 80 / 8 / 2 = 5 points.
            Assert.True(spinning.CpuPercent > waiting.CpuPercent + 80.0 / Environment.ProcessorCount / 2,
                $"busy {spinning.CpuPercent}, idle {waiting.CpuPercent}");

            // A creation time off by one is refused and the process keeps running; only the exact
            // time terminates it.
            Assert.False(ProcessMonitor.Terminate(busy.Id, spinning.CreateTime + 1));
            Assert.False(busy.HasExited);
            Assert.True(ProcessMonitor.Terminate(busy.Id, spinning.CreateTime));
            Assert.True(busy.WaitForExit(5000));
        }
        finally
        {
            if (!busy.HasExited) busy.Kill();
            idle.Kill();
        }
    }

    [Fact]
    public void Known_services_match_names_in_any_case_and_guard_termination()
    {
        Assert.Same(KnownServices.Lookup("svchost"), KnownServices.Lookup("SVCHOST"));
        Assert.Null(KnownServices.Lookup("notepad"));

        // The same record with different names shows that lsass is guarded while RuntimeBroker and
        // unknown names stay terminable.
        RunningProcess Owned(string name) => new(1234, 1, name, null, "", 0, 0, 1, 1, 1, true, false, KnownServices.Lookup(name));
        Assert.False(Owned("lsass").CanTerminate);
        Assert.True(Owned("RuntimeBroker").CanTerminate);
        Assert.True(Owned("notepad").CanTerminate);
    }
}
