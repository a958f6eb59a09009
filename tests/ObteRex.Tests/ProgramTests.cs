using ObteRex;

namespace ObteRex.Tests;

public class ProgramTests
{
    private static (int code, string output, string error) main(params string[] arguments)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (Program.Main(arguments), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    [Fact]
    public void Version_help_and_status_answer_without_a_service()
    {
        var version = main("--version");
        Assert.Equal(Program.exitOk, version.code);
        Assert.StartsWith("ObteRex " + UpdateGuard.version, version.output);

        var help = main("--help");
        Assert.Equal(Program.exitOk, help.code);
        Assert.Contains("status", help.output);

        var status = main("status");
        Assert.Equal(Program.exitOther, status.code);
        Assert.Contains("The service did not answer.", status.error);

        Assert.Equal(Program.exitArgs, main().code);
    }
}
