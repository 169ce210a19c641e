using System.IO;

namespace Ralberel.Windows;

/// <summary>A timestamped start-up log in the data folder; writing it never throws.</summary>
public sealed class StartupDiagnostics(string dataDirectory)
{
    readonly string path = Path.Combine(dataDirectory, "startup.log");
    readonly object gate = new();

    public void Write(string message, Exception? error = null)
    {
        try
        {
            // Line endings in the exception text are replaced so each entry stays on one log line.
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}" + (error is null ? "" : " " + error.ToString().ReplaceLineEndings(" | "));
            // The lock keeps appends from threads sharing this instance from interleaving.
            lock (gate) File.AppendAllText(path, line + Environment.NewLine);
        }
        catch { /* Diagnostics must never break the program. */ }
    }

    /// <summary>
    /// The comparison ignores case, and null gives false.
    /// </summary>
    public static bool UseSoftwareRendering(string? value) => string.Equals(value, "software", StringComparison.OrdinalIgnoreCase);
}
