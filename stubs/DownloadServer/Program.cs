/*
 * Stub: a stand-in for the installer's download server, for local runs. Serves the files of one
 * folder on http://127.0.0.1:<port>/ (loopback only) with Range requests (206 + Content-Range), a
 * strong ETag from each file's size and modification time, and application/octet-stream; a missing
 * file gets 404. /manifest.json is built at start from the folder's .exe (vmware_installer) and
 * .ova (ova), each with its SHA-256 computed.
 * Usage: dotnet run --project stubs/DownloadServer -- <port> <folder>
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 2 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
{
    Console.Error.WriteLine("usage: DownloadServer <port> <folder>");
    return 2;
}
var folder = Path.GetFullPath(args[1]);
var baseUrl = $"http://127.0.0.1:{port}/";

object? Entry(string pattern)
{
    var file = Directory.GetFiles(folder, pattern).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
    if (file is null) return null;
    using var stream = File.OpenRead(file);
    return new { url = baseUrl + Uri.EscapeDataString(Path.GetFileName(file)), sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)) };
}
var manifest = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
{
    min_vmware_version = "26.0",
    vmware_installer = Entry("*.exe"),
    ova = Entry("*.ova"),
}, new JsonSerializerOptions { WriteIndented = true }));

using var listener = new HttpListener();
listener.Prefixes.Add(baseUrl);
listener.Start();
Console.WriteLine($"Serving {folder} on {baseUrl} (manifest: {baseUrl}manifest.json)");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        try { await ServeAsync(context); }
        catch (Exception ex) { Console.Error.WriteLine($"{context.Request.Url}: {ex.Message}"); }
        finally { context.Response.Close(); }
    });
}

async Task ServeAsync(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    var name = Uri.UnescapeDataString(request.Url!.AbsolutePath.TrimStart('/'));
    Console.WriteLine($"{request.HttpMethod} /{name} {request.Headers["Range"]}");
    if (name == "manifest.json")
    {
        response.ContentType = "application/json";
        response.ContentLength64 = manifest.Length;
        await response.OutputStream.WriteAsync(manifest);
        return;
    }
    // Only plain names of files directly in the folder are served.
    var path = Path.Combine(folder, name);
    if (name.Length == 0 || name != Path.GetFileName(name) || !File.Exists(path))
    {
        response.StatusCode = 404;
        return;
    }

    var info = new FileInfo(path);
    long length = info.Length, from = 0, to = length - 1;
    response.ContentType = "application/octet-stream";
    response.AddHeader("ETag", $"\"{length:x}-{info.LastWriteTimeUtc.Ticks:x}\"");
    response.AddHeader("Accept-Ranges", "bytes");
    var range = request.Headers["Range"];
    if (range is not null)
    {
        // Accepts "bytes=a-b", "bytes=a-" and "bytes=-n"; anything else or past the end is 416.
        var parts = range.StartsWith("bytes=") ? range[6..].Split('-') : [];
        var ok = parts.Length == 2 && (parts[0].Length > 0 || parts[1].Length > 0);
        if (ok && parts[0].Length == 0)
        {
            ok = long.TryParse(parts[1], out var suffix) && suffix > 0;
            from = Math.Max(0, length - suffix);
        }
        else if (ok)
        {
            ok = long.TryParse(parts[0], out from) && (parts[1].Length == 0 || long.TryParse(parts[1], out to));
            to = parts[1].Length == 0 ? length - 1 : Math.Min(to, length - 1);
        }
        if (!ok || from >= length || from > to)
        {
            response.StatusCode = 416;
            response.AddHeader("Content-Range", $"bytes */{length}");
            return;
        }
        response.StatusCode = 206;
        response.AddHeader("Content-Range", $"bytes {from}-{to}/{length}");
    }
    response.ContentLength64 = length == 0 ? 0 : to - from + 1;
    if (request.HttpMethod == "HEAD" || length == 0) return;

    await using var file = File.OpenRead(path);
    file.Position = from;
    var buffer = new byte[81920];
    for (var left = to - from + 1; left > 0;)
    {
        var read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
        if (read == 0) break;
        await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
        left -= read;
    }
}
