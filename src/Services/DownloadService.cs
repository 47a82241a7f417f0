/*
 * Probes a remote file with a one-byte ranged GET for its status, content type, full size, file
 * name and strong ETag, and can repeat the probe on network errors with a fixed delay between
 * attempts. Instances made with the parameterless constructor share one static HttpClient that has
 * no overall timeout, so only the CancellationToken stops a request. Static helpers read and write
 * an ETag sidecar file, spot HTML pages saved in place of data, and render sizes, speeds and
 * remaining times as localized text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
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

        return new RemoteFileMeta(statusCode, contentType, contentLength, resolvedFileName, url, etag);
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
