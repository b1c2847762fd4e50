namespace Weldebex.Radio;

/// <summary>Appends failures to a log file beside the profile.</summary>
static class Log
{
    static readonly object sync = new();

    /// <summary>
    /// Logging must never become a second failure, so any error while writing is swallowed.
    /// </summary>
    internal static void Write(Exception exception)
    {
        try
        {
            lock (sync)
            {
                Directory.CreateDirectory(Store.DirectoryPath);
                File.AppendAllText(Path.Combine(Store.DirectoryPath, "error.log"), $"{DateTime.Now:O} {exception}{Environment.NewLine}");
            }
        }
        catch (Exception) { }
    }
}
