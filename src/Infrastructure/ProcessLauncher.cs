using System.Diagnostics;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Starts processes through <see cref="Process"/>.</summary>
public sealed class ProcessLauncher : IProcessLauncher
{
    public IStartedProcess Start(string FileName, string Arguments, string WorkingDirectory, bool UseShellExecute)
    {
        Process Started = Process.Start(new ProcessStartInfo(FileName, Arguments)
        {
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = UseShellExecute
        }) ?? throw new InvalidOperationException($"'{FileName}' did not start a process.");
        return new StartedProcess(Started);
    }

    private sealed class StartedProcess(Process Process) : IStartedProcess
    {
        public int Id => Process.Id;

        public bool HasExited => Process.HasExited;

        public int ExitCode => Process.ExitCode;

        public bool WaitForExit(int Milliseconds) => Process.WaitForExit(Milliseconds);

        public void Kill() => Process.Kill(entireProcessTree: true);

        public void Dispose() => Process.Dispose();
    }
}
