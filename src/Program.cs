using System.IO;
using System.IO.Pipes;
using System.Windows;

using Mural.Core;

namespace Mural;

/// <summary>Mural's entry point and its command-line helpers.</summary>
public static class Program
{
    // Exit codes for the command line.
    const int NeedsLicence = 2;
    const int NotRunning = 3;

    [STAThread]
    public static int Main(string[] args)
    {
        // A first word that is not a flag is a command for the copy already running.
        if (args.Length > 0 && !args[0].StartsWith("--")) return Send(args);
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>
    /// Sends a command line to the running copy through its pipe and prints the one-line reply;
    /// waits <paramref name="wait"/> milliseconds for a copy to answer.
    /// </summary>
    public static int Send(string[] args, int wait = 3000)
    {
        var file = Arg(args, "--out");
        // --out and its file are for this side only; the rest is the command.
        var i = Array.IndexOf(args, "--out");
        var words = file == null ? args : args.Where((_, n) => n != i && n != i + 1).ToArray();
        string reply;
        try
        {
            using var pipe = new NamedPipeClientStream(".", Paths.Instance + ".cmd", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(wait);
            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(words));
            reply = reader.ReadLine() ?? "error: Mural closed the connection without answering";
        }
        catch (Exception e) when (e is TimeoutException or IOException)
        {
            return Answer("Mural is not running.", file, NotRunning);
        }
        return Answer(reply, file, Code(reply));
    }

    /// <summary>The exit code for a reply: "error:" 1, "refused:" (no licence) NeedsLicence, else 0.</summary>
    public static int Code(string reply)
        => reply.StartsWith("error:") ? 1 : reply.StartsWith("refused:") ? NeedsLicence : 0;

    /// <summary>The value after the flag <paramref name="name"/>, or null if the flag is absent or has none.</summary>
    public static string Arg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // A flag given as the last argument has no value, so it counts as absent. Only the first
        // use of the flag counts.
        return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
    }

    /// <summary>
    /// Print to the console and, if asked, to a file, then return <paramref name="code"/>. A failure to write, such as a closed pipe, is ignored.
    /// </summary>
    static int Answer(string text, string file, int code)
    {
        try
        {
            Console.Out.WriteLine(text);
            // The file is overwritten, not appended to. A failure writing it is ignored, and the
            // code is still returned.
            if (file != null) File.WriteAllText(file, text);
        }
        catch { }
        return code;
    }
}
