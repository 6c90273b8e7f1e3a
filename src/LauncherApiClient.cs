/*
 * Wraps the launcher's HTTP calls to a backend API: login, logout, device check and registration,
 * and runtime manifest retrieval, plus file download, SHA-256 verification and zip extraction. The
 * JSON endpoints go through PostAsync or GetAsync, which attach a bearer token and pass the
 * response to ReadResponseAsync, so network and HTTP failures come back as an ApiCallResult error
 * rather than an exception. The token returned by login is passed back into each later call,
 * because the client keeps no session state beyond its HttpClient and base URL. Download, hash
 * check and extraction are separate static or instance steps that the caller runs in order.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ZalsaZa.Launcher;

public sealed class LauncherApiClient
{
    /// <summary>
    /// Shared by every request of this instance, so connections are reused; the five-minute timeout
    /// is generous to allow for slow endpoints and downloads.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5),
    };

    /// <summary>
    /// Used only when reading responses; request bodies are serialized separately by
    /// JsonContent.Create in PostAsync.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
    };

    public LauncherApiClient(string apiBaseUrl)
    {
        // Trailing slashes are stripped so that paths starting with "/" can be appended directly,
        // e.g. " base/ " becomes "base" and "/health" then yields "base/health" with no double
        // slash.
        ApiBaseUrl = apiBaseUrl.Trim().TrimEnd('/');
    }

    public string ApiBaseUrl { get; }

    public async Task<bool> PingAsync(CancellationToken cancellationToken = default)
    {
        // Any exception, including cancellation or timeout, is reported as false, so callers
        // cannot tell an unreachable server from a cancelled ping.
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                $"{ApiBaseUrl}/health",
                cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sent without a bearer token; the request adds the assembly-derived client version and the
    /// fixed client type "launcher".
    /// </summary>
    public Task<ApiCallResult<LoginResponse>> LoginAsync(
        string login,
        string password,
        DeviceFingerprintPayload fingerprint,
        CancellationToken cancellationToken = default)
        => PostAsync<LoginRequest, LoginResponse>(
            "/auth/login",
            new LoginRequest(login, password, ResolveClientVersion(), "launcher", fingerprint),
            null,
            cancellationToken);

    public Task<ApiCallResult<DeviceCheckResponse>> CheckDeviceAsync(
        string token,
        DeviceFingerprintPayload fingerprint,
        CancellationToken cancellationToken = default)
        => PostAsync<DeviceCheckRequest, DeviceCheckResponse>(
            "/devices/check",
            new DeviceCheckRequest(fingerprint),
            token,
            cancellationToken);

    public Task<ApiCallResult<DeviceRegistrationResponse>> RegisterDeviceAsync(
        string token,
        string displayName,
        DeviceFingerprintPayload fingerprint,
        CancellationToken cancellationToken = default)
        => PostAsync<DeviceRegistrationRequest, DeviceRegistrationResponse>(
            "/devices/register",
            new DeviceRegistrationRequest(displayName, fingerprint),
            token,
            cancellationToken);

    public Task<ApiCallResult<RuntimeManifestResponse>> GetRuntimeManifestAsync(
        string token,
        CancellationToken cancellationToken = default)
        => GetAsync<RuntimeManifestResponse>("/runtime/manifest", token, cancellationToken);

    /// <summary>
    /// Best effort: both exceptions and non-success status codes are ignored, so logout never
    /// throws and never reports failure.
    /// </summary>
    public async Task LogoutAsync(string token, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}/auth/logout");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage _ = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Streams the body straight to disk in 80 KB chunks rather than buffering it;
    /// ResponseHeadersRead lets copying begin once headers arrive. Returns the same targetPath it
    /// was given.
    /// </summary>
    public async Task<string> DownloadFileAsync(
        string url,
        string targetPath,
        string? bearerToken,
        IProgress<double>? progress,
        CancellationToken cancellationToken = default)
    {
        // Creates the parent folder so that File.Create below can open the target.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrWhiteSpace(bearerToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        }

        using HttpResponseMessage response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // Unlike the JSON calls, an HTTP error status here throws to the caller instead of
        // becoming an error result.
        response.EnsureSuccessStatusCode();

        long? total = response.Content.Headers.ContentLength;
        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create truncates any existing file at the path, so an earlier download there is
        // replaced.
        await using FileStream output = File.Create(targetPath);

        byte[] buffer = new byte[81920];
        long received = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }

            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            // Fractions are reported only when Content-Length is known and positive, e.g. 40,960
            // of 163,840 bytes reports 0.25; without a length only the final 1 is reported.
            if (total is > 0)
            {
                progress?.Report(received / (double)total.Value);
            }
        }

        progress?.Report(1);
        return targetPath;
    }

    /// <summary>
    /// A blank expected hash skips the check entirely; otherwise the uppercase hex digest is
    /// compared case-insensitively and a mismatch throws InvalidOperationException naming the file.
    /// </summary>
    public static void VerifySha256(string filePath, string expectedHash)
    {
        if (string.IsNullOrWhiteSpace(expectedHash))
        {
            return;
        }

        using FileStream stream = File.OpenRead(filePath);
        string actual = Convert.ToHexString(SHA256.HashData(stream));
        if (!actual.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Hash mismatch for {Path.GetFileName(filePath)}.");
        }
    }

    /// <summary>
    /// The destination is deleted recursively first, so no files from an earlier extraction remain
    /// alongside the new contents.
    /// </summary>
    public static void ExtractZipToDirectory(string zipPath, string destinationDirectory)
    {
        if (Directory.Exists(destinationDirectory))
        {
            Directory.Delete(destinationDirectory, true);
        }

        Directory.CreateDirectory(destinationDirectory);
        ZipFile.ExtractToDirectory(zipPath, destinationDirectory, true);
    }

    /// <summary>
    /// Always sends the Authorization header, unlike PostAsync, which omits it for a blank token;
    /// any exception becomes an error result carrying its message.
    /// </summary>
    private async Task<ApiCallResult<TResponse>> GetAsync<TResponse>(
        string path,
        string token,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{ApiBaseUrl}{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
            return await ReadResponseAsync<TResponse>(response, cancellationToken);
        }
        catch (Exception exception)
        {
            return ApiCallResult<TResponse>.FromError(exception.Message);
        }
    }

    private async Task<ApiCallResult<TResponse>> PostAsync<TRequest, TResponse>(
        string path,
        TRequest payload,
        string? token,
        CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiBaseUrl}{path}")
            {
                Content = JsonContent.Create(payload)
            };
            // Login passes null here, so its request goes out with no Authorization header.
            if (!string.IsNullOrWhiteSpace(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            using HttpResponseMessage response = await _httpClient.SendAsync(request, cancellationToken);
            return await ReadResponseAsync<TResponse>(response, cancellationToken);
        }
        catch (Exception exception)
        {
            return ApiCallResult<TResponse>.FromError(exception.Message);
        }
    }

    /// <summary>
    /// A success status is deserialized with the case-insensitive options; a JSON null body yields
    /// an error result. A malformed success body throws and is turned into an error by the calling
    /// GetAsync or PostAsync.
    /// </summary>
    private async Task<ApiCallResult<TResponse>> ReadResponseAsync<TResponse>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            TResponse? parsed = await response.Content.ReadFromJsonAsync<TResponse>(_jsonOptions, cancellationToken);
            return parsed is null
                ? ApiCallResult<TResponse>.FromError("Serwer zwrocil pusty payload.")
                : ApiCallResult<TResponse>.FromSuccess(parsed);
        }

        // For error statuses the body is read as text and reduced to a message by ReadError.
        string raw = await response.Content.ReadAsStringAsync(cancellationToken);
        string message = ReadError(raw);
        return ApiCallResult<TResponse>.FromError(message);
    }

    /// <summary>
    /// A blank body gives a generic message; a JSON object with a string "error" property gives
    /// that string; anything else returns the raw body. A non-object root or a non-string "error"
    /// value throws inside the try and also falls back to the raw body.
    /// </summary>
    private static string ReadError(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "Nieznany blad API.";
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            if (document.RootElement.TryGetProperty("error", out JsonElement errorElement))
            {
                return errorElement.GetString() ?? raw;
            }
        }
        catch
        {
        }

        return raw;
    }

    private static string ResolveClientVersion()
        => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
}
