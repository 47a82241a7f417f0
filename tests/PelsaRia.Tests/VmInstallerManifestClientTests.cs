using System.Net;
using PelsaRia.Localization;
using PelsaRia.Services;
using Xunit;

namespace PelsaRia.Tests;

public class VmInstallerManifestClientTests
{
    private sealed class FixedHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    private const string Valid = """
        {"min_vmware_version": "26.0",
         "vmware_installer": {"url": "http://127.0.0.1/vmware.exe", "sha256": "aa11"},
         "ova": {"url": "http://127.0.0.1/vm.ova", "sha256": "bb22"}}
        """;

    private static VmInstallerManifestClient Client(HttpStatusCode status, string body) =>
        new(new HttpClient(new FixedHandler(status, body)), "http://127.0.0.1/manifest.json");

    [Fact]
    public async Task FetchAsync_ParsesManifest()
    {
        var m = await Client(HttpStatusCode.OK, Valid).FetchAsync();

        Assert.Equal("26.0", m.MinVmwareVersion);
        Assert.Equal("http://127.0.0.1/vmware.exe", m.VmwareInstaller.Url);
        Assert.Equal("aa11", m.VmwareInstaller.Sha256);
        Assert.Equal("http://127.0.0.1/vm.ova", m.Ova.Url);
        Assert.Equal("bb22", m.Ova.Sha256);
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, Valid)]
    [InlineData(HttpStatusCode.OK, "{not json")]
    [InlineData(HttpStatusCode.OK, """{"min_vmware_version": "26.0", "ova": {"url": "u", "sha256": "s"}}""")]
    public async Task FetchAsync_Failure_ThrowsFetchErrorAndLogs(HttpStatusCode status, string body)
    {
        var log = new List<string>();
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Client(status, body).FetchAsync(log.Add));

        Assert.Equal(Loc.ManifestFetchError, ex.Message);
        Assert.NotNull(ex.InnerException);
        Assert.Single(log);
    }

    [Fact]
    public async Task FetchAsync_Cancelled_Propagates()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Client(HttpStatusCode.OK, "{}").FetchAsync(ct: cts.Token));
    }
}
