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
