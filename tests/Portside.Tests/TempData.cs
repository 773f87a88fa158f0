using Portside.Core;

// Paths, the watcher and the stand-ins hold process-wide state, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Portside.Tests;

/// <summary>A fresh data folder for one test, with the store opened in it.</summary>
public sealed class TempData : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("portside-").FullName;
    public readonly Db Db;

    public TempData()
    {
        Paths.DataDir = Dir;
        Db = new Db();
    }

    public void Dispose()
    {
        Db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }

    public static UsbInfo Info(string vid, string pid, string serial, string functions, string name = "", bool present = true) => new()
    {
        InstanceId = $@"USB\VID_{vid}&PID_{pid}\{serial}", Vid = vid, Pid = pid, Serial = serial, HasSerial = serial != "",
        Functions = functions, Kind = Kind.Pick(Kind.Split(functions)), Name = name, Present = present,
    };
}
