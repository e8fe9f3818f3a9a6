using Mural.Core;

// MURAL_DATA is one setting for the whole process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mural.Tests;

/// <summary>A fresh data folder (MURAL_DATA) and database for each test.</summary>
public abstract class Data : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("mural-").FullName;
    protected readonly Db Db;

    protected Data()
    {
        Environment.SetEnvironmentVariable("MURAL_DATA", Dir);
        Db = new Db();
    }

    public void Dispose()
    {
        Db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Dir, true);
    }
}
