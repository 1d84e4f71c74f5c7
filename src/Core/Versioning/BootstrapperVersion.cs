using System.Reflection;

namespace dotnet_codex_bootstrapper.Core.Versioning;

/// <summary>The running bootstrapper's version.</summary>
public static class BootstrapperVersion
{
    /// <summary>
    /// The informational version without its "+…" build metadata, compared the same way
    /// SelfUpdater compares a staged executable's product version.
    /// </summary>
    public static string Display { get; } = (typeof(BootstrapperVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];
}
