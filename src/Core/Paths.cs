using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Mural.Core;

/// <summary>
/// Where Mural keeps its things. MURAL_DATA, when set, moves all of it elsewhere, and that copy
/// then runs as its own instance beside the usual one.
/// </summary>
public static class Paths
{
    /// <summary>True when MURAL_DATA names another folder: autostart is then left alone.</summary>
    public static bool Overridden => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MURAL_DATA"));

    /// <summary>Read each time it is asked, so the variable can be set after start.</summary>
    public static string DataDir => Overridden
        ? Path.GetFullPath(Environment.GetEnvironmentVariable("MURAL_DATA")!)
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mural");

    /// <summary>
    /// Names the mutex, the show event and the command pipe. The hash is of the folder's full
    /// path, ignoring case, so the same folder always gives the same name.
    /// </summary>
    public static string Instance => Overridden
        ? "Mural-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DataDir.ToLowerInvariant())))[..8]
        : "Mural";

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    public static string DbFile => Path.Combine(DataDir, "mural.db");
    public static string LicenceDir => Path.Combine(DataDir, "licence");
    public static string ThumbDir => Path.Combine(DataDir, "thumbs");

    /// <summary>Pictures prepared ahead of the next change.</summary>
    public static string CacheDir => Path.Combine(DataDir, "cache");

    /// <summary>The prepared pictures on the desktop now, kept apart so emptying the cache leaves them.</summary>
    public static string WallDir => Path.Combine(DataDir, "wallpaper");
}
