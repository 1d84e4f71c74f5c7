/*
 * Turns the argument list into a StartupOptions record in one left-to-right pass. Each value
 * starts at its default and a matching switch overwrites it, so a repeated switch keeps its last
 * value. Switch names are compared case-insensitively, but values are kept as given. Unrecognised
 * arguments are skipped.
 */
using System.Collections.Generic;
using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

namespace dotnet_codex_bootstrapper.Core.Configuration;

/// <summary>
/// Reads the bootstrapper's command line.
///
/// Recognised switches:
/// <code>
/// --demo [&lt;id&gt;]             Simulated run, optionally with a scenario.
/// --scenario [&lt;id&gt;]         Same as --demo.
/// --channel canary|stable
/// --after-update
/// --op &lt;operation&gt;
/// --parent &lt;pid&gt;
/// --expect &lt;value&gt;
/// --selftest &lt;file&gt;
/// --no-launch
/// --no-relocate
/// </code>
/// </summary>
public sealed record StartupOptions(
	bool Demo,
	DemoScenario Scenario,
	Channel Channel,
	bool AfterUpdate,
	string? Operation,
	int ParentId,
	string? Expect,
	string? SelfTestFile,
	bool NoLaunch,
	bool NoRelocate)
{

	public static StartupOptions Parse(IReadOnlyList<string> Arguments)
	{
		var demo = false;
		var scenario = DemoScenarios.Default;
		var channel = Channels.Default;
		var afterUpdate = false;
		string? operation = null;
		var parentId = 0;
		string? expect = null;
		string? selfTest = null;
		var noLaunch = false;
		var noRelocate = false;

		for (var I = 0; I < Arguments.Count; I++)
		{
			// Null when the switch is the last argument.
			var Next = I + 1 < Arguments.Count ? Arguments[I + 1] : null;
			switch (Arguments[I].ToLowerInvariant())
			{
				case "--demo":
				case "--scenario":
					demo = true;
					// An id is consumed only when the next argument is not a switch. An id that
					// Find does not resolve keeps the earlier scenario but is still skipped.
					if (Next is not null && !Next.StartsWith("--"))
					{
						scenario = DemoScenarios.Find(Next) ?? scenario;
						I++;
					}
					break;

				case "--channel":
					// The value is skipped only when it parses, so an invalid one is read again as
					// a switch.
					if (Channels.TryParse(Next, out var parsed))
					{
						channel = parsed;
						I++;
					}
					break;

				case "--after-update": afterUpdate = true; break;
				// These always skip the next argument: "--op --no-launch" stores "--no-launch" as
				// the operation and never sets NoLaunch. A failed --parent parse leaves 0.
				case "--op": operation = Next; I++; break;
				case "--parent": _ = int.TryParse(Next, out parentId); I++; break;
				case "--expect": expect = Next; I++; break;
				case "--selftest": selfTest = Next; I++; break;
				case "--no-launch": noLaunch = true; break;
				case "--no-relocate": noRelocate = true; break;
			}
		}

		return new StartupOptions(demo, scenario, channel, afterUpdate, operation, parentId, expect, selfTest, noLaunch, noRelocate);
	}
}
