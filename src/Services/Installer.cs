using System.Security.Cryptography;
using System.Text.Json;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>An entry in the write-ahead journal: what was installed and what it replaced.</summary>
public sealed record JournalEntry(string Path, bool HadOriginal, string Backup);

/// <summary>Write-ahead log of an installation; replayed on launch if the process died mid-way.</summary>
public sealed record InstallJournal(string Operation, IReadOnlyList<JournalEntry> Entries);

/// <summary>
/// Applies packages to the product folder with a write-ahead journal and per-file rollback. Every
/// replaced file is backed up first; a failure midway restores the tree exactly.
/// </summary>
public sealed class Installer(BootstrapperPaths Paths, IAppProcessProbe Probe)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Stage file for a manifest-relative path, resolved safely.</summary>
    public static string StageFile(string StageRoot, string RelativePath) =>
        SafePath.Resolve(StageRoot, RelativePath);

    /// <summary>Whether the product process is running (installs must not proceed).</summary>
    public bool IsAppRunning(string ExecutableRelative) =>
        Probe.IsRunning(SafePath.Resolve(Paths.AppDirectory, ExecutableRelative));

    /// <summary>Installs staged files (already verified) atomically per file, journalled for rollback.</summary>
    /// <exception cref="UpdateException">Locked/unwritable files; the prior tree is restored.</exception>
    public void Apply(string Operation, string StageRoot, IReadOnlyList<FileEntry> Files, string ExecutableRelative)
    {
        // Checked first so an unwritable folder fails with E-ACCESS before the journal is written.
        EnsureWritable();
        if (IsAppRunning(ExecutableRelative))
        {
            throw new UpdateException("E-RUNNING", "Codex is running. Close it to continue the update.", null);
        }

        var backupRoot = Path.Combine(Paths.RollbackDirectory, Operation);
        // Materialised with ToList so HadOriginal is captured once, before any file moves. A lazy
        // query would re-check File.Exists on every enumeration and see the already replaced tree.
        var entries = Files.Select(entry =>
        {
            var target = SafePath.Resolve(Paths.AppDirectory, entry.Path);
            return new JournalEntry(
                entry.Path,
                File.Exists(target),
                Path.Combine(backupRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar)));
        }).ToList();

        var journal = new InstallJournal(Operation, entries);
        // Written before any file is touched, so a crash at any later point leaves a journal that
        // RecoverInterrupted replays on the next launch.
        InstallStateStore.WriteAtomic(Paths.JournalFile, JsonSerializer.SerializeToUtf8Bytes(journal, Options));

        try
        {
            foreach (var entry in entries)
            {
                var staged = StageFile(StageRoot, entry.Path);
                var target = SafePath.Resolve(Paths.AppDirectory, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (entry.HadOriginal)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(entry.Backup)!);
                    // The original is moved aside before the staged file takes its place. If the
                    // second move fails, rollback still finds the original in the backup.
                    File.Move(target, entry.Backup, overwrite: true);
                }

                // Moves rather than copies, so the staged file is consumed and the stage cannot be
                // applied twice.
                File.Move(staged, target, overwrite: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AppLog.Error(error, "Installing files failed; rolling back");
            Rollback(journal);
            throw new UpdateException(
                error is UnauthorizedAccessException ? "E-ACCESS" : "E-LOCKED",
                error is UnauthorizedAccessException
                    ? "Codex could not write to its install folder."
                    : "A file is in use and could not be replaced. Close Codex and try again.",
                error);
        }
    }

    /// <summary>Removes orphaned files and commits (drops rollback data) after a successful update.</summary>
    public void Commit(string Operation, IReadOnlyCollection<string> Orphans)
    {
        foreach (var orphan in Orphans)
        {
            try
            {
                // Unsafe or protected paths are skipped silently. Per-file failures are only
                // logged, so one stuck orphan does not block the commit.
                if (SafePath.IsSafeRelative(orphan) && !SafePath.IsProtected(orphan))
                {
                    var full = SafePath.Resolve(Paths.AppDirectory, orphan);
                    if (File.Exists(full))
                    {
                        File.Delete(full);
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ManifestException)
            {
                AppLog.Warning(error, "Could not remove an obsolete file");
            }
        }

        TryDelete(Path.Combine(Paths.RollbackDirectory, Operation));
        if (File.Exists(Paths.JournalFile))
        {
            File.Delete(Paths.JournalFile);
        }
    }

    /// <summary>Restores the product tree to its pre-update state (explicit rollback command).</summary>
    public void RollbackOperation(string Operation)
    {
        var journal = ReadJournal();
        // No-op when no journal exists, as after Commit, or when it belongs to another operation.
        if (journal is not null && journal.Operation == Operation)
        {
            Rollback(journal);
        }
    }

    /// <summary>Replays an interrupted journal on startup (marker-free recovery). True when repaired.</summary>
    public bool RecoverInterrupted()
    {
        var journal = ReadJournal();
        // Any remaining journal means an install was neither committed nor rolled back, since both
        // delete it.
        if (journal is null)
        {
            return false;
        }

        AppLog.Warning("Recovering an interrupted installation ({Operation})", journal.Operation);
        Rollback(journal);
        return true;
    }

    private void Rollback(InstallJournal Journal)
    {
        // Undo in reverse install order. Entries never reached have neither a backup nor a new
        // file, so they are skipped and their originals stay in place.
        var restored = true;
        foreach (var entry in Journal.Entries.Reverse())
        {
            try
            {
                var target = SafePath.Resolve(Paths.AppDirectory, entry.Path);
                if (entry.HadOriginal)
                {
                    if (File.Exists(entry.Backup))
                    {
                        File.Move(entry.Backup, target, overwrite: true);
                    }
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ManifestException)
            {
                AppLog.Error(error, "Rollback of {Path} failed", entry.Path);
                restored = false;
            }
        }

        // A failed restore keeps the backups and the journal, so the next launch replays it.
        if (!restored)
        {
            return;
        }

        TryDelete(Path.Combine(Paths.RollbackDirectory, Journal.Operation));
        if (File.Exists(Paths.JournalFile))
        {
            File.Delete(Paths.JournalFile);
        }
    }

    private InstallJournal? ReadJournal()
    {
        try
        {
            return File.Exists(Paths.JournalFile)
                ? JsonSerializer.Deserialize<InstallJournal>(File.ReadAllBytes(Paths.JournalFile), Options)
                : null;
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            AppLog.Warning(error, "The install journal is unreadable");
            return null;
        }
    }

    /// <summary>Ensures the product folder is writable by this (possibly elevated) process.</summary>
    private void EnsureWritable()
    {
        try
        {
            Directory.CreateDirectory(Paths.AppDirectory);
            var probe = Path.Combine(Paths.AppDirectory, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(
                "E-ACCESS",
                "Codex could not write to its install folder.",
                error);
        }
    }

    internal static void TryDelete(string Folder)
    {
        try
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, recursive: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            AppLog.Warning(error, "Could not remove a temporary folder");
        }
    }
}
