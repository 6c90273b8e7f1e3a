extern alias backend;

using backend::ZalsaZa.Backend;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ZalsaZa.Launcher.Tests;

/// <summary>
/// Starts the API stand-in from stubs/Backend in-process on a free loopback port.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string ApiBaseUrl { get; private set; } = string.Empty;

    public string ClientLogFile { get; } = Path.Combine(Path.GetTempPath(), $"zalsaza-client-logs-{Guid.NewGuid():N}.txt");

    public async Task InitializeAsync()
    {
        _app = BackendApp.Build(["--urls", "http://127.0.0.1:0", "--ClientLogFile", ClientLogFile]);
        await _app.StartAsync();
        ApiBaseUrl = _app.Urls.First() + "/api";
    }

    public async Task DisposeAsync()
    {
        await _app!.DisposeAsync();
        File.Delete(ClientLogFile);
    }

    /// <summary>
    /// Reads a file that another writer may still hold open.
    /// </summary>
    public static string ReadShared(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
