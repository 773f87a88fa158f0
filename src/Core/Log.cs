namespace Portside.Core;

/// <summary>The program's own log file, <c>portside.log</c> in the data folder.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Appends one timestamped line. Logging must never stop the caller, so a failure is dropped.</summary>
    public static void Write(string text)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                File.AppendAllText(Path.Combine(Paths.DataDir, "portside.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {text}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
