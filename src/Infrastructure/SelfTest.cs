using dotnet_codex_bootstrapper.Core.Versioning;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Runs every demo scenario with no delay and writes how each one ended.</summary>
public static class SelfTest
{
    public static void Run(string OutputFile)
    {
        List<string> Lines = [$"Bootstrapper {BootstrapperVersion.Display}"];
        foreach (DemoScenario Scenario in DemoScenarios.All)
        {
            BootstrapperSnapshot? Last = null;
            // The wait completes at once, so the flow finishes before RunAsync returns.
            new DemoBootstrapperFlow(Scenario, _ => Task.CompletedTask)
                .RunAsync(new Relay<BootstrapperSnapshot>(Snapshot => Last = Snapshot), CancellationToken.None).GetAwaiter().GetResult();
            Lines.Add($"{Scenario.Name}: {Last?.Outcome}");
        }

        File.WriteAllLines(OutputFile, Lines);
    }
}
