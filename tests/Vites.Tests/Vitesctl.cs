using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vites.Tests;

/// <summary>Runs vitesctl's entry point in this process and returns what it printed and its exit code.</summary>
internal static class Vitesctl
{
    public static (string Output, int ExitCode) Run(params string[] args)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assembly.Load("vitesctl").EntryPoint!.Invoke(null, [args]);
            return (output.ToString(), Environment.ExitCode);
        }
        finally
        {
            Console.SetOut(console);
            Environment.ExitCode = 0;
        }
    }
}
