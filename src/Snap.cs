namespace Mural;

using Mural.Core;

/// <summary>What one frame of the window shows: everything, copied off the background thread.</summary>
public sealed record Snap(bool Running, string Status, IReadOnlyList<Display> Displays,
    IReadOnlyDictionary<string, Shown> Shown, long Collection, string CollectionName,
    bool HasOriginal)
{
    /// <summary>Before the first tick: "Starting…" until the daemon has something real to say.</summary>
    public static readonly Snap Empty = new(false, "Starting…", Array.Empty<Display>(),
        new Dictionary<string, Shown>(), 0, "All pictures", false);
}
