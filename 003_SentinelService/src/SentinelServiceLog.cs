/*
 * Appends timestamped single-line entries to a log file in a Logs folder under the given data
 * directory, and creates that folder in the constructor. Information and Error both pass through
 * one writer. That writer replaces line breaks with spaces, prefixes an ISO 8601 UTC time and the
 * level, and appends the line as UTF-8 without a byte order mark. A lock keeps concurrent calls on
 * one instance from interleaving their lines.
 */
using System.Text;

namespace Sentinel.Service;

internal sealed class SentinelServiceLog
{
    private readonly object _sync = new();
    private readonly string _logFilePath;

    public SentinelServiceLog(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(
            dataDirectory,
            nameof(dataDirectory));

        string logDirectory = Path.Combine(dataDirectory, "Logs");
        Directory.CreateDirectory(logDirectory);

        _logFilePath = Path.Combine(
            logDirectory,
            "sentinel-service.log");
    }

    public string LogFilePath => _logFilePath;

    public void Information(string message)
    {
        Write("INFO", message);
    }

    public void Error(
        string message,
        Exception? exception = null)
    {
        if (exception is null)
        {
            Write("ERROR", message);
            return;
        }

        Write(
            "ERROR",
            message + " | " +
            ExceptionDescription.Create(exception));
    }

    private void Write(
        string level,
        string message)
    {
        string singleLine = message
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);

        string line =
            $"{DateTime.UtcNow:O} [{level}] {singleLine}" +
            Environment.NewLine;

        lock (_sync)
        {
            File.AppendAllText(
                _logFilePath,
                line,
                new UTF8Encoding(false));
        }
    }
}
