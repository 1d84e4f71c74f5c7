namespace dotnet_codex_bootstrapper.Core.Manifest;

/// <summary>
/// A channel's manifest: the application version, its files and what they need. Bootstrapper,
/// Runtime, Packages and Loaders are optional.
/// </summary>
public sealed record UpdateManifest(
    string Channel,
    string Version,
    string Executable,
    IReadOnlyList<FileEntry> Files,
    BootstrapperEntry? Bootstrapper = null,
    RuntimeEntry? Runtime = null,
    IReadOnlyList<PackageEntry>? Packages = null,
    IReadOnlyList<LoaderEntry>? Loaders = null);

/// <summary>
/// A file below the application folder. A package member names its package by
/// NuGetFetcher.KeyOf and its path inside the package.
/// </summary>
public sealed record FileEntry(string Path, string? Package = null, string? PackagePath = null);

public sealed record PackageEntry(string Id, string Version, string Sha256);

public sealed record RuntimeEntry(int MinimumMajor, string InstallerUrl, string Sha256);

public sealed record BootstrapperEntry(string Version, string Sha256);

public sealed record LoaderEntry(string Version, string Md5);
