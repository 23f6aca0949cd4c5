namespace OpenTrack.Windows.Platform;

/// <summary>The app's log file, in <see cref="Directory"/>; safe to write from any thread.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string Directory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name);

    public static void Write(string message)
    {
        // The lock keeps lines from different threads from interleaving in the file.
        lock (Gate)
        {
            try
            {
                // Recreated on every write in case the folder was removed meanwhile.
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, "open-track.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");
            }
            // A log that can't be written must not take the app down with it.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
