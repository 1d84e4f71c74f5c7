namespace dotnet_codex_bootstrapper.Core.Versioning;

/// <summary>
/// The four versions the demo works with.
/// </summary>
public static class DemoVersions
{
	/// <summary>The bootstrapper that is already installed.</summary>
	public const string Bootstrapper = "1.4.2-stable.20261024";

	/// <summary>The bootstrapper version the demo updates to.</summary>
	public const string BootstrapperTarget = "1.5.0-stable.20261101";

	/// <summary>The application version before the update.</summary>
	public const string Application = "4.4.0-stable.20260907";

	/// <summary>The application version the demo updates to.</summary>
	public const string ApplicationTarget = "4.5.0-stable.20261101";
}
