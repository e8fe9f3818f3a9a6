namespace Mural.Core;

/// <summary>One row of what has been on the screen, in the order Db.History reads it.</summary>
public sealed record HistoryRow(long Id, DateTime At, string Monitor, string MonitorName, long PicId, string Path, string How);
