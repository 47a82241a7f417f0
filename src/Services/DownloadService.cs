/*
 * Downloads a file into a folder: probes it with a one-byte ranged GET for its status, content
 * type, full size, file name and strong ETag (repeating the probe on network errors with a fixed
 * delay), writes it to a ".partial" file beside the final one, resumes that file with a Range
 * request while its ETag sidecar still matches, retries network drops mid-stream, then renames it,
 * rejects HTML pages and checks an optional SHA-256. Instances made with the parameterless
 * constructor share one static HttpClient that has no overall timeout, so only the
 * CancellationToken stops a request. Static helpers read and write an ETag sidecar file, spot HTML
 * pages saved in place of data, and render sizes, speeds and remaining times as localized text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using PelsaRia.Localization;

namespace PelsaRia.Services;

/// <summary>
/// Progress émis pendant le téléchargement d'un fichier de l'image VM.
/// </summary>
public record DownloadProgressInfo(
    long BytesReceived,
    long TotalBytes,
    double Percent,
    double SpeedBytesPerSecond,
    TimeSpan? EstimatedRemaining,
    string StatusText);

/// <summary>
/// Exception levée pour une erreur HTTP réseau — expose le code HTTP et l'URL
/// pour que l'appelant puisse décider d'une stratégie ciblée.
/// </summary>
public sealed class DownloadHttpException : Exception
{
    public System.Net.HttpStatusCode StatusCode { get; }
    public string Url { get; }

    public DownloadHttpException(System.Net.HttpStatusCode statusCode, string url, string message)
        : base(message)
    {
        StatusCode = statusCode;
        Url = url;
    }
}

/// <summary>
/// Résultat brut d'un GET range=0-0 : statut HTTP, content-type, taille,
/// nom de fichier résolu et ETag fort éventuel.
/// </summary>
public record RemoteFileMeta(
    int StatusCode,
    string ContentType,
    long ContentLength,
    string FileName,
    string ResolvedUrl,
    string? ETag = null);

/// <summary>
/// Service HTTP de téléchargement : résolution des métadonnées distantes avec
/// retry réseau, et formatage de taille, vitesse et ETA.
/// </summary>
public sealed class DownloadService
{
    /// <summary>
    /// Built once per process and shared by every instance made with the parameterless constructor.
    /// </summary>
    private static readonly HttpClient SharedClient = CreateHttpClient();

    // 5 tentatives total = 1 initiale + 4 retries, espacées de RetryDelay.
    private const int MaxNetworkAttempts = 5;
    /// <summary>
    /// With 5 attempts and the 4 s default, a probe that keeps failing waits 16 s in total before
    /// the fifth error surfaces.
    /// </summary>
    internal TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(4);
    private readonly HttpClient _httpClient;

    public DownloadService() : this(SharedClient) { }
    internal DownloadService(HttpClient httpClient) { _httpClient = httpClient; }

    private static HttpClient CreateHttpClient()
    {
        // Decompression is off, so Content-Length and Content-Range describe the bytes as stored
        // on the server.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
            AutomaticDecompression = System.Net.DecompressionMethods.None,
            // Recycle les connexions toutes les 10 min pour éviter les
            // connexions half-closed après un long téléchargement.
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(20)
        };
        var client = new HttpClient(handler);
        // Timeout disabled — rely entirely on CancellationToken for cancellation.
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NordeTro-VM-Installer/1.0");
        return client;
    }

    /// <summary>
    /// HEAD-like request (Range: bytes=0-0) → status + content-type + taille + nom fichier.
    /// </summary>
    public async Task<RemoteFileMeta> GetRemoteMetadataAsync(string url, string defaultFileName, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Asking only for byte 0 lets a server that honours ranges answer 206 with the full size
        // in Content-Range, without sending the body.
        req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
        // A non-success status is not thrown here; it is returned in StatusCode for the caller to
        // judge.
        using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        var statusCode = (int)resp.StatusCode;
        var contentType = resp.Content.Headers.ContentType?.ToString() ?? string.Empty;
        // Weak ETags are dropped; Tag keeps its surrounding quotes.
        var etag = resp.Headers.ETag is { IsWeak: false } et ? et.Tag : null;
        var contentLength = 0L;
        // Example: "Content-Range: bytes 0-0/5368709120" gives 5368709120; a plain 200 reply falls
        // back to Content-Length, otherwise the size stays 0.
        if (resp.Content.Headers.ContentRange?.Length is { } rangeLength && rangeLength > 0)
            contentLength = rangeLength;
        else if (statusCode == (int)System.Net.HttpStatusCode.OK && resp.Content.Headers.ContentLength is { } length && length > 0)
            contentLength = length;

        var resolvedFileName = defaultFileName;
        var disposition = resp.Content.Headers.ContentDisposition;
        // The filename* form wins over plain filename.
        var rawName = disposition?.FileNameStar ?? disposition?.FileName;
        if (!string.IsNullOrWhiteSpace(rawName))
        {
            // Path.GetFileName drops any directory part, so "../x.vhd" becomes "x.vhd".
            var fileName = Path.GetFileName(Uri.UnescapeDataString(rawName.Trim('"', ' ')));
            if (!string.IsNullOrWhiteSpace(fileName)) resolvedFileName = fileName;
        }
        else
        {
            // The last URL segment is used when it ends in a 2–5 character alphanumeric extension,
            // e.g. ".../disk%20a.vhdx?sig=1" gives "disk a.vhdx"; otherwise defaultFileName stays.
            var match = Regex.Match(url, @"/([^/?#]+\.[a-zA-Z0-9]{2,5})(?:[?#]|$)");
            if (match.Success) resolvedFileName = Path.GetFileName(Uri.UnescapeDataString(match.Groups[1].Value));
        }

        return new RemoteFileMeta(statusCode, contentType, contentLength, resolvedFileName, resp.RequestMessage?.RequestUri?.AbsoluteUri ?? url, etag);
    }

    /// <summary>
    /// Downloads url into downloadDir and returns the saved path. The bytes go to "name.partial"
    /// (its ETag in "name.partial.etag") and are renamed to the final name once complete, so a file
    /// under the final name is always whole; a later call resumes the partial file.
    /// </summary>
    public async Task<string> DownloadFileAsync(string url, string downloadDir, string defaultFileName, string label,
        IProgress<DownloadProgressInfo>? progress, Action<string>? onLog = null, CancellationToken ct = default,
        string? expectedSha256 = null)
    {
        long total = 0;
        void Report(long bytes, string text, double speed = 0, TimeSpan? eta = null) =>
            progress?.Report(new DownloadProgressInfo(bytes, total, total > 0 ? Math.Min(100, bytes * 100.0 / total) : 0, speed, eta, text));

        Report(0, Loc.DownloadChecking(label));
        var meta = await GetRemoteMetadataWithRetryAsync(url, defaultFileName, onLog, ct);
        if (meta.StatusCode >= 400)
            throw new DownloadHttpException((System.Net.HttpStatusCode)meta.StatusCode, url, Loc.DownloadHttpError(meta.StatusCode, url));
        if (meta.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
            throw new IOException(Loc.DownloadUnexpectedHtmlPublic(label));

        Directory.CreateDirectory(downloadDir);
        total = meta.ContentLength;
        var path = Path.Combine(downloadDir, meta.FileName);
        var partPath = path + ".partial";
        var etagPath = partPath + ".etag";

        if (File.Exists(path) && (total <= 0 || new FileInfo(path).Length == total))
        {
            onLog?.Invoke(Loc.DownloadAlreadyPresentLog(path));
            Report(new FileInfo(path).Length, Loc.DownloadAlreadyPresentStatus);
        }
        else
        {
            var received = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            // A partial file from another version of the remote file cannot be resumed.
            if (received > 0 && (ReadSidecarEtag(etagPath) != meta.ETag || (total > 0 && received > total)))
            {
                onLog?.Invoke(Loc.DownloadRestartingChangedLog);
                received = 0;
            }
            if (received == 0)
            {
                TryDeleteFile(partPath);
                TryDeleteFile(etagPath);
                if (meta.ETag is not null) WriteSidecarEtag(etagPath, meta.ETag);
            }
            Report(received, received > 0 ? Loc.DownloadResuming(FormatSize(received)) : Loc.DownloadStarting(label, FormatSize(total)));

            var attempt = 1;
            var watch = Stopwatch.StartNew();
            var speedBase = received;
            var lastReport = TimeSpan.Zero;
            while (total <= 0 || received < total)
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    if (received > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(received, null);
                    using var resp = await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if ((int)resp.StatusCode >= 400)
                        throw new DownloadHttpException(resp.StatusCode, url, Loc.DownloadHttpError((int)resp.StatusCode, url));
                    // A server that ignores the range sends the whole file again: start over.
                    if (received > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent)
                        received = speedBase = 0;
                    await using var input = await resp.Content.ReadAsStreamAsync(ct);
                    await using var output = new FileStream(partPath, received > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, ct)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        received += read;
                        // At most four reports a second, plus the last one.
                        if (watch.Elapsed - lastReport < TimeSpan.FromMilliseconds(250) && received != total) continue;
                        lastReport = watch.Elapsed;
                        var speed = (received - speedBase) / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
                        TimeSpan? eta = received < total && speed > 0 ? TimeSpan.FromSeconds((total - received) / speed) : null;
                        var text = total > 0 ? $"{FormatSize(received)} / {FormatSize(total)}" : FormatSize(received);
                        Report(received, $"{text}  •  {FormatSpeed(speed)}" + (eta is { } left ? Loc.DownloadRemaining(FormatEta(left)) : ""), speed, eta);
                    }
                    break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException && attempt < MaxNetworkAttempts)
                {
                    // The bytes already written stay; the next attempt asks for the rest.
                    onLog?.Invoke(Loc.DownloadNetworkRetryLog(attempt, MaxNetworkAttempts, ex.Message));
                    attempt++;
                    Report(received, Loc.DownloadReconnecting(attempt, MaxNetworkAttempts));
                    await Task.Delay(RetryDelay, ct);
                }
            }

            if (total > 0 && received < total)
                throw new IOException(Loc.DownloadIncomplete(FormatSize(received), FormatSize(total)));
            File.Move(partPath, path, overwrite: true);
            TryDeleteFile(etagPath);
        }

        if (!File.Exists(path)) throw new FileNotFoundException(Loc.DownloadFileNotFound(path), path);
        if (IsHtmlFile(path))
        {
            TryDeleteFile(path);
            throw new IOException(Loc.DownloadUnexpectedHtml(label));
        }
        var size = new FileInfo(path).Length;
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            Report(size, Loc.DownloadVerifyingIntegrity);
            string actual;
            await using (var stream = File.OpenRead(path))
                actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
            if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteFile(path);
                throw new FileIntegrityException(Loc.DownloadIntegrityError(label));
            }
        }
        onLog?.Invoke(Loc.DownloadValidated(path));
        Report(size, Loc.DownloadCompleted);
        return path;
    }

    private async Task<RemoteFileMeta> GetRemoteMetadataWithRetryAsync(string url, string defaultFileName, Action<string>? log, CancellationToken ct)
    {
        var attempt = 1;
        while (true)
        {
            try
            {
                return await GetRemoteMetadataAsync(url, defaultFileName, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation requested through ct is rethrown at once, never retried.
                throw;
            }
            catch (Exception ex) when (attempt < MaxNetworkAttempts)
            {
                // Any other failure, including a cancellation not driven by ct, is logged and
                // retried while attempts remain; cancelling ct during the delay ends the loop.
                log?.Invoke(Loc.DownloadNetworkRetryLog(attempt, MaxNetworkAttempts, ex.Message));
                await Task.Delay(RetryDelay, ct);
                attempt++;
            }
            catch (OperationCanceledException ex)
            {
                // On the last attempt a cancellation not from ct becomes an IOException; other
                // exceptions propagate unchanged.
                throw new IOException(ex.Message, ex);
            }
        }
    }

    private static string? ReadSidecarEtag(string etagPath)
    {
        try
        {
            if (!File.Exists(etagPath)) return null;
            // Empty content or any read error gives null.
            var stored = File.ReadAllText(etagPath).Trim();
            return string.IsNullOrWhiteSpace(stored) ? null : stored;
        }
        catch { return null; }
    }

    private static void WriteSidecarEtag(string etagPath, string etag)
    {
        try { File.WriteAllText(etagPath, etag); }
        catch { /* échec d'écriture non critique */ }
    }

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* nettoyage best-effort */ }
    }

    /// <summary>
    /// Détecte un fichier déjà complet mais dont le contenu est une page HTML.
    /// Lit les 4096 premiers octets et vérifie la présence d'une balise HTML d'ouverture.
    /// </summary>
    private static bool IsHtmlFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Empty files and files over 1 MiB are treated as not HTML.
            if (info.Length <= 0 || info.Length > 1024 * 1024) return false;
            var count = (int)Math.Min(info.Length, 4096);
            var head = new byte[count];
            using var stream = File.OpenRead(path);
            var read = stream.Read(head, 0, count);
            var sample = Encoding.UTF8.GetString(head, 0, read);
            // Matches leading whitespace followed by "<!DOCTYPE" or "<html", in any case.
            return Regex.IsMatch(sample, @"^\s*(<!DOCTYPE|<html)", RegexOptions.IgnoreCase);
        }
        catch { return false; }
    }

    public static string FormatSize(long bytes)
    {
        // Thresholds are powers of 1024; e.g. 1572864 bytes prints "1.5" with the MB unit.
        if (bytes >= 1024L * 1024 * 1024)
            return $"{bytes / 1073741824.0:0.00} {Loc.UnitGB}";
        if (bytes >= 1024L * 1024)
            return $"{bytes / 1048576.0:0.0} {Loc.UnitMB}";
        if (bytes >= 1024)
            return $"{bytes / 1024.0:0.0} {Loc.UnitKB}";
        return $"{bytes} {Loc.UnitB}";
    }

    public static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec >= 1048576)
            return $"{bytesPerSec / 1048576.0:0.0} {Loc.UnitMBps}";
        // Below 1 MiB/s the speed is shown in whole KB/s.
        return $"{bytesPerSec / 1024.0:0} {Loc.UnitKBps}";
    }

    public static string FormatEta(TimeSpan ts)
    {
        // Hours are total hours, so 26 h 5 min prints "26h 05m".
        if (ts.TotalHours >= 1)
            return $"{(int)ts.TotalHours}h {ts.Minutes:D2}m";
        if (ts.TotalMinutes >= 1)
            return $"{ts.Minutes}m {ts.Seconds:D2}s";
        // Under a minute shows at least 1 s, so 0.4 s prints "1s".
        return $"{Math.Max(1, ts.Seconds)}s";
    }
}
