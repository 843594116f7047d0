using System;
using System.IO;
using System.Text;

namespace CosmicBrowser.Services;

public static class LogService
{
    private static readonly object Gate = new();
    private static string? _logPath;

    /// <summary>
    /// Gets the date-stamped log file. The path is computed once (idempotent across calls) so
    /// multi-window teardown does not spawn a fresh dated file for each close.
    /// </summary>
    public static string CurrentLogPath
    {
        get
        {
            lock (Gate)
            {
                // Fixed on first access, so a process running past midnight keeps appending to the
                // first day's file.
                return _logPath ??= Path.Combine(AppPaths.Logs, $"cosmic-{DateTime.Now:yyyyMMdd}.log");
            }
        }
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    /// <summary>
    /// Writes an error line. The full exception chain (<c>GetType().Name: message</c> joined by
    /// <c> &lt;- </c>) is included when an exception is provided so that production diagnostics do
    /// not lose context when exceptions are logged from a non-<c>ex.ToString()</c> overload.
    /// </summary>
    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : message + " :: " + Describe(exception));

    private static string Describe(Exception exception)
    {
        var builder = new StringBuilder();
        // Outermost first, e.g. "IOException: disk <- Win32Exception: denied".
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (builder.Length > 0)
            {
                builder.Append(" <- ");
            }

            builder.Append(current.GetType().Name).Append(": ").Append(current.Message);
        }

        return builder.ToString();
    }

    private static void Write(string level, string message)
    {
        try
        {
            // Serializes appends across threads; CurrentLogPath takes the same lock again, which
            // Monitor allows on the same thread.
            lock (Gate)
            {
                // Sanitize turns CR and LF into spaces so each call stays one line; "a\r\nb"
                // becomes "a  b".
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {Sanitize(message)}{Environment.NewLine}";
                File.AppendAllText(CurrentLogPath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break the browser lifecycle.
        }
    }

    private static string Sanitize(string message)
    {
        return message.Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
    }
}
