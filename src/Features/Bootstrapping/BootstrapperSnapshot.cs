/*
 * Holds one immutable picture of the bootstrapper window and derives its display strings from the
 * raw fields, so views bind to ready text. Blank optional fields fall back to a dash placeholder
 * or empty text, and byte rates are scaled by FormatBytes.
 */
namespace dotnet_codex_bootstrapper.Features.Bootstrapping;

/// <summary>
/// The complete visual state rendered by the bootstrapper window.
/// </summary>
public sealed record BootstrapperSnapshot(
    BootstrapperStage Stage,
    string Title,
    string Description,
    double? Progress,
    string Operation,
    string Footer,
    BootstrapperOutcome Outcome = BootstrapperOutcome.Running,
    string? CurrentFile = null,
    double? DownloadBytesPerSecond = null,
    double? ExtractionBytesPerSecond = null,
    double? ExtractionFilesPerSecond = null,
    string? CurrentVersion = null,
    string? TargetVersion = null,
    bool ExitRequested = false)
{
    public const string Placeholder = "—";
    public const int StageCount = 5;

    /// <summary>
    /// A missing progress counts as 0 and out-of-range values are pinned, so 130 reads as 100 and
    /// -5 as 0.
    /// </summary>
    public double ProgressValue => Math.Clamp(Progress ?? 0, 0, 100);
    public bool IsIndeterminate => Progress is null && Outcome == BootstrapperOutcome.Running;
    public bool IsFailed => Outcome == BootstrapperOutcome.Failed;
    public bool IsCompleted => Outcome == BootstrapperOutcome.Completed;

    /// <summary>
    /// Rounds the clamped value, so 42.6 reads "43%"; with no progress the text is empty rather
    /// than "0%".
    /// </summary>
    public string PercentText => Progress is not null ? $"{Math.Round(ProgressValue):0}%" : string.Empty;
    public string FileText => string.IsNullOrWhiteSpace(CurrentFile) ? Placeholder : CurrentFile!;
    public string DownloadText => DownloadBytesPerSecond is { } rate && rate > 0
        ? FormatBytes(rate) + "/s"
        : Placeholder;
    public string ExtractionText
    {
        get
        {
            var parts = new List<string>();
            if (ExtractionBytesPerSecond is { } bytes && bytes > 0)
                parts.Add(FormatBytes(bytes) + "/s");
            if (ExtractionFilesPerSecond is { } files && files > 0)
                parts.Add($"{files:0} files/s");
            // Each rate appears only when positive; with both it reads like "2.0 MB/s · 12
            // files/s", with neither it is the placeholder.
            return parts.Count != 0 ? string.Join(" · ", parts) : Placeholder;
        }
    }
    public string TargetText => string.IsNullOrWhiteSpace(TargetVersion) ? Placeholder : TargetVersion!;
    /// <summary>
    /// A current version counts only alongside a target, so a current version with no target gives
    /// empty text.
    /// </summary>
    public bool HasCurrentVersion => !string.IsNullOrWhiteSpace(TargetVersion)
                                     && !string.IsNullOrWhiteSpace(CurrentVersion);
    public string CurrentVersionText => !HasCurrentVersion ? string.Empty : "from " + CurrentVersion;

    /// <summary>
    /// The step is the stage's integer value plus one, so a stage valued 2 reads "Step 3 of 5"; a
    /// failed run shows no count.
    /// </summary>
    public string StepText => Outcome == BootstrapperOutcome.Failed
        ? "Stopped"
        : $"Step {(int)Stage + 1} of {StageCount}";

    public string StatusText => Outcome switch
    {
        BootstrapperOutcome.Completed => "Done",
        BootstrapperOutcome.Failed => "Failed",
        _ => "Working"
    };

    public static BootstrapperSnapshot Initial { get; } = new(
        BootstrapperStage.Checking,
        "Starting",
        "Preparing the bootstrapper.",
        null,
        "Starting",
        string.Empty);

    /// <summary>
    /// Uses 1024-based thresholds: 1_572_864 gives "1.5 MB", 2048 gives "2 KB" and 512 gives "512
    /// B".
    /// </summary>
    public static string FormatBytes(double Bytes) => Bytes switch
    {
        >= 1_073_741_824 => $"{Bytes / 1_073_741_824:0.0} GB",
        >= 1_048_576 => $"{Bytes / 1_048_576:0.0} MB",
        >= 1024 => $"{Bytes / 1024:0} KB",
        _ => $"{Bytes:0} B"
    };
}
