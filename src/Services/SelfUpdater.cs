/*
 * Replaces the running bootstrapper in two processes that share one operation id.
 * ReplaceAndRestart, in the old process, renames itself aside, moves the staged file into its
 * path, starts it, and waits on a named event. CompleteHandoff, in the new process, sets that
 * event and then deletes the renamed copy. The id forms both the event name and the renamed file's
 * suffix, which is how Restore and CleanupOld find that file. Any failure before the signal
 * arrives moves the old executable back.
 */
namespace dotnet_codex_bootstrapper.Services;

using System.Diagnostics;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Outcome of self-update replacement.</summary>
public sealed record SelfUpdateResult(bool Success, string Message);

/// <summary>
/// Updates the bootstrapper executable without filename races.
/// A running executable must be <i>renamed</i> (never overwritten), and the new
/// executable must be verified and greeted before the old one exits. The handoff
/// uses a uniquely named synchronization event.
/// </summary>
public sealed class SelfUpdater
{
    private IProcessLauncher Starter;
    /// <summary>
    /// How long the old process blocks waiting for the new one's signal before rolling back;
    /// defaults to 15 seconds.
    /// </summary>
    private readonly TimeSpan HandoffTimeout;

    public SelfUpdater(IProcessLauncher Launcher, TimeSpan? HandoffTimeout = null)
    {
        Starter = Launcher;
        this.HandoffTimeout = HandoffTimeout ?? TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// The switch names that ReplaceAndRestart puts on the replacement's command line.
    /// </summary>
    public static readonly string[] AllowedSwitches = ["--after-update", "--op", "--parent", "--expect"];

    /// <summary>Name of the synchronization event the new process signals after verifying itself.</summary>
    public static string HandoffName(string Operation)
        => @"Local\CodexBootstrapperHandoff-" + Operation;

    /// <summary>
    /// The id becomes part of an event name and of file names, so only 6 to 32 ASCII letters or
    /// digits are accepted. For example "a1b2c3" passes, "ab-123" fails, and null fails the
    /// property pattern.
    /// </summary>
    public static bool IsValidOperation(string Operation)
        => Operation is { Length: >= 6 and <= 32 } && Operation.All(char.IsAsciiLetterOrDigit);

    /// <summary>
    /// Verifies a staged executable before it ever becomes the active one:
    /// it must be a real program carrying the expected version.
    /// </summary>
    public static void ValidateStagedExecutable(string StagedPath, string ExpectedVersion)
    {
        using (FileStream Stream = File.OpenRead(StagedPath))
        {
            // ReadByte returns -1 at end of stream, so a file shorter than two bytes fails the
            // header check.
            int First = Stream.ReadByte(), Second = Stream.ReadByte();
            if (First != 0x4D || Second != 0x5A) // "MZ"
                throw new UpdateException("E-SELF", "The downloaded bootstrapper is not a Windows program.");
        }

        string? ProductVersion = FileVersionInfo.GetVersionInfo(StagedPath).ProductVersion;
        // Build metadata after '+' is dropped before comparing, so "1.4.0+abc" is compared as
        // "1.4.0".
        int Plus = ProductVersion?.IndexOf('+') ?? -1;
        string Actual = ProductVersion is null ? string.Empty : Plus >= 0 ? ProductVersion[..Plus] : ProductVersion;
        if (!string.Equals(Actual, ExpectedVersion, StringComparison.Ordinal))
            throw new UpdateException("E-SELF", $"The downloaded bootstrapper reports version '{Actual}', not '{ExpectedVersion}'.");
    }

    /// <summary>
    /// Replaces the running executable and starts the new one. Returns once the new
    /// process has confirmed itself or the rollback has completed.
    /// </summary>
    public SelfUpdateResult ReplaceAndRestart(string CurrentExecutable, string StagedExecutable, string TargetVersion, string Operation, string ExtraArguments = "")
    {
        if (!IsValidOperation(Operation))
            return new SelfUpdateResult(false, "The update operation id is invalid.");

        string Folder = Path.GetDirectoryName(CurrentExecutable)!;
        // For "app.exe" and operation "abc123" this is "app.exe.abc123.old", which CleanupOld's
        // "app.exe.*.old" pattern later matches.
        string FreedName = CurrentExecutable + "." + Operation + ".old";
        try
        {
            // If this rename fails nothing has changed yet, so the method returns without a
            // restore.
            File.Move(CurrentExecutable, FreedName);
        }
        catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
        {
            AppLog.Error(Error, "The running bootstrapper could not be renamed");
            return new SelfUpdateResult(false, "The bootstrapper could not be prepared for replacement.");
        }

        try
        {
            // The old file is already renamed at this point, so a failure here must move it back.
            File.Move(StagedExecutable, CurrentExecutable);
        }
        catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
        {
            AppLog.Error(Error, "The new bootstrapper could not be put in place");
            Restore(CurrentExecutable, FreedName, Operation);
            return new SelfUpdateResult(false, "The new bootstrapper could not be put in place.");
        }

        IStartedProcess? Replacement = null;
        try
        {
            // The event is created before the replacement starts, and it is manual-reset, so a Set
            // that happens before WaitOne stays signalled and is not missed.
            using var Handoff = new EventWaitHandle(initialState: false, EventResetMode.ManualReset, HandoffName(Operation));
            // --parent passes this process id so the new process can wait for it to exit, and
            // --expect lets it refuse to run as the wrong version.
            Replacement = Starter.Start(CurrentExecutable, $"--after-update --op {Operation} --parent {Environment.ProcessId} --expect {TargetVersion}" + (string.IsNullOrWhiteSpace(ExtraArguments) ? string.Empty : " " + ExtraArguments.Trim()), Folder, UseShellExecute: false);
            // A replacement that refuses the handoff never sets the event, so it also ends here
            // and is killed and rolled back.
            if (!Handoff.WaitOne(HandoffTimeout))
            {
                AppLog.Error("The new bootstrapper did not confirm the handoff in time");
                Replacement.Kill();
                Replacement.WaitForExit(5000);
                Restore(CurrentExecutable, FreedName, Operation);
                return new SelfUpdateResult(false, "The new bootstrapper did not start correctly. The current version was kept.");
            }

            // The renamed old copy stays on disk; the new process deletes it through CleanupOld
            // once this process exits.
            return new SelfUpdateResult(true, "Restarting with the new bootstrapper.");
        }
        catch (Exception Error) when (Error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            AppLog.Error(Error, "The new bootstrapper could not be launched");
            Replacement?.Kill();
            Restore(CurrentExecutable, FreedName, Operation);
            return new SelfUpdateResult(false, "The new bootstrapper could not be launched. The current version was kept.");
        }
        finally
        {
            // Only the handle is released; on success the replacement keeps running.
            Replacement?.Dispose();
        }
    }

    /// <summary>
    /// Called by the newly started executable: confirms the handoff, waits for the
    /// parent to exit, and removes the freed old executable.
    /// </summary>
    public static bool CompleteHandoff(string CurrentExecutable, string Operation, int ParentId, string? ExpectedVersion, string RunningVersion)
    {
        if (!IsValidOperation(Operation))
            return false;

        // A null ExpectedVersion skips the version check.
        if (ExpectedVersion is not null && !string.Equals(ExpectedVersion, RunningVersion, StringComparison.Ordinal))
        {
            AppLog.Error("Handoff refused: expected version {Expected} but this is {Running}", ExpectedVersion, RunningVersion);
            return false;
        }

        // The signal must be sent before waiting on the parent, because the parent stays blocked
        // in WaitOne until it arrives.
        using (var Handoff = new EventWaitHandle(initialState: false, EventResetMode.ManualReset, HandoffName(Operation)))
            Handoff.Set();

        try
        {
            using Process Parent = Process.GetProcessById(ParentId);
            // Waiting up to 20 seconds for the parent lets its file be released before deletion;
            // GetProcessById throws ArgumentException when no such process exists.
            Parent.WaitForExit(20_000);
        }
        catch (ArgumentException)
        {
            // Parent already gone.
        }

        CleanupOld(CurrentExecutable);
        return true;
    }

    /// <summary>Removes freed-old executables left behind by earlier self-updates.</summary>
    public static void CleanupOld(string CurrentExecutable)
    {
        string? Folder = Path.GetDirectoryName(CurrentExecutable);
        if (Folder is null || !Directory.Exists(Folder))
            return;

        // The wildcard also catches copies left by earlier operations; any that cannot be deleted
        // are logged and left for a later run.
        foreach (string Old in Directory.EnumerateFiles(Folder, Path.GetFileName(CurrentExecutable) + ".*.old"))
        {
            try
            {
                File.Delete(Old);
            }
            catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
            {
                AppLog.Warning(Error, "A previous bootstrapper copy could not be removed yet");
            }
        }
    }

    private static void Restore(string Current, string Old, string Operation)
    {
        try
        {
            if (File.Exists(Current))
            {
                // If the new file cannot be deleted, it is renamed with a ".failed" suffix so the
                // path is free for the old copy.
                try { File.Delete(Current); } catch (Exception E) when (E is IOException or UnauthorizedAccessException) { File.Move(Current, Current + "." + Operation + ".failed", true); }
            }

            // Errors here are logged, not rethrown, so callers still receive their failure result.
            File.Move(Old, Current, overwrite: true);
        }
        catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
        {
            AppLog.Error(Error, "Restoring the previous bootstrapper failed");
        }
    }
}
