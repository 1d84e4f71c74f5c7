using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

namespace dotnet_codex_bootstrapper.Core.Configuration;

/// <summary>
/// The update CDN's addresses. Every request is pinned to the base address's scheme, host and
/// port, except the runtime installer, which has its own pinned hosts, and NuGet packages,
/// which are allowed by the form of their address.
/// </summary>
public sealed class CdnEndpoints
{
    /// <summary>Overrides <see cref="DefaultBaseUrl"/> with an absolute URL.</summary>
    public const string EnvironmentVariable = "BOOTSTRAPPER_CDN";

    /// <summary>A placeholder: the real CDN's address is not part of this source.</summary>
    public const string DefaultBaseUrl = "https://cdn.invalid/codex/";

    private static readonly string[] RuntimeHosts =
    [
        "builds.dotnet.microsoft.com",
        "download.visualstudio.microsoft.com",
        "dotnetcli.azureedge.net",
        "dotnetcli.blob.core.windows.net"
    ];

    public CdnEndpoints(Uri BaseUrl)
    {
        // A trailing slash makes relative addresses land below the base, not beside it.
        this.BaseUrl = BaseUrl.AbsoluteUri.EndsWith('/') ? BaseUrl : new Uri(BaseUrl.AbsoluteUri + "/");
    }

    public Uri BaseUrl { get; }

    public static CdnEndpoints Create() =>
        new(Uri.TryCreate(Environment.GetEnvironmentVariable(EnvironmentVariable), UriKind.Absolute, out Uri? Configured)
            ? Configured
            : new Uri(DefaultBaseUrl));

    public Uri ManifestUrl(Channel Channel) => At($"{Channels.NameOf(Channel)}/manifest.json");

    public Uri AppFileUrl(string Version, string RelativePath) => At($"app/{Version}/{RelativePath}");

    public Uri NuGetPackageUrl(string Id, string Version) => At($"nuget/{Id}/{Version}/{Id}.{Version}.nupkg".ToLowerInvariant());

    public Uri BootstrapperUrl(string Version) => At($"bootstrapper/{Version}/{DemoFileCatalog.BootstrapperExecutable}");

    public Uri LoaderUrl(string Version, string Md5) => At($"loaders/{Version}/{Md5}.exe");

    public bool IsAllowed(Uri Url) =>
        Url.IsAbsoluteUri
        && string.Equals(Url.Scheme, BaseUrl.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Url.Host, BaseUrl.Host, StringComparison.OrdinalIgnoreCase)
        && Url.Port == BaseUrl.Port;

    public static bool IsAllowedRuntimeUrl(string Url) =>
        Uri.TryCreate(Url, UriKind.Absolute, out Uri? Parsed)
        && Parsed.Scheme == Uri.UriSchemeHttps
        && RuntimeHosts.Contains(Parsed.Host, StringComparer.OrdinalIgnoreCase);

    /// <summary>An https package file at <c>…/{id}/{version}/{id}.{version}.nupkg</c> on any host: the manifest's SHA-256 vouches for every package wherever it is served.</summary>
    public static bool IsAllowedNuGetUrl(Uri Url) =>
        Url.IsAbsoluteUri
        && Url.Scheme == Uri.UriSchemeHttps
        && Url.AbsolutePath.Split('/') is [.., { Length: > 0 } Id, { Length: > 0 } Version, var FileName]
        && string.Equals(FileName, $"{Id}.{Version}.nupkg", StringComparison.OrdinalIgnoreCase);

    /// <summary>Each path segment is escaped, so names with spaces, '#' or '?' stay one path.</summary>
    private Uri At(string Relative) =>
        new(BaseUrl, string.Join('/', Relative.Split('/').Select(Uri.EscapeDataString)));
}
