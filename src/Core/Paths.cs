namespace Portside.Core;

/// <summary>Where the program keeps its files.</summary>
public static class Paths
{
    private static string _dataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Portside");

    /// <summary>%LOCALAPPDATA%\Portside unless <c>--data DIR</c> names another folder.</summary>
    public static string DataDir
    {
        get => _dataDir;
        set { _dataDir = Path.GetFullPath(value); Scratch = true; }
    }

    /// <summary>True when the data folder was set rather than the default: such a copy never registers for start-up.</summary>
    public static bool Scratch { get; private set; }

    public static string DbFile => Path.Combine(DataDir, "portside.db");
    public static string LicenceDir => Path.Combine(DataDir, "licence");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);

    /// <summary>
    /// A Debug build stops 30 days after it was built, by the time of its assembly file, so a
    /// development copy cannot stand in for a released one; a Release build never does.
    /// </summary>
    public static bool DevExpired
    {
        get
        {
#if DEBUG
            var file = typeof(Paths).Assembly.Location;
            return file != "" && File.GetLastWriteTimeUtc(file).AddDays(30) < DateTime.UtcNow;
#else
            return false;
#endif
        }
    }
}
