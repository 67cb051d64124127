namespace LanraVia.Core;

/// <summary>What part of the app an entry of the error log is about.</summary>
public enum SentryCategory
{
    Storage
}

/// <summary>
/// The app's own error log: entries are appended to «errori.log» in the data folder, the same
/// file App.OnUnhandledException writes to. Nothing is sent anywhere.
/// </summary>
public static class Sentry
{
    public sealed class Log(string filePath)
    {
        public static Log Shared { get; } = new(Path.Combine(LedgerStore.DefaultRoot, "errori.log"));

        public string FilePath { get; } = filePath;

        public void Error(SentryCategory category, string message, string? detail = null) => Write("ERRORE", category, message, detail);

        public void Warning(SentryCategory category, string message, string? detail = null) => Write("AVVISO", category, message, detail);

        private void Write(string level, SentryCategory category, string message, string? detail)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:O} {level} [{category}] {message}{(detail is null ? "" : "\n" + detail)}\n\n");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Writing the log must not be able to fail what it reports on.
            }
        }
    }
}
