using System.Text;
using Xunit;

// Program.Main writes to the process-wide console and sets static language and log state, so the
// tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelleTor.Checkup.Tests;

/// <summary>Runs <see cref="Program.Main"/> with no console input and captures what it prints.</summary>
internal static class ProgramRun
{
    public static (int Exit, string Out, string Error) Run(params string[] args)
    {
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        TextReader oldIn = Console.In;
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        Console.SetIn(new StringReader(string.Empty));
        try
        {
            int exit = Program.Main(args).GetAwaiter().GetResult();
            return (exit, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            Console.SetIn(oldIn);
            Log.Enabled = false;
        }
    }
}
