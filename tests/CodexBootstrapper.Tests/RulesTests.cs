using System.Text;
using System.Text.Json;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

public sealed class RulesTests
{
    private static readonly string Hash64 = new('a', 64);

    [Fact]
    public void StartupOptionsReadTheSwitches()
    {
        // Switch names match regardless of case; "--parent abc" is not a number, so ParentId stays
        // 0.
        StartupOptions Options = StartupOptions.Parse(["--CHANNEL", "canary", "--parent", "abc", "--op", "abc123", "--no-launch", "--selftest", "out.txt"]);
        Assert.Equal((Channel.Canary, 0, "abc123", true, "out.txt", false), (Options.Channel, Options.ParentId, Options.Operation, Options.NoLaunch, Options.SelfTestFile, Options.Demo));

        // An unknown channel is not consumed; the later switch still counts.
        StartupOptions Unknown = StartupOptions.Parse(["--channel", "--no-relocate", "--channel", "beta"]);
        Assert.Equal((Channel.Stable, true), (Unknown.Channel, Unknown.NoRelocate));
    }

    /// <summary>
    /// Refused in order: JSON that does not parse, a channel other than the one asked for, no
    /// version, an executable that is not among the files, a path that leaves the root, two paths
    /// that differ only by case, a member of an unlisted package, a SHA-256 that is not 64 hex
    /// characters, and an MD5 that is not 32 hex characters.
    /// </summary>
    public static TheoryData<string> RefusedManifests => new()
    {
        "{ not json",
        """{ "channel": "canary", "version": "1", "executable": "a.exe", "files": [ { "path": "a.exe" } ] }""",
        """{ "channel": "stable", "executable": "a.exe", "files": [ { "path": "a.exe" } ] }""",
        """{ "channel": "stable", "version": "1", "executable": "b.exe", "files": [ { "path": "a.exe" } ] }""",
        """{ "channel": "stable", "version": "1", "executable": "a.exe", "files": [ { "path": "a.exe" }, { "path": "../x" } ] }""",
        """{ "channel": "stable", "version": "1", "executable": "a.exe", "files": [ { "path": "a.exe" }, { "path": "A.EXE" } ] }""",
        """{ "channel": "stable", "version": "1", "executable": "a.exe", "files": [ { "path": "a.exe" }, { "path": "p.dll", "package": "P/1", "packagePath": "lib/p.dll" } ] }""",
        """{ "channel": "stable", "version": "1", "executable": "a.exe", "files": [ { "path": "a.exe" } ], "bootstrapper": { "version": "2", "sha256": "xyz" } }""",
        """{ "channel": "stable", "version": "1", "executable": "a.exe", "files": [ { "path": "a.exe" } ], "loaders": [ { "version": "v", "md5": "123" } ] }"""
    };

    [Theory]
    [MemberData(nameof(RefusedManifests))]
    public void ManifestValidatorRefuses(string Json)
    {
        // Every refusal carries the same code, whatever the cause.
        ManifestException Error = Assert.Throws<ManifestException>(() => ManifestValidator.ParseAndValidate(Encoding.UTF8.GetBytes(Json), Channel.Stable));
        Assert.Equal("E-MANIFEST", Error.Code);
    }

    [Fact]
    public void ManifestValidatorAcceptsAMemberOfAListedPackage()
    {
        // The channel matches regardless of case, so "Stable" is accepted; Hash64 has the 64 hex
        // characters of a SHA-256.
        string Json = $$"""
            { "channel": "Stable", "version": "1", "executable": "a.exe",
              "packages": [ { "id": "P", "version": "1", "sha256": "{{Hash64}}" } ],
              "files": [ { "path": "a.exe" }, { "path": "p.dll", "package": "P/1", "packagePath": "lib/p.dll" } ] }
            """;

        UpdateManifest Manifest = ManifestValidator.ParseAndValidate(Encoding.UTF8.GetBytes(Json), Channel.Stable);

        Assert.Equal("P/1", Manifest.Files[1].Package);
        // A manifest without loaders yields an empty list, not null.
        Assert.Empty(Manifest.Loaders!);
    }

    /// <summary>
    /// Refused: empty, rooted, drive-relative, a bare parent step, a climb above the root, and an
    /// empty segment.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("C:evil.dll")]
    [InlineData("..")]
    [InlineData("a/../../b")]
    [InlineData("a//b")]
    public void SafePathRefusesPathsThatLeaveTheRoot(string Relative)
    {
        Assert.False(SafePath.IsSafeRelative(Relative));
        // Resolve throws instead of returning a path outside the root.
        Assert.Throws<ManifestException>(() => SafePath.Resolve("/tmp/root", Relative));
    }

    [Fact]
    public void SafePathResolvesInsideTheRootAndProtectsUserContent()
    {
        // Backslashes count as separators, and a trailing slash on the root is tolerated.
        Assert.Equal(Path.GetFullPath("/tmp/root/bin/a.dll"), SafePath.Resolve("/tmp/root/", "bin\\a.dll"));
        // Only the listed user content is protected; a top-level "scripts" or a nested bin/scripts
        // file is not.
        Assert.True(SafePath.IsProtected("Workspace/default.project.json"));
        Assert.False(SafePath.IsProtected("scripts"));
        Assert.False(SafePath.IsProtected("bin/scripts/x.lua"));
    }

    [Fact]
    public async Task CdnEndpointsPinTheHosts()
    {
        // The base URL carries a path, /cdn, which every allowed URL must keep.
        CdnEndpoints Endpoints = new(new Uri("http://127.0.0.1:5000/cdn"));

        Assert.True(Endpoints.IsAllowed(Endpoints.ManifestUrl(Channel.Canary)));
        // The id and version are lowercased in the package URL.
        Assert.EndsWith("/cdn/nuget/some.package/1.2.3-beta/some.package.1.2.3-beta.nupkg", Endpoints.NuGetPackageUrl("Some.Package", "1.2.3-Beta").AbsoluteUri);
        // The port and the scheme must both match the base exactly.
        Assert.False(Endpoints.IsAllowed(new Uri("http://127.0.0.1:5001/cdn/x")));
        Assert.False(Endpoints.IsAllowed(new Uri("https://127.0.0.1:5000/cdn/x")));
        Assert.True(CdnEndpoints.IsAllowedRuntimeUrl("https://builds.dotnet.microsoft.com/dotnet/x.exe"));
        Assert.False(CdnEndpoints.IsAllowedRuntimeUrl("http://builds.dotnet.microsoft.com/dotnet/x.exe"));
        // The host must match as a whole, so a longer host ending with other labels is refused.
        Assert.False(CdnEndpoints.IsAllowedRuntimeUrl("https://builds.dotnet.microsoft.com.evil.test/x.exe"));
        Assert.True(CdnEndpoints.IsAllowedNuGetUrl(new Uri("https://packages.example/v3/Some.Pkg/1.0.0/some.pkg.1.0.0.nupkg")));
        // A NuGet URL must be https and end in {id}/{version}/{id}.{version}.nupkg; an index, a
        // nuspec, a folder, or a file naming another id or version is refused.
        foreach (string Url in new[] { "http://packages.example/p/1/p.1.nupkg", "https://packages.example/v3/index.json",
            "https://packages.example/p/1/p.nuspec", "https://packages.example/p/1/", "https://packages.example/p/1/q.1.nupkg",
            "https://packages.example/p/1/p.2.nupkg" })
            Assert.False(CdnEndpoints.IsAllowedNuGetUrl(new Uri(Url)), Url);

        CdnClient Client = new(CdnClient.CreateHttpClient(), Endpoints, new RetryPolicy(1));
        // A host outside the allowed ones is refused with E-NET.
        UpdateException Refused = await Assert.ThrowsAsync<UpdateException>(() => Client.GetBytesAsync(new Uri("http://elsewhere.invalid/x"), 10, CancellationToken.None));
        Assert.Equal("E-NET", Refused.Code);
    }

    [Fact]
    public async Task FileDownloaderResumesAPartialFile()
    {
        CdnTree Cdn = new();
        // The served file is 10 bytes.
        Cdn.Put("f.bin", "HELLOWORLD"u8.ToArray());
        string Destination = Path.Combine(Temp.Folder(), "f.bin");
        // The bytes already held differ from the served ones, so only a resumed transfer gives this MD5.
        File.WriteAllText(Destination + ".part", "XXXXX");

        // The .part holds 5 bytes, so the transfer resumes at offset 5 and appends "WORLD".
        await Downloader(Cdn).DownloadAsync(new Uri(Cdn.Endpoints.BaseUrl, "f.bin"), Destination, 10,
            IntegrityChecker.Md5Of("XXXXXWORLD"u8.ToArray()), null, null, CancellationToken.None);

        Assert.Equal("XXXXXWORLD", File.ReadAllText(Destination));
        // A completed download is moved off its .part name.
        Assert.False(File.Exists(Destination + ".part"));

        // An empty file has no .part to start from and is still fetched.
        Cdn.Put("empty.bin", []);
        string Empty = Path.Combine(Temp.Folder(), "empty.bin");
        // A size of 0 with no hash is still a valid download.
        await Downloader(Cdn).DownloadAsync(new Uri(Cdn.Endpoints.BaseUrl, "empty.bin"), Empty, 0, null, null, null, CancellationToken.None);
        Assert.Equal(0, new FileInfo(Empty).Length);
    }

    [Fact]
    public async Task FileDownloaderDeletesAFileThatFailsItsHash()
    {
        CdnTree Cdn = new();
        Cdn.Put("f.bin", "HELLOWORLD"u8.ToArray());
        string Destination = Path.Combine(Temp.Folder(), "f.bin");

        await Assert.ThrowsAsync<HashMismatchException>(() => Downloader(Cdn).DownloadAsync(new Uri(Cdn.Endpoints.BaseUrl, "f.bin"),
            Destination, 10, new string('0', 32), null, null, CancellationToken.None));

        // After a hash mismatch, neither the final file nor the .part remains, so the next attempt
        // starts from nothing.
        Assert.False(File.Exists(Destination));
        Assert.False(File.Exists(Destination + ".part"));
    }

    [Fact]
    public async Task IntegrityCheckerSortsFilesIntoBuckets()
    {
        string Root = Temp.Folder();
        File.WriteAllText(Path.Combine(Root, "good"), "good");
        File.WriteAllText(Path.Combine(Root, "bad"), "changed");
        File.WriteAllText(Path.Combine(Root, "unknown"), "x");
        // "missing" is not on disk, and "unknown" gets no remote info.
        FileEntry[] Files = [new("good"), new("bad"), new("missing"), new("unknown")];

        IntegrityReport Report = await new IntegrityChecker().CheckAsync(Root, Files,
            (Entry, _) => Task.FromResult(Entry.Path == "unknown" ? null! : new RemoteInfo(IntegrityChecker.Md5Of("good"u8.ToArray()), 4)),
            null, CancellationToken.None);

        Assert.Equal(["good"], Report.Valid.Select(Entry => Entry.Path));
        Assert.Equal(["missing"], Report.Missing.Select(Entry => Entry.Path));
        // Sorted, since the order of Damaged is not fixed.
        Assert.Equal(["bad", "unknown"], Report.Damaged.Select(Entry => Entry.Path).Order());
        Assert.False(Report.IsClean);
    }

    [Fact]
    public void InstallerRollsBackAFailedApply()
    {
        BootstrapperPaths Paths = new(Temp.Folder());
        string Stage = Temp.Folder();
        // A non-empty directory named "blocked" cannot be replaced by a file, so the apply fails
        // after a.txt was already replaced.
        Directory.CreateDirectory(Path.Combine(Paths.AppDirectory, "blocked", "inside"));
        File.WriteAllText(Path.Combine(Paths.AppDirectory, "a.txt"), "old");
        File.WriteAllText(Path.Combine(Stage, "a.txt"), "new");
        File.WriteAllText(Path.Combine(Stage, "blocked"), "new");
        Installer Installer = new(Paths, new AppProcessProbe());

        UpdateException Error = Assert.Throws<UpdateException>(() => Installer.Apply("op123456", Stage, [new("a.txt"), new("blocked")], "a.txt"));

        Assert.Equal("E-LOCKED", Error.Code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(Paths.AppDirectory, "a.txt")));
        // A rolled-back apply leaves no journal, so recovery finds nothing to do.
        Assert.False(File.Exists(Paths.JournalFile));
        Assert.False(Installer.RecoverInterrupted());

        // An original that cannot be put back keeps its backup and the journal, and the next start restores it.
        string Backup = Path.Combine(Paths.RollbackDirectory, "op2", "a.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(Backup)!);
        File.Move(Path.Combine(Paths.AppDirectory, "a.txt"), Backup);
        // A directory in a.txt's place keeps the backup from being restored.
        Directory.CreateDirectory(Path.Combine(Paths.AppDirectory, "a.txt", "in-the-way"));
        File.WriteAllText(Paths.JournalFile, JsonSerializer.Serialize(new InstallJournal("op2", [new JournalEntry("a.txt", true, Backup)]),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        Installer.RecoverInterrupted();
        // A failed restore keeps the backup for the next try.
        Assert.True(File.Exists(Backup));
        Directory.Delete(Path.Combine(Paths.AppDirectory, "a.txt"), true);
        Assert.True(Installer.RecoverInterrupted());
        Assert.Equal("old", File.ReadAllText(Path.Combine(Paths.AppDirectory, "a.txt")));
        Assert.False(File.Exists(Paths.JournalFile));
    }

    [Fact]
    public async Task RetryPolicyRetriesOnlyTransientFailures()
    {
        RetryPolicy Policy = new(3, TimeSpan.Zero, (_, _) => Task.CompletedTask);
        int Attempts = 0;

        // 503 is transient: two failures, then success on the third attempt, whose number is the
        // result.
        Assert.Equal(3, await Policy.RunAsync(Attempt => ++Attempts < 3 ? throw new CdnException("busy", 503) : Task.FromResult(Attempt), CancellationToken.None, "test"));
        Attempts = 0;
        // A 404 is not retried.
        await Assert.ThrowsAsync<CdnException>(() => Policy.RunAsync<int>(_ => { Attempts++; throw new CdnException("gone", 404); }, CancellationToken.None, "test"));
        Assert.Equal(1, Attempts);
        Attempts = 0;
        // A hash mismatch is retried up to the limit of three attempts.
        await Assert.ThrowsAsync<HashMismatchException>(() => Policy.RunAsync<int>(_ => { Attempts++; throw new HashMismatchException("bad"); }, CancellationToken.None, "test"));
        Assert.Equal(3, Attempts);
    }

    private static FileDownloader Downloader(CdnTree Cdn) =>
        new(new CdnClient(CdnClient.CreateHttpClient(), Cdn.Endpoints, new RetryPolicy(1)));
}
