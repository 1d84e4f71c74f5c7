namespace dotnet_codex_bootstrapper.Core.Manifest;

/// <summary>Keeps manifest-relative paths inside the folder they are resolved against.</summary>
public static class SafePath
{
    /// <summary>The user's own content, as the demo catalog shows it: never removed as an orphan.</summary>
    private static readonly string[] ProtectedFolders = ["workspace", "scripts", "autoexec"];

    /// <summary>Not empty, not rooted, no drive or stream colon, and no empty, "." or ".." segment.</summary>
    public static bool IsSafeRelative(string? Relative) =>
        !string.IsNullOrWhiteSpace(Relative)
        && !Path.IsPathRooted(Relative)
        && !Relative.Contains(':')
        && Relative.Split('/', '\\').All(Segment => Segment is not ("" or "." or ".."));

    /// <exception cref="ManifestException">The path is unsafe or leaves <paramref name="Root"/>.</exception>
    public static string Resolve(string Root, string Relative)
    {
        if (!IsSafeRelative(Relative))
            throw new ManifestException($"'{Relative}' is not a safe relative path.");

        string Base = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Root));
        string Full = Path.GetFullPath(Path.Combine(Base, Relative.Replace('\\', '/')));
        if (!Full.StartsWith(Base + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ManifestException($"'{Relative}' leaves its folder.");
        return Full;
    }

    public static bool IsProtected(string Relative)
    {
        string[] Segments = Relative.Split('/', '\\');
        return Segments.Length > 1 && ProtectedFolders.Contains(Segments[0], StringComparer.OrdinalIgnoreCase);
    }
}
