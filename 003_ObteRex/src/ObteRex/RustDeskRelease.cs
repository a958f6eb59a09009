using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObteRex;

/// <summary>
/// The latest RustDesk release on GitHub: finds the 64-bit Windows installer and downloads
/// it, checking the file against the SHA-256 digest GitHub publishes for it.
/// </summary>
internal static class RustDeskRelease
{
    private const string _latestUrl = "https://api.github.com/repos/rustdesk/rustdesk/releases/latest";
    private static readonly Regex _installerName = new(@"^rustdesk-(\d+(?:\.\d+)*)-x86_64\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static HttpClient createHttpClient()
    {
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(120) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ObteRex/" + UpdateGuard.version);
        return http;
    }

    public static async Task<RustDeskAsset> getLatestAsync(HttpClient http, CancellationToken token)
    {
        string json;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, _latestUrl);
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            using HttpResponseMessage response = await http.SendAsync(request, token);
            if (!response.IsSuccessStatusCode) throw new RustDeskReleaseException(RustDeskReleaseFailure.Unreachable, $"status={(int)response.StatusCode}");
            json = await response.Content.ReadAsStringAsync(token);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !token.IsCancellationRequested)
        {
            throw new RustDeskReleaseException(RustDeskReleaseFailure.Unreachable, ex.Message);
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            foreach (JsonElement asset in document.RootElement.GetProperty("assets").EnumerateArray())
            {
                string name = asset.GetProperty("name").GetString() ?? "";
                Match match = _installerName.Match(name);
                if (!match.Success) continue;

                // GitHub states the digest as "sha256:<hex>".
                string digest = asset.TryGetProperty("digest", out JsonElement value) ? value.GetString() ?? "" : "";
                if (!digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase) || digest.Length != 7 + 64)
                {
                    throw new RustDeskReleaseException(RustDeskReleaseFailure.InvalidResponse, "no digest");
                }

                return new RustDeskAsset
                {
                    name = name,
                    version = match.Groups[1].Value,
                    url = asset.GetProperty("browser_download_url").GetString() ?? "",
                    size = asset.GetProperty("size").GetInt64(),
                    sha256 = digest[7..].ToLowerInvariant(),
                };
            }
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new RustDeskReleaseException(RustDeskReleaseFailure.InvalidResponse, ex.Message);
        }

        throw new RustDeskReleaseException(RustDeskReleaseFailure.InvalidResponse, "no installer");
    }

    /// <summary>
    /// Downloads to <paramref name="path"/>, reporting (read, total) bytes. A file that does not
    /// match the published size and digest is deleted.
    /// </summary>
    public static async Task downloadAsync(HttpClient http, RustDeskAsset asset, string path,
        IProgress<(long Read, long Total)> progress, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string sha256;
        long read = 0;
        try
        {
            using HttpResponseMessage response = await http.GetAsync(asset.url, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode) throw new RustDeskReleaseException(RustDeskReleaseFailure.Unreachable, $"status={(int)response.StatusCode}");

            await using Stream body = await response.Content.ReadAsStreamAsync(token);
            await using FileStream file = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[81920];
            int count;
            while ((count = await body.ReadAsync(buffer, token)) > 0)
            {
                hash.AppendData(buffer, 0, count);
                await file.WriteAsync(buffer.AsMemory(0, count), token);
                read += count;
                progress.Report((read, asset.size));
            }
            sha256 = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !token.IsCancellationRequested)
        {
            deleteQuietly(path);
            throw new RustDeskReleaseException(RustDeskReleaseFailure.Unreachable, ex.Message);
        }
        catch (OperationCanceledException)
        {
            deleteQuietly(path);
            throw;
        }

        if (read != asset.size || sha256 != asset.sha256)
        {
            deleteQuietly(path);
            throw new RustDeskReleaseException(RustDeskReleaseFailure.InvalidDownload, $"size={read}, sha256={sha256}");
        }
    }

    private static void deleteQuietly(string path)
    {
        try { File.Delete(path); }
        catch (Exception) { }
    }
}

internal sealed class RustDeskAsset
{
    public string name { get; init; } = "";
    public string version { get; init; } = "";
    public string url { get; init; } = "";
    public long size { get; init; }
    /// <summary>Lowercase hex.</summary>
    public string sha256 { get; init; } = "";
}

internal enum RustDeskReleaseFailure
{
    Unreachable,
    InvalidResponse,
    /// <summary>The file does not match the published size or digest.</summary>
    InvalidDownload,
}

internal sealed class RustDeskReleaseException : Exception
{
    public RustDeskReleaseFailure failure { get; }
    public RustDeskReleaseException(RustDeskReleaseFailure failure, string detail) : base($"{failure}: {detail}") { this.failure = failure; }
}
