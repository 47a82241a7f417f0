/*
 * Step 1: the VMware Workstation installer is refused when its download is missing, is not a
 * Windows executable or is not signed; and the installer's exit codes map to their outcomes.
 */
using System.Net;
using System.Security.Cryptography;
using PelsaRia.Localization;
using PelsaRia.Services;
using Xunit;

namespace PelsaRia.Tests;

public class VmwareInstallTests
{
    private sealed class InstallerHandler(HttpStatusCode status, byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new ByteArrayContent(body) });
    }

    private static async Task AssertRefusedAsync(HttpStatusCode status, byte[] body, string expected)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var downloads = new DownloadService(new HttpClient(new InstallerHandler(status, body))) { RetryDelay = TimeSpan.Zero };
            var sha256 = Convert.ToHexString(SHA256.HashData(body));
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => new VmwareService().InstallOrUpgradeVmwareAsync(
                downloads, "http://127.0.0.1/VMware-workstation.exe", sha256, dir,
                isUpgrade: false, currentVersion: null, null));
            Assert.Equal(expected, ex.Message);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public Task NonExecutableDownload_IsRefused() =>
        AssertRefusedAsync(HttpStatusCode.OK, "not a program"u8.ToArray(), Loc.VmwareInvalidExeError);

    [Fact]
    public Task UnsignedExecutable_IsRefusedBySignatureCheck() =>
        AssertRefusedAsync(HttpStatusCode.OK, [(byte)'M', (byte)'Z', .. new byte[510]], Loc.VmwareInvalidSignatureError);

    [Fact]
    public Task MissingInstaller_Gives404Error() =>
        AssertRefusedAsync(HttpStatusCode.NotFound, [], Loc.VmwareInstaller404Error);

    [Theory]
    [InlineData(0, VmwareInstallerExitOutcome.Success)]
    [InlineData(3010, VmwareInstallerExitOutcome.RebootRequired)]
    [InlineData(1641, VmwareInstallerExitOutcome.RebootRequired)]
    [InlineData(1602, VmwareInstallerExitOutcome.UserCanceled)]
    [InlineData(1603, VmwareInstallerExitOutcome.Failed)]
    public void InstallerExitCode_MapsToOutcome(int exitCode, VmwareInstallerExitOutcome expected) =>
        Assert.Equal(expected, WindowsSystemService.MapInstallerExitCode(exitCode));
}
