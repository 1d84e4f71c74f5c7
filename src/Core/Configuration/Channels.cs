namespace dotnet_codex_bootstrapper.Core.Configuration;

/// <summary>The names of the release channels, as the command line and the CDN write them.</summary>
public static class Channels
{
    public const Channel Default = Channel.Stable;

    public static string NameOf(Channel Value) => Value == Channel.Canary ? "canary" : "stable";

    /// <summary>Case is ignored. Null or an unknown name gives false and the default channel.</summary>
    public static bool TryParse(string? Text, out Channel Value)
    {
        foreach (Channel Candidate in Enum.GetValues<Channel>())
        {
            if (string.Equals(Text, NameOf(Candidate), StringComparison.OrdinalIgnoreCase))
            {
                Value = Candidate;
                return true;
            }
        }

        Value = Default;
        return false;
    }
}
