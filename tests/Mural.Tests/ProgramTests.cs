/*
 * Tests the command-line side: reading a flag's value, turning a reply into an exit code, and
 * Send. Send passes arguments to a running copy over a named pipe and prints the reply. The pipe
 * test plays the running copy itself with a server on the same name, so one JSON line goes out and
 * one reply line comes back.
 */
using System.IO.Pipes;
using Mural.Core;

namespace Mural.Tests;

public class ProgramTests : Data
{
    [Fact]
    public void Arg_reads_a_flag_value()
    {
        Assert.Equal("f.txt", Program.Arg(["status", "--out", "f.txt"], "--out"));
        // A flag with no value after it reads as null, the same as an absent flag.
        Assert.Null(Program.Arg(["status", "--out"], "--out"));
        Assert.Null(Program.Arg(["status"], "--out"));
    }

    [Fact]
    public void Code_maps_replies_to_exit_codes()
    {
        // A reply starting ok maps to 0, error to 1 and refused to 2, and any other reply, such as
        // a status line, to 0.
        Assert.Equal(0, Program.Code("ok: next"));
        Assert.Equal(1, Program.Code("error: no such command"));
        Assert.Equal(2, Program.Code("refused: Trial ended"));
        Assert.Equal(0, Program.Code("running, 2 monitors, next change 10:30"));
    }

    static (int Code, string Printed) Run(string[] args)
    {
        // Console output is captured so the printed reply can be compared, and restored in finally
        // even if Send throws.
        var was = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { return (Program.Send(args, 200), printed.ToString().Trim()); }
        finally { Console.SetOut(was); }
    }

    [Fact]
    public void Send_with_no_copy_running()
    {
        var file = Path.Combine(Dir, "out.txt");
        // With nothing listening, Send returns 3 and prints the not-running message, also writing
        // it to the --out file.
        Assert.Equal((3, "Mural is not running."), Run(["status"]));
        Assert.Equal((3, "Mural is not running."), Run(["status", "--out", file]));
        Assert.Equal("Mural is not running.", File.ReadAllText(file));
    }

    [Fact]
    public async Task Send_passes_the_command_without_out_and_prints_the_reply()
    {
        var file = Path.Combine(Dir, "out.txt");
        // The server takes the name Send connects to, Paths.Instance plus ".cmd", and reads one
        // line before answering.
        using var server = new NamedPipeServerStream(Paths.Instance + ".cmd", PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        var heard = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server, leaveOpen: true);
            using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
            var line = await reader.ReadLineAsync();
            await writer.WriteLineAsync("refused: Trial ended");
            return line;
        });

        var (code, printed) = Run(["next", "--out", file, "2"]);

        // The --out flag and its value are removed before sending, leaving the other arguments in
        // order as a JSON array.
        Assert.Equal("[\"next\",\"2\"]", await heard);
        Assert.Equal((2, "refused: Trial ended"), (code, printed));
        Assert.Equal("refused: Trial ended", File.ReadAllText(file));
    }
}
