/*
 * Three loader states, valued 0 to 2 in declaration order: Ready, Outdated, Unknown.
 */
namespace dotnet_codex_bootstrapper.Services;

public enum LoaderStatus
{
	Ready,
	Outdated,
	Unknown
}
