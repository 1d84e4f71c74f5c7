using System.Threading.Tasks;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;

namespace dotnet_codex_bootstrapper.Services;

public sealed class ManifestFetcher
{
    private readonly CdnClient Client;

    /// <summary>
    /// The largest manifest download accepted.
    /// </summary>
    public const int MaxManifestBytes = 4 * 1024 * 1024;

    public ManifestFetcher(CdnClient Client) => this.Client = Client;

    public async Task<FetchedManifest> FetchAsync(Channel Channel, CancellationToken Cancel)
    {
        // The download is limited to MaxManifestBytes, which is 4 × 1024 × 1024 = 4,194,304 bytes.
        // Validation checks the manifest against the channel that was requested.
        byte[] Bytes = await Client.GetBytesAsync(Client.Endpoints.ManifestUrl(Channel), MaxManifestBytes, Cancel);
        // The raw bytes are kept alongside the parsed manifest.
        return new FetchedManifest(ManifestValidator.ParseAndValidate(Bytes, Channel), Bytes);
    }

    /// <summary>The endpoints of the client that downloads the manifest.</summary>
    public CdnEndpoints Endpoints => Client.Endpoints;

    /// <summary>
    /// The CDN client that downloads the manifest.
    /// </summary>
    public CdnClient Cdn => Client;
}

/// <summary>A downloaded manifest together with its raw bytes.</summary>
public sealed record FetchedManifest(UpdateManifest Manifest, byte[] Bytes);
