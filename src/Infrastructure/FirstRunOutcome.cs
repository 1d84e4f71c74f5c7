/*
 * Three first-run results, RunInPlace, HandedOver and CouldNotInstall, valued 0 to 2.
 */
namespace dotnet_codex_bootstrapper.Infrastructure;

public enum FirstRunOutcome
{
	RunInPlace,
	HandedOver,
	CouldNotInstall
}
