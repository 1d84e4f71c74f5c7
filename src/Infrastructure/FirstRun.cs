using dotnet_codex_bootstrapper.Core.Configuration;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Moves a bootstrapper started from elsewhere (a download folder) into its install folder.</summary>
public static class FirstRun
{
    public static FirstRunOutcome EnsureInstalled(string Current, BootstrapperPaths Paths, IProcessLauncher Launcher, string Arguments)
    {
        // Windows paths are case-insensitive, so both are normalized and compared ignoring case.
        if (string.IsNullOrWhiteSpace(Current)
            || string.Equals(Path.GetFullPath(Current), Path.GetFullPath(Paths.InstalledBootstrapper), StringComparison.OrdinalIgnoreCase))
            return FirstRunOutcome.RunInPlace;

        try
        {
            Directory.CreateDirectory(Paths.Root);
            File.Copy(Current, Paths.InstalledBootstrapper, overwrite: true);
            using IStartedProcess Started = Launcher.Start(Paths.InstalledBootstrapper, Arguments, Paths.Root, UseShellExecute: false);
            AppLog.Information("Installed the bootstrapper to {Path} and handed over to process {Id}", Paths.InstalledBootstrapper, Started.Id);
            return FirstRunOutcome.HandedOver;
        }
        catch (Exception Error) when (Error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Error(Error, "The bootstrapper could not be installed to {Path}", Paths.InstalledBootstrapper);
            return FirstRunOutcome.CouldNotInstall;
        }
    }
}
