/*
 * Tests of DownloadService.DownloadFileAsync against an in-memory HTTP handler that serves one byte
 * array with Range and ETag support, and can drop a body mid-stream or answer 404 or HTML.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using PelsaRia.Services;
using Xunit;

namespace PelsaRia.Tests;

public sealed class DownloadServiceTests : IDisposable
{
    private const string Url = "http://127.0.0.1/file.bin";
    private static readonly byte[] Data = RandomNumberGenerator.GetBytes(200_000);
    private static readonly string DataHash = Convert.ToHexString(SHA256.HashData(Data));
    private readonly string _dir = Directory.CreateTempSubdirectory("pelsaria-dl-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Target => Path.Combine(_dir, "file.bin");

    private Task<string> Download(FakeServer server, string? sha256 = null, List<string>? log = null) =>
        new DownloadService(new HttpClient(server)) { RetryDelay = TimeSpan.Zero }
            .DownloadFileAsync(Url, _dir, "default.bin", "the file", null, log is null ? null : log.Add, default, sha256);

    [Fact]
    public async Task FreshDownloadWithRightHashReturnsCompleteFile()
    {
        var path = await Download(new FakeServer(), DataHash.ToLowerInvariant());

        Assert.Equal(Target, path);
        Assert.Equal(Data, File.ReadAllBytes(path));
        Assert.Equal(new[] { "file.bin" }, Directory.GetFiles(_dir).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("\"v1\"", true)]
    [InlineData("\"v0\"", false)]
    public async Task PartialFileIsResumedOnlyWhileItsETagMatches(string storedEtag, bool resumes)
    {
        File.WriteAllBytes(Target + ".partial", resumes ? Data[..70_000] : new byte[70_000]);
        File.WriteAllText(Target + ".partial.etag", storedEtag);
        var server = new FakeServer();

        await Download(server, DataHash);

        Assert.Equal(Data, File.ReadAllBytes(Target));
        Assert.Equal(resumes, server.Ranges.Contains("bytes=70000-"));
    }

    [Fact]
    public async Task MidStreamDropIsRetriedFromWhereItStopped()
    {
        var server = new FakeServer { DropAt = 50_000 };
        var log = new List<string>();

        await Download(server, DataHash, log);

        Assert.Equal(Data, File.ReadAllBytes(Target));
        Assert.Contains("bytes=50000-", server.Ranges);
        Assert.Single(log, l => l.Contains("1/5"));
    }

    [Fact]
    public async Task HashMismatchDeletesFileAndThrows()
    {
        await Assert.ThrowsAsync<FileIntegrityException>(() => Download(new FakeServer(), new string('0', 64)));
        Assert.False(File.Exists(Target));
    }

    [Theory]
    [InlineData(HttpStatusCode.NotFound, "application/octet-stream", typeof(DownloadHttpException))]
    [InlineData(HttpStatusCode.OK, "text/html", typeof(IOException))]
    public async Task ErrorOrHtmlAnswerThrows(HttpStatusCode status, string contentType, Type expected)
    {
        await Assert.ThrowsAsync(expected, () => Download(new FakeServer { Status = status, ContentType = contentType }));
        Assert.Empty(Directory.GetFiles(_dir));
    }

    private sealed class FakeServer : HttpMessageHandler
    {
        public HttpStatusCode Status { get; init; } = HttpStatusCode.OK;
        public string ContentType { get; init; } = "application/octet-stream";
        public int DropAt { get; set; } = -1;
        public List<string> Ranges { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (Status != HttpStatusCode.OK) return Task.FromResult(new HttpResponseMessage(Status));
            var range = request.Headers.Range?.Ranges.Single();
            Ranges.Add(request.Headers.Range?.ToString() ?? "");
            var from = (int)(range?.From ?? 0);
            var to = (int)(range?.To ?? Data.Length - 1);
            var body = Data[from..(to + 1)];
            // The first body that crosses DropAt fails there, as a cut connection would.
            Stream stream = DropAt > from && DropAt <= to ? new DroppingStream(body, DropAt - from) : new MemoryStream(body);
            if (stream is DroppingStream) DropAt = -1;
            var response = new HttpResponseMessage(range is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
            {
                Content = new StreamContent(stream)
            };
            response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            response.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ContentType);
            response.Content.Headers.ContentLength = body.Length;
            if (range is not null) response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, Data.Length);
            return Task.FromResult(response);
        }
    }

    private sealed class DroppingStream(byte[] body, int dropAt) : MemoryStream(body)
    {
        public override int Read(byte[] buffer, int offset, int count) => Position < dropAt
            ? base.Read(buffer, offset, (int)Math.Min(count, dropAt - Position))
            : throw new IOException("connection reset");
    }
}
