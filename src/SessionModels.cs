/*
 * Records describe a runtime manifest, listing downloadable packages with hash, size and install
 * folder, and a generic wrapper holds either an API call's value or its error message.
 */
namespace ZalsaZa.Launcher;

public sealed record RuntimeManifestResponse(
    string ApplicationCode,
    string ApplicationVersion,
    string EntryExecutable,
    IReadOnlyList<RuntimePackageDownloadItem> Downloads,
    IReadOnlyList<string> GrantedPackageCodes,
    DateTimeOffset GeneratedAtUtc);

public sealed record RuntimePackageDownloadItem(
    string Code,
    string Name,
    string Category,
    string Version,
    string DownloadUrl,
    string FileName,
    string Sha256,
    long FileSizeBytes,
    bool Required,
    string InstallSubdirectory);

public sealed class ApiCallResult<T>
{
    public bool Success { get; init; }
    public T? Value { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;

    public static ApiCallResult<T> FromSuccess(T value) => new() { Success = true, Value = value };
    /// <summary>
    /// Value keeps its default here, so callers must check Success before reading Value.
    /// </summary>
    public static ApiCallResult<T> FromError(string error) => new() { Success = false, ErrorMessage = error };
}
