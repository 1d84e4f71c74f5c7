using Serilog;
using Serilog.Core;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>The bootstrapper's log file, over Serilog. Calls take message templates.</summary>
public static class AppLog
{
    private static Logger? Log;

    /// <summary>Logs to a file in the first directory that can be created and written.</summary>
    public static void Initialize(IReadOnlyList<string> Directories, string Version, string Channel)
    {
        foreach (string Folder in Directories)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string Probe = Path.Combine(Folder, $".write-test-{Guid.NewGuid():N}");
                File.WriteAllText(Probe, string.Empty);
                File.Delete(Probe);
            }
            catch (Exception Error) when (Error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                continue;
            }

            Close();
            Log = new LoggerConfiguration()
                .Enrich.WithProperty("Version", Version)
                .Enrich.WithProperty("Channel", Channel)
                .WriteTo.File(Path.Combine(Folder, "bootstrapper.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Version} {Channel} {Message:lj}{NewLine}{Exception}")
                .CreateLogger();
            return;
        }
    }

    public static void Information(string Template, params object?[] Values) => Log?.Information(Template, Values);

    public static void Information(Exception Error, string Template, params object?[] Values) => Log?.Information(Error, Template, Values);

    public static void Warning(string Template, params object?[] Values) => Log?.Warning(Template, Values);

    public static void Warning(Exception Error, string Template, params object?[] Values) => Log?.Warning(Error, Template, Values);

    public static void Error(string Template, params object?[] Values) => Log?.Error(Template, Values);

    public static void Error(Exception Error, string Template, params object?[] Values) => Log?.Error(Error, Template, Values);

    /// <summary>Flushes and closes the file.</summary>
    public static void Close()
    {
        Log?.Dispose();
        Log = null;
    }
}
