namespace ZenvoTra.Services;

/// <summary>
/// A plain text log beside the rest of the launcher's own files
/// (see <see cref="AppSettings.FilePath"/>), where failures are written
/// instead of nowhere at all.
/// </summary>
public static class AppLog
{
    private const int MaxBytes = 1024 * 1024;

    /// <summary>Append one exception, rotating the file once it gets past 1 MB.</summary>
    public static void Write(string where, Exception e)
    {
        try
        {
            var folder = Path.Combine(Path.GetDirectoryName(AppSettings.FilePath)!, "logs");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "app.log");
            if (File.Exists(file) && new FileInfo(file).Length > MaxBytes)
                File.Move(file, file + ".old", overwrite: true);

            File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{where}] {e}\n\n");
        }
        catch (Exception)
        {
            // The log itself failing (full disk, read-only folder...) must never be
            // what crashes whatever it was trying to record.
        }
    }
}
