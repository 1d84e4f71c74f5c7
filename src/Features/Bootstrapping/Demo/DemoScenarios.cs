namespace dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

/// <summary>
/// The five demo scenarios. Between them they take every branch of DemoBootstrapperFlow.
/// </summary>
public static class DemoScenarios
{
    public static IReadOnlyList<DemoScenario> All { get; } =
    [
        new("update", "A new application version with changed files.", false, 12, 0, 4),
        new("up-to-date", "Every file is intact and current, so nothing is downloaded.", false, 30, 0, 0),
        new("repair", "Damaged files are found and downloaded again.", false, 20, 3, 0),
        new("bootstrapper", "A new bootstrapper is downloaded and takes over.", true, 8, 0, 0),
        new("failure", "A download fails part way through (simulated).", false, 10, 1, 3, 45)
    ];

    public static DemoScenario Default => All[0];

    /// <summary>Matches Name ignoring case; null for an unknown or missing id.</summary>
    public static DemoScenario? Find(string? Id) =>
        All.FirstOrDefault(Scenario => string.Equals(Scenario.Name, Id, StringComparison.OrdinalIgnoreCase));
}
