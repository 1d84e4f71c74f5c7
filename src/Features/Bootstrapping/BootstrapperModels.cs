/*
 * Five bootstrapper stages in declaration order, plus a Running, Completed or Failed outcome.
 */
namespace dotnet_codex_bootstrapper.Features.Bootstrapping;

public enum BootstrapperStage
{
	Checking,
	Integrity,
	Downloading,
	Installing,
	Launching
}

public enum BootstrapperOutcome
{
	Running,
	Completed,
	Failed
}
