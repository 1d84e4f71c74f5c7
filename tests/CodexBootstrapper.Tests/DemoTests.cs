using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;
using dotnet_codex_bootstrapper.Infrastructure;

namespace CodexBootstrapper.Tests;

public sealed class DemoTests
{
    private static async Task<Snapshots> RunAsync(DemoScenario Scenario)
    {
        Snapshots Seen = new();
        // The second argument completes at once, so a scenario runs straight through without
        // waiting on it.
        await new DemoBootstrapperFlow(Scenario, _ => Task.CompletedTask).RunAsync(Seen, CancellationToken.None);
        return Seen;
    }

    [Fact]
    public async Task EveryScenarioRunsToItsOutcomeAndNextWrapsAround()
    {
        DemoController Controller = new();
        List<string> Visited = [];
        // Exactly All.Count calls to Next must bring the selection back to the first scenario, so
        // Next wraps from the last to the first.
        for (int Step = 0; Step < DemoScenarios.All.Count; Step++)
        {
            Snapshots Run = await RunAsync(Controller.Selected);
            // A scenario that sets a failure percent must end Failed; every other one ends
            // Completed.
            bool Fails = Controller.Selected.FailAtDownloadPercent is not null;
            Assert.Equal(Fails ? BootstrapperOutcome.Failed : BootstrapperOutcome.Completed, Run.Last.Outcome);
            Assert.Equal(Controller.Selected.NeedsDownload, Run.Reached(BootstrapperStage.Downloading));
            Visited.Add(Controller.Selected.Name);
            Controller.Next();
        }

        Assert.Equal(DemoScenarios.All.Select(Scenario => Scenario.Name), Visited);
        Assert.Equal(DemoScenarios.Default, Controller.Selected);
        Controller.Previous();
        Assert.Equal(DemoScenarios.All[^1], Controller.Selected);
    }

    [Fact]
    public void DemoSwitchPicksTheScenario()
    {
        // Scenario names match regardless of case.
        StartupOptions Options = StartupOptions.Parse(["--demo", "REPAIR"]);

        Assert.True(Options.Demo);
        Assert.Equal("repair", Options.Scenario.Name);
        // An unknown scenario name falls back to the default instead of failing the parse.
        Assert.Equal(DemoScenarios.Default, StartupOptions.Parse(["--demo", "nonsense"]).Scenario);
    }

    [Fact]
    public void SelfTestWritesEveryScenarioWithItsOutcome()
    {
        string Report = Path.Combine(Temp.Folder(), "selftest.txt");

        SelfTest.Run(Report);

        string[] Lines = File.ReadAllLines(Report);
        Assert.StartsWith("Bootstrapper ", Lines[0]);
        // The first line is a header; one line per scenario follows, in the order of All.
        Assert.Equal(DemoScenarios.All.Select(Scenario => $"{Scenario.Name}: {(Scenario.FailAtDownloadPercent is null ? "Completed" : "Failed")}"), Lines[1..]);
    }
}
