using Xunit;

namespace ZalsaZa.Launcher.Tests;

public sealed class LauncherLogServiceTests : IClassFixture<BackendFixture>
{
    private readonly BackendFixture _backend;

    public LauncherLogServiceTests(BackendFixture backend)
    {
        _backend = backend;
    }

    [Fact]
    public async Task AppendInfoWritesOneLineAndUploadsTheBatch()
    {
        var log = new LauncherLogService { UserLogin = "jan.kowalski", SessionId = Guid.NewGuid().ToString() };

        // The CR LF pair must turn into a single space.
        log.AppendInfo("pierwsza linia\r\ndruga linia", _backend.ApiBaseUrl);

        Assert.Contains("pierwsza linia druga linia", BackendFixture.ReadShared(log.LogFilePath));
        // The batch leaves after the service's 1.2 s wait.
        var expected = $"login=jan.kowalski session={log.SessionId} installation={log.InstallationId}";
        // Poll every 100 ms for up to 10 s; File.Exists is needed because the stub creates its log
        // file only on the first append.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline
            && !(File.Exists(_backend.ClientLogFile) && BackendFixture.ReadShared(_backend.ClientLogFile).Contains(expected)))
        {
            await Task.Delay(100);
        }

        Assert.Contains(expected, BackendFixture.ReadShared(_backend.ClientLogFile));
    }
}
