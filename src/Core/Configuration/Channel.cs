namespace dotnet_codex_bootstrapper.Core.Configuration;

/// <summary>The release channel a build belongs to.</summary>
public enum Channel
{
	Canary,
	Stable
}
