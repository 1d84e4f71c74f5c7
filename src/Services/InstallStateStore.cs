using System.Text.Json;
using System.Text.Json.Serialization;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>A single managed file as known locally (content identity plus the package it came from).</summary>
public sealed record FileRecord(string Md5, long Length, string? Package = null);

/// <summary>Everything the bootstrapper knows about the local installation.</summary>
public sealed record InstallState(
    string AppVersion,
    string Executable,
    string BootstrapperVersion,
    string Channel,
    IReadOnlyDictionary<string, FileRecord> Files,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// Well-known local state. Files are atomically replaced and a corrupted state is reported as
/// missing so the caller can rebuild it from disk.
/// </summary>
public sealed class InstallStateStore(BootstrapperPaths Paths)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, the same settings
    /// Installer uses for the journal.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>Loads the state; null when missing or unreadable (caller rebuilds by scanning).</summary>
    public InstallState? Load()
    {
        try
        {
            // Missing, malformed and unreadable files all return null, so callers rebuild in each
            // case without telling them apart.
            return !File.Exists(Paths.InstallStateFile)
                ? null
                : JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(Paths.InstallStateFile), Options);
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Warning(error, "The install state could not be read and will be rebuilt");
            return null;
        }
    }

    /// <summary>Persists the state atomically.</summary>
    public void Save(InstallState State)
    {
        WriteAtomic(Paths.InstallStateFile, JsonSerializer.SerializeToUtf8Bytes(State, Options));
    }

    /// <summary>Caches the verified manifest for offline repair and diagnostics.</summary>
    public void SaveManifest(byte[] ManifestBytes) =>
        WriteAtomic(Paths.CachedManifestFile, ManifestBytes);

    /// <summary>Loads a previously cached manifest (validated); null when absent or invalid.</summary>
    public UpdateManifest? LoadCachedManifest(Channel Channel)
    {
        try
        {
            // The cached bytes are parsed and validated against the given channel on every load.
            // Any failure yields null rather than an unchecked manifest.
            return File.Exists(Paths.CachedManifestFile)
                ? ManifestValidator.ParseAndValidate(File.ReadAllBytes(Paths.CachedManifestFile), Channel)
                : null;
        }
        catch (Exception error) when (error is ManifestException or IOException or UnauthorizedAccessException)
        {
            AppLog.Warning(error, "The cached manifest is not usable");
            return null;
        }
    }

    /// <summary>Writes <paramref name="Content"/> to <paramref name="FilePath"/> via a same-directory temp.</summary>
    public static void WriteAtomic(string FilePath, byte[] Content)
    {
        // The target folder is created if missing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The temp file sits beside the target, on the same volume, so the final move is a rename
        // rather than a copy. Readers see either the old or the new whole file. Example name:
        // state.json.3f9a1c2b.tmp.
        var temp = $"{FilePath}.{Guid.NewGuid().ToString("N")[..8]}.tmp";
        File.WriteAllBytes(temp, Content);
        File.Move(temp, FilePath, overwrite: true);
    }
}
