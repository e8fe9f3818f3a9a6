using System.IO;

namespace Mural.Core;

/// <summary>A plain log file in the data folder, one dated line an entry.</summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>Never throws: a log that cannot be written is not worth stopping for.</summary>
    public static void Write(string line)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Path.Combine(Paths.DataDir, "mural.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
