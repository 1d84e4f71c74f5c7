using System.Security.Cryptography;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>Content identity of a local file.</summary>
public sealed record LocalFile(string Md5, long Length);
