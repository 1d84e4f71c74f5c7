using System.Text.Json;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Services;

namespace dotnet_codex_bootstrapper.Core.Manifest;

/// <summary>A manifest that cannot be trusted; the run reports it like any other failure.</summary>
public sealed class ManifestException(string Message, Exception? Inner = null)
    : UpdateException("E-MANIFEST", Message, Inner);

public static class ManifestValidator
{
    /// <summary>The same web naming InstallStateStore reads its state with.</summary>
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static UpdateManifest ParseAndValidate(byte[] Bytes, Channel Channel)
    {
        UpdateManifest? Manifest;
        try
        {
            Manifest = JsonSerializer.Deserialize<UpdateManifest>(Bytes, Options);
        }
        catch (JsonException Error)
        {
            throw new ManifestException("The update manifest is not valid JSON.", Error);
        }

        if (Manifest is null)
            throw new ManifestException("The update manifest is empty.");
        if (!Channels.TryParse(Manifest.Channel, out Channel Named) || Named != Channel)
            throw new ManifestException($"The manifest is for channel '{Manifest.Channel}', not '{Channels.NameOf(Channel)}'.");
        if (string.IsNullOrWhiteSpace(Manifest.Version) || string.IsNullOrWhiteSpace(Manifest.Executable))
            throw new ManifestException("The manifest names no version or no executable.");

        IReadOnlyList<PackageEntry> Packages = Manifest.Packages ?? [];
        foreach (PackageEntry Package in Packages)
        {
            if (string.IsNullOrWhiteSpace(Package?.Id) || string.IsNullOrWhiteSpace(Package.Version) || !IsHex(Package.Sha256, 64))
                throw new ManifestException("A package in the manifest is malformed.");
        }

        IReadOnlyList<FileEntry> Files = Manifest.Files ?? [];
        HashSet<string> Seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry Entry in Files)
        {
            if (Entry is null || !SafePath.IsSafeRelative(Entry.Path))
                throw new ManifestException($"The manifest lists an unsafe path '{Entry?.Path}'.");
            if (!Seen.Add(Entry.Path))
                throw new ManifestException($"The manifest lists '{Entry.Path}' twice.");
            if (Entry.Package is not null && (string.IsNullOrWhiteSpace(Entry.PackagePath)
                || !Packages.Any(Package => string.Equals(NuGetFetcher.KeyOf(Package), Entry.Package, StringComparison.OrdinalIgnoreCase))))
                throw new ManifestException($"'{Entry.Path}' comes from a package the manifest does not list.");
        }

        if (!Seen.Contains(Manifest.Executable))
            throw new ManifestException("The manifest's executable is not among its files.");
        if (Manifest.Bootstrapper is { } Bootstrapper && (string.IsNullOrWhiteSpace(Bootstrapper.Version) || !IsHex(Bootstrapper.Sha256, 64)))
            throw new ManifestException("The manifest's bootstrapper entry is malformed.");
        if (Manifest.Runtime is { } Runtime && (!Uri.IsWellFormedUriString(Runtime.InstallerUrl, UriKind.Absolute) || !IsHex(Runtime.Sha256, 64)))
            throw new ManifestException("The manifest's runtime entry is malformed.");

        IReadOnlyList<LoaderEntry> Loaders = Manifest.Loaders ?? [];
        if (Loaders.Any(Loader => string.IsNullOrWhiteSpace(Loader?.Version) || !IsHex(Loader.Md5, 32)))
            throw new ManifestException("A loader in the manifest is malformed.");

        return Manifest with { Files = Files, Packages = Packages, Loaders = Loaders };
    }

    private static bool IsHex(string? Value, int Length) => Value is not null && Value.Length == Length && Value.All(Uri.IsHexDigit);
}
