using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

namespace dotnet_codex_bootstrapper.Core.Configuration;

/// <summary>The bootstrapper's folders and files, all below one root.</summary>
public sealed record BootstrapperPaths(string Root)
{
    /// <summary>The per-user install root, named like the product's registry key (Software\Codex).</summary>
    public static BootstrapperPaths Default() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Codex"));

    public string AppDirectory => Path.Combine(Root, "app");

    public string InstalledBootstrapper => Path.Combine(Root, DemoFileCatalog.BootstrapperExecutable);

    public string LogDirectory => Path.Combine(Root, "logs");

    public string RollbackDirectory => Path.Combine(Root, "rollback");

    public string StagingDirectory => Path.Combine(Root, "staging");

    public string JournalFile => Path.Combine(Root, "journal.json");

    public string InstallStateFile => Path.Combine(Root, "state.json");

    public string CachedManifestFile => Path.Combine(Root, "manifest.json");
}
