/*
 * Offers a static Write that takes a message and returns without using it.
 */
namespace dotnet_codex_bootstrapper.Services;

public static class DemoLog
{
	public static void Write(string Message)
	{
	}
}
