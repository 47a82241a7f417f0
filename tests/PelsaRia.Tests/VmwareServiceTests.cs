/*
 * Tests VmwareService: machine name suggestion, minimum version parsing, the cached image lookup,
 * the .vmx adjustment, and ImportOvaAsync against fake ovftool shell scripts.
 */
using PelsaRia.Services;
using Xunit;

namespace PelsaRia.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own empty temp directory, and
/// Dispose deletes it with everything the test wrote.
/// </summary>
public sealed class VmwareServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelsaria-vmw-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void SuggestNextVmName_SkipsTakenNames()
    {
        // With NordeTro and NordeTro2 already present as folders, the first free suffix is 3.
        Directory.CreateDirectory(Path.Combine(_dir, "NordeTro"));
        Directory.CreateDirectory(Path.Combine(_dir, "NordeTro2"));
        Assert.Equal("NordeTro3", VmwareService.SuggestNextVmName(_dir, "NordeTro"));
    }

    [Theory]
    [InlineData("26.0", false)]
    [InlineData("26.0.0", false)]
    [InlineData("not a version", false)]
    [InlineData("26.0.1", true)]
    [InlineData("26.1", true)]
    public void ParseComparableVersion_ComparesWithDetectedVersion(string minimum, bool detectedIsOlder)
    {
        var detected = new Version(26, 0, 0, 0);
        Assert.Equal(detectedIsOlder, detected < VmwareService.ParseComparableVersion(minimum));
    }

    [Fact]
    public void FindCachedInstallFile_IgnoresPartialDownload()
    {
        // A leftover .partial download alone must not count as a cached image. Only the finished
        // .ova is returned.
        var cache = Directory.CreateDirectory(VmwareService.GetDownloadCacheDir(_dir)).FullName;
        File.WriteAllText(Path.Combine(cache, "NordeTro.ova.partial"), "half");
        Assert.Null(VmwareService.FindCachedInstallFile(_dir));

        var complete = Path.Combine(cache, "NordeTro.ova");
        File.WriteAllText(complete, "whole");
        Assert.Equal(complete, VmwareService.FindCachedInstallFile(_dir));
    }

    /// <summary>
    /// Row one lowers hardware version 21 to the cap of 19 and logs one line. Row two keeps 18
    /// under a cap of 19 and logs nothing. In both rows 3D is switched on and the other lines keep
    /// their text and order.
    /// </summary>
    [Theory]
    [InlineData(21, 19, "19", true)]
    [InlineData(18, 19, "18", false)]
    public void ConfigureVmx_LowersHardwareVersionAboveMax(int hw, int maxHw, string expected, bool logged)
    {
        var vmx = Path.Combine(_dir, "a.vmx");
        File.WriteAllLines(vmx, [".encoding = \"UTF-8\"", $"virtualHW.version = \"{hw}\"", "mks.enable3d = \"FALSE\"", "memsize = \"4096\""]);
        var log = new List<string>();

        new VmwareService().ConfigureVmx(vmx, maxHw, log.Add);

        Assert.Equal([".encoding = \"UTF-8\"", $"virtualHW.version = \"{expected}\"", "mks.enable3d = \"TRUE\"", "memsize = \"4096\""],
            File.ReadAllLines(vmx));
        Assert.Equal(logged ? 1 : 0, log.Count);
    }

    [Fact]
    public async Task ImportOvaAsync_ReportsProgressAndReturnsVmx()
    {
        // The script prints two progress lines and echoes its first argument into the log. It then
        // writes a .vmx at its third argument, so the test depends on those argument positions.
        var tool = FakeTool("echo \"Disk progress: 42%\"\necho \"Disk progress: 100%\"\necho \"$1\"\nmkdir -p \"$(dirname \"$3\")\"\necho 'virtualHW.version = \"21\"' > \"$3\"");
        var progress = new ListProgress();
        var log = new List<string>();
        var target = Path.Combine(_dir, "vms", "NordeTro");

        var vmx = await new VmwareService().ImportOvaAsync(tool, Path.Combine(_dir, "x.ova"), target, "NordeTro", progress, log.Add);

        Assert.Equal(Path.Combine(target, "NordeTro.vmx"), vmx);
        Assert.True(File.Exists(vmx));
        // Only the percentages from the "Disk progress" lines reach the progress sink.
        Assert.Equal([42.0, 100.0], progress.Values);
        Assert.Contains("--name=NordeTro", log);
    }

    [Fact]
    public async Task ImportOvaAsync_NonZeroExit_ThrowsWithLastErrorLine()
    {
        // The script writes two stderr lines and exits with 3. The message must carry the exit
        // code and the last error line, not the first.
        var tool = FakeTool("echo \"Error: first\" >&2\necho \"Error: disk is corrupt\" >&2\nexit 3");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new VmwareService().ImportOvaAsync(tool, "x.ova", Path.Combine(_dir, "vm"), "vm", new ListProgress()));
        Assert.Contains("3)", ex.Message);
        Assert.Contains(": Error: disk is corrupt", ex.Message);
    }

    [Fact]
    public async Task ImportOvaAsync_NoVmxWritten_Throws()
    {
        // A clean exit that leaves no .vmx is still a failure, and the message names the target
        // folder.
        var target = Path.Combine(_dir, "vm");
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            new VmwareService().ImportOvaAsync(FakeTool("exit 0"), "x.ova", target, "vm", new ListProgress()));
        Assert.Contains(target, ex.Message);
    }

    /// <summary>
    /// Each call overwrites the same "ovftool" script in the test folder. The execute bit is set
    /// only off Windows, where the shebang script can run.
    /// </summary>
    private string FakeTool(string body)
    {
        var path = Path.Combine(_dir, "ovftool");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private sealed class ListProgress : IProgress<double>
    {
        public List<double> Values { get; } = [];
        /// <summary>
        /// The lock guards the list because reports may come from a thread other than the test's.
        /// </summary>
        public void Report(double value) { lock (Values) Values.Add(value); }
    }
}
