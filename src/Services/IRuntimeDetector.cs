/*
 * Contract asking whether an installed runtime meets a minimum major version.
 */
namespace dotnet_codex_bootstrapper.Services;

public interface IRuntimeDetector
{
	bool IsInstalled(int MinimumMajor);
}
