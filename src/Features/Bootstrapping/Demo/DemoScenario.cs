/*
 * Describes one demo run and checks that its counts fit the file catalog before a flow or
 * controller uses it.
 */
namespace dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

public sealed record DemoScenario(
    string Name,
    string Summary,
    bool BootstrapperUpdate,
    int IntegrityFiles,
    int MalformedFiles,
    int UpdatedFiles,
    double? FailAtDownloadPercent = null)
{
    /// <summary>
    /// True exactly when the planned download list would be non-empty: a bootstrapper update, at
    /// least one repair, or at least one updated file.
    /// </summary>
    public bool NeedsDownload => BootstrapperUpdate || MalformedFiles > 0 || UpdatedFiles > 0;

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            throw new ArgumentException("A demo scenario needs a name.");
        }

        if (IntegrityFiles < 1 || IntegrityFiles > DemoFileCatalog.IntegrityPool.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(IntegrityFiles));
        }

        if (MalformedFiles < 0 || MalformedFiles > IntegrityFiles)
        {
            throw new ArgumentOutOfRangeException(nameof(MalformedFiles));
        }

        if (UpdatedFiles < 0 || UpdatedFiles > DemoFileCatalog.UpdatePool.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(UpdatedFiles));
        }

        // A failure point must lie strictly between 0 and 100, and it needs a download for its
        // check ever to run.
        if (FailAtDownloadPercent is { } Limit && (Limit <= 0 || Limit >= 100 || !NeedsDownload))
        {
            throw new ArgumentOutOfRangeException(nameof(FailAtDownloadPercent));
        }
    }
}
