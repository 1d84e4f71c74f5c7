using System.IO.Compression;
using System.Security.Cryptography;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

public sealed class PackageTests
{
    /// <summary>
    /// The path of the member inside the package.
    /// </summary>
    private const string Member = "lib/net8.0/Some.Package.dll";
    private readonly CdnTree Cdn = new();
    private readonly Install Local = new();

    /// <summary>Serves a .nupkg holding the member (or only another entry) and a manifest that installs it.</summary>
    private void Publish(string AppVersion, string PackageVersion, string Content, bool WithMember = true)
    {
        string Built = Path.Combine(Temp.Folder(), "package.nupkg");
        // The using blocks close the entry and the archive before the bytes are read, so the zip
        // on disk is complete.
        using (ZipArchive Zip = ZipFile.Open(Built, ZipArchiveMode.Create))
        using (StreamWriter Writer = new(Zip.CreateEntry(WithMember ? Member : "lib/other.dll").Open()))
            Writer.Write(Content);
        byte[] Package = File.ReadAllBytes(Built);
        // The package id and version appear in lower case in the served path.
        Cdn.Put($"nuget/some.package/{PackageVersion}/some.package.{PackageVersion}.nupkg", Package);
        Cdn.Publish(AppVersion, new Dictionary<string, string> { ["Codex.sh"] = Install.StaysOpen }, Adjust: Manifest => Manifest with
        {
            Packages = [new("Some.Package", PackageVersion, Convert.ToHexStringLower(SHA256.HashData(Package)))],
            Files = [.. Manifest.Files, new("Some.Package.dll", "Some.Package/" + PackageVersion, Member)]
        });
    }

    private InstallState State() => new InstallStateStore(Local.Paths).Load()!;

    [Fact]
    public async Task FirstRunInstallsTheMemberAndRecordsItsPackage()
    {
        Publish("1.0.0", "1.2.3", "member one");

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        Assert.Equal("member one", Local.App("Some.Package.dll"));
        // The recorded length is 10, the byte count of "member one", and the record carries the
        // package the file came from.
        Assert.Equal(new FileRecord(IntegrityChecker.Md5Of("member one"u8.ToArray()), 10, "Some.Package/1.2.3"), State().Files["Some.Package.dll"]);
        // While installing, the current file shown is the package, not the member.
        Assert.Contains(Run.All, Snapshot => Snapshot.Stage == BootstrapperStage.Installing && Snapshot.CurrentFile == "Some.Package/1.2.3");
    }

    [Fact]
    public async Task SecondRunDownloadsNoPackage()
    {
        Publish("1.0.0", "1.2.3", "member one");
        await Local.RunAsync(Local.Wire(Cdn));

        Snapshots Second = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Second.Last.Outcome);
        // The recorded state already matches the manifest, so nothing is downloaded.
        Assert.False(Second.Reached(BootstrapperStage.Downloading));
    }

    [Fact]
    public async Task ANewPackageVersionIsFetchedAgain()
    {
        Publish("1.0.0", "1.2.3", "member one");
        await Local.RunAsync(Local.Wire(Cdn));
        // A new app version with a changed package version must make the package download again.
        Publish("2.0.0", "1.2.4", "member two");

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        Assert.Equal("member two", Local.App("Some.Package.dll"));
        Assert.Equal("Some.Package/1.2.4", State().Files["Some.Package.dll"].Package);
    }

    [Fact]
    public async Task APackageThatLacksTheMemberFailsAndInstallsNothing()
    {
        Publish("1.0.0", "1.2.3", "member one", WithMember: false);

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Failed, Run.Last.Outcome);
        Assert.Contains("E-NUPKG", Run.Last.Footer);
        // A package that fails before install leaves the app directory absent or empty.
        Assert.False(Directory.Exists(Local.Paths.AppDirectory) && Directory.EnumerateFileSystemEntries(Local.Paths.AppDirectory).Any());
    }
}
