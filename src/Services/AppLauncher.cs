/*
 * Resolves the executable inside the install folder, checks that it exists, starts it through
 * IProcessLauncher with shell execution, then waits EarlyExitMilliseconds. A process that exits
 * within that window counts as a failed launch. Every failure handled here becomes an
 * UpdateException with the code "E-LAUNCH", and a successful launch returns the process id.
 */
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;
namespace dotnet_codex_bootstrapper.Services;

// Hands control to the freshly installed Codex and reports when it fails to
// start or exits right away.
public sealed class AppLauncher(IProcessLauncher Launcher, int EarlyExitMilliseconds = 3000)
{
    public int Launch(string AppDirectory, string ExecutableRelative)
    {
        string Executable;
        // A rejected relative path shows up as a ManifestException and is rewrapped with a launch
        // message.
        try { Executable = SafePath.Resolve(AppDirectory, ExecutableRelative); }
        catch (ManifestException Ex) { throw new UpdateException("E-LAUNCH", "The Codex executable path is invalid.", Ex); }
        if (!File.Exists(Executable))
            throw new UpdateException("E-LAUNCH", "The Codex executable is missing from the install folder.");
        IStartedProcess Started;
        try
        {
            Started = Launcher.Start(Executable, string.Empty, AppDirectory, UseShellExecute: true);
        }
        catch (System.ComponentModel.Win32Exception Ex) when (Ex.NativeErrorCode == 1223)
        {
            throw new UpdateException("E-LAUNCH", "Administrator approval was declined, so Codex was not started.", Ex);
        }
        catch (Exception Ex) when (Ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            throw new UpdateException("E-LAUNCH", "Codex could not be started: " + Ex.Message, Ex);
        }
        // The process handle is disposed on both the throwing and the returning path.
        using (Started)
        {
            // True means the process ended inside the window, 3000 ms by default, and its exit
            // code is logged and reported.
            if (Started.WaitForExit(EarlyExitMilliseconds))
            {
                var Code = Started.ExitCode;
                AppLog.Error("Codex exited immediately with code {Code}", Code);
                throw new UpdateException("E-LAUNCH", $"Codex closed right after starting (exit code {Code}). See the Codex log for details.");
            }
            AppLog.Information("Codex started (process {Id})", Started.Id);
            return Started.Id;
        }
    }
}
