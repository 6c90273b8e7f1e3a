// Stand-in for the launcher's central API, which is not part of this project. It answers only the
// calls ZalsaZa.Launcher makes: users, the application and its packages come from appsettings.json,
// sessions and registered devices live in memory, and each package folder is zipped at start.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using ZalsaZa.Launcher;

namespace ZalsaZa.Backend;

/// <summary>
/// Build reads BackendSettings and maps handlers under /api that all close over the same local
/// dictionaries: zipped packages by code, sessions by bearer token and one registered device per
/// login, so a device registered under one session is still known at that user's next login. Each
/// guarded route gets its session through Authorize, which gives null for a missing scheme, an
/// unknown token or an expired session, and the handler then answers 401.
/// </summary>
public static class BackendApp
{
    /// <summary>
    /// Builds the app from command-line style args (e.g. --urls, --ClientLogFile); Program runs it,
    /// and a test can start it in-process.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var app = builder.Build();
        var settings = app.Configuration.Get<BackendSettings>()
            ?? throw new InvalidOperationException("Brak ustawien stand-inu w appsettings.json.");
        var contentRoot = app.Environment.ContentRootPath;
        var packages = settings.Packages.ToDictionary(
            x => x.Code,
            x => ZipPackage(x, contentRoot),
            StringComparer.OrdinalIgnoreCase);
        var userIds = settings.Users.ToDictionary(x => x.Login, _ => Guid.NewGuid(), StringComparer.OrdinalIgnoreCase);
        var sessions = new ConcurrentDictionary<string, Session>();
        var devices = new ConcurrentDictionary<string, RegisteredDevice>(StringComparer.OrdinalIgnoreCase);
        var clientLogFile = Path.Combine(contentRoot, settings.ClientLogFile);
        var clientLogGate = new object();
        app.Logger.LogInformation("Client logs are appended to {ClientLogFile}.", clientLogFile);

        Session? Authorize(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                && sessions.TryGetValue(header["Bearer ".Length..].Trim(), out var session)
                && session.ExpiresAt > DateTimeOffset.UtcNow
                    ? session
                    : null;
        }

        var api = app.MapGroup("/api");
        api.MapGet("/health", () => Results.Ok());

        api.MapPost("/auth/login", (LoginRequest request) =>
        {
            var user = settings.Users.FirstOrDefault(x => string.Equals(x.Login, request.Login, StringComparison.OrdinalIgnoreCase));
            if (user is null || user.Password != request.Password)
            {
                return Error(StatusCodes.Status401Unauthorized, "Nieprawidlowy login lub haslo.");
            }

            var session = new Session(
                Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
                user,
                Guid.NewGuid(),
                DateTimeOffset.UtcNow.AddHours(8));
            sessions[session.Token] = session;
            var registered = devices.TryGetValue(user.Login, out var device)
                && device.FingerprintHash == request.Device?.PrimaryFingerprintHash;
            return Results.Ok(new LoginResponse(
                userIds[user.Login],
                user.Login,
                user.DisplayName,
                user.Role,
                session.Token,
                session.ExpiresAt,
                session.SessionId,
                user.RequiresHardwareBinding,
                user.RequiresHardwareBinding && !registered,
                user.Packages));
        });

        api.MapPost("/devices/check", (DeviceCheckRequest request, HttpRequest http) =>
        {
            if (Authorize(http) is not { } session)
            {
                return Unauthorized();
            }

            if (!devices.TryGetValue(session.User.Login, out var device))
            {
                return Results.Ok(new DeviceCheckResponse(true, false, null, "Brak zarejestrowanego urzadzenia."));
            }

            var matched = device.FingerprintHash == request.Fingerprint?.PrimaryFingerprintHash;
            return Results.Ok(matched
                ? new DeviceCheckResponse(true, true, device.DeviceId, "Urzadzenie rozpoznane.")
                : new DeviceCheckResponse(false, false, null, "Konto jest powiazane z innym urzadzeniem."));
        });

        api.MapPost("/devices/register", (DeviceRegistrationRequest request, HttpRequest http) =>
        {
            if (Authorize(http) is not { } session)
            {
                return Unauthorized();
            }

            var hash = request.Fingerprint?.PrimaryFingerprintHash;
            if (string.IsNullOrWhiteSpace(hash))
            {
                return Error(StatusCodes.Status400BadRequest, "Brak odcisku urzadzenia.");
            }

            devices.TryGetValue(session.User.Login, out var previous);
            var device = previous?.FingerprintHash == hash ? previous : new RegisteredDevice(Guid.NewGuid(), hash);
            devices[session.User.Login] = device;
            return Results.Ok(new DeviceRegistrationResponse(
                device.DeviceId,
                "active",
                "self-service",
                previous is not null && previous != device));
        });

        api.MapGet("/runtime/manifest", (HttpRequest http) =>
        {
            if (Authorize(http) is not { } session)
            {
                return Unauthorized();
            }

            var downloadBase = $"{http.Scheme}://{http.Host}{http.PathBase}/api/runtime/packages/";
            var downloads = session.User.Packages
                .Where(packages.ContainsKey)
                .Select(code => packages[code])
                .Select(x => new RuntimePackageDownloadItem(
                    x.Settings.Code,
                    x.Settings.Name,
                    x.Settings.Category,
                    x.Settings.Version,
                    downloadBase + Uri.EscapeDataString(x.Settings.Code),
                    x.FileName,
                    x.Sha256,
                    x.Bytes.LongLength,
                    x.Settings.Required,
                    x.Settings.InstallSubdirectory))
                .ToList();
            return Results.Ok(new RuntimeManifestResponse(
                settings.Application.Code,
                settings.Application.Version,
                settings.Application.EntryExecutable,
                downloads,
                session.User.Packages,
                DateTimeOffset.UtcNow));
        });

        api.MapGet("/runtime/packages/{code}", (string code, HttpRequest http) =>
        {
            if (Authorize(http) is not { } session)
            {
                return Unauthorized();
            }

            return session.User.Packages.Contains(code, StringComparer.OrdinalIgnoreCase)
                && packages.TryGetValue(code, out var package)
                    ? Results.File(package.Bytes, "application/zip", package.FileName)
                    : Error(StatusCodes.Status404NotFound, "Nie znaleziono paczki.");
        });

        api.MapPost("/auth/logout", (HttpRequest http) =>
        {
            if (Authorize(http) is not { } session)
            {
                return Unauthorized();
            }

            sessions.TryRemove(session.Token, out _);
            return Results.NoContent();
        });

        api.MapPost("/client-logs/ingest", (ClientLogBatch batch) =>
        {
            var lines = (batch.Entries ?? [])
                .Select(x => $"{x.Timestamp:O} [{x.Level}] {batch.AppCode} {batch.AppVersion} machine={batch.MachineName} "
                    + $"login={batch.UserLogin} session={batch.SessionId} installation={batch.InstallationId} | {x.Message}")
                .ToList();
            lock (clientLogGate)
            {
                File.AppendAllLines(clientLogFile, lines);
            }

            lines.ForEach(Console.WriteLine);
            return Results.Ok(new { received = lines.Count });
        });

        return app;
    }

    private static IResult Error(int statusCode, string message)
        => Results.Json(new { error = message }, statusCode: statusCode);

    private static IResult Unauthorized()
        => Error(StatusCodes.Status401Unauthorized, "Brak waznej sesji. Zaloguj sie ponownie.");

    private static PackageZip ZipPackage(PackageSettings package, string contentRoot)
    {
        using var stream = new MemoryStream();
        ZipFile.CreateFromDirectory(Path.Combine(contentRoot, package.Folder), stream);
        var bytes = stream.ToArray();
        return new PackageZip(
            package,
            $"{package.Code}-{package.Version}.zip",
            bytes,
            Convert.ToHexString(SHA256.HashData(bytes)));
    }

    private sealed record Session(string Token, UserSettings User, Guid SessionId, DateTimeOffset ExpiresAt);

    private sealed record RegisteredDevice(Guid DeviceId, string FingerprintHash);

    private sealed record PackageZip(PackageSettings Settings, string FileName, byte[] Bytes, string Sha256);

    private sealed record ClientLogBatch(
        string? AppCode,
        string? AppVersion,
        string? MachineName,
        string? UserLogin,
        string? SessionId,
        string? InstallationId,
        IReadOnlyList<ClientLogEntry>? Entries);

    private sealed record ClientLogEntry(DateTimeOffset Timestamp, string? Level, string? Message);
}

public sealed record BackendSettings(
    string ClientLogFile,
    ApplicationSettings Application,
    PackageSettings[] Packages,
    UserSettings[] Users);

public sealed record ApplicationSettings(string Code, string Version, string EntryExecutable);

public sealed record PackageSettings(
    string Code,
    string Name,
    string Category,
    string Version,
    string Folder,
    string InstallSubdirectory,
    bool Required);

public sealed record UserSettings(
    string Login,
    string Password,
    string DisplayName,
    string Role,
    bool RequiresHardwareBinding,
    string[] Packages);
