using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZalsaZa.Launcher.Tests;

public sealed class LauncherApiClientTests : IClassFixture<BackendFixture>
{
    private readonly LauncherApiClient _client;

    public LauncherApiClientTests(BackendFixture backend)
    {
        _client = new LauncherApiClient(backend.ApiBaseUrl);
    }

    [Fact]
    public async Task SignInRegistersTheDeviceInstallsEveryPackageAndSignsOut()
    {
        // Same order as MainWindow.SignInAndLaunchAsync.
        var fingerprintService = new LauncherDeviceFingerprintService();
        // The hash must be 64 upper-case hex digits and the same on every capture, because the
        // stub compares it as an exact string, so a changing hash would make the second login
        // below ask for registration again.
        var fingerprint = fingerprintService.Capture();
        Assert.Matches("^[0-9A-F]{64}$", fingerprint.PrimaryFingerprintHash);
        Assert.Equal(fingerprint.PrimaryFingerprintHash, fingerprintService.Capture().PrimaryFingerprintHash);

        var login = (await _client.LoginAsync("jan.kowalski", "Haslo123!", fingerprint)).Value!;
        Assert.True(login.RequiresHardwareBinding);
        Assert.True(login.RequiresDeviceRegistration);
        // With no device stored for the login, the stub answers 200 with the first flag true, so
        // the check passes before registration.
        Assert.True((await _client.CheckDeviceAsync(login.AccessToken, fingerprint)).Success);
        var registration = await _client.RegisterDeviceAsync(login.AccessToken, fingerprintService.BuildDeviceDisplayName(), fingerprint);
        Assert.True(registration.Success);
        var manifest = (await _client.GetRuntimeManifestAsync(login.AccessToken)).Value!;
        // The stub lists only the user's package codes that it has zipped, so this count depends
        // on the account and packages in its settings.
        Assert.Equal(2, manifest.Downloads.Count);

        var root = Directory.CreateTempSubdirectory("zalsaza-install-").FullName;
        foreach (var item in manifest.Downloads)
        {
            var progress = new RecordedProgress();
            var zip = await _client.DownloadFileAsync(item.DownloadUrl, Path.Combine(root, "downloads", item.FileName), login.AccessToken, progress);
            // RecordedProgress stores reports synchronously, so the last entry is already present
            // when the download returns and must be exactly 1.
            Assert.Equal(1d, progress[^1]);
            LauncherApiClient.VerifySha256(zip, item.Sha256);
            LauncherApiClient.ExtractZipToDirectory(zip, Path.Combine(root, "installed", item.InstallSubdirectory));
        }

        // The entry executable is looked for under installed/app, so one package's
        // InstallSubdirectory must be app.
        Assert.True(File.Exists(Path.Combine(root, "installed", "app", manifest.EntryExecutable)));
        Directory.Delete(root, true);

        await _client.LogoutAsync(login.AccessToken);
        // Logout removes the token from the stub's sessions, so the same token now gets 401 and
        // the call fails.
        Assert.False((await _client.GetRuntimeManifestAsync(login.AccessToken)).Success);
        var again = (await _client.LoginAsync("jan.kowalski", "Haslo123!", fingerprint)).Value!;
        // The stub keeps the registered device per login and the fingerprint hash is unchanged, so
        // a fresh session needs no new registration.
        Assert.False(again.RequiresDeviceRegistration);
    }

    [Fact]
    public async Task WrongPasswordFailsWithTheServersErrorText()
    {
        var result = await _client.LoginAsync("jan.kowalski", "zle-haslo", new LauncherDeviceFingerprintService().Capture());

        Assert.False(result.Success);
        // The stub sends this text as the error field of its 401 JSON body, and the client must
        // pass it through unchanged.
        Assert.Equal("Nieprawidlowy login lub haslo.", result.ErrorMessage);
    }

    [Fact]
    public async Task ClosedPortFailsInsteadOfThrowing()
    {
        // Port 0 makes the OS pick a free port; the listener is stopped at once, which leaves a
        // port that nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var closed = new LauncherApiClient($"http://127.0.0.1:{port}/api");

        // The live client must ping first, so a false from the closed client can be blamed on the
        // port and not on PingAsync.
        Assert.True(await _client.PingAsync());
        Assert.False(await closed.PingAsync());
        var result = await closed.LoginAsync("jan.kowalski", "Haslo123!", new LauncherDeviceFingerprintService().Capture());
        Assert.False(result.Success);
        Assert.NotEmpty(result.ErrorMessage);
    }

    [Fact]
    public void VerifySha256ThrowsOnMismatchAndSkipsAnEmptyHash()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "paczka");

        // An empty expected hash must return without throwing; the mismatch on the next line must
        // throw.
        LauncherApiClient.VerifySha256(file, string.Empty);
        Assert.Throws<InvalidOperationException>(() => LauncherApiClient.VerifySha256(file, new string('0', 64)));
        File.Delete(file);
    }

    [Fact]
    public void ExtractZipToDirectoryReplacesWhatTheTargetHeld()
    {
        var root = Directory.CreateTempSubdirectory("zalsaza-extract-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
        File.WriteAllText(Path.Combine(source, "nowy.txt"), "nowy");
        var zip = Path.Combine(root, "paczka.zip");
        ZipFile.CreateFromDirectory(source, zip);
        var target = Directory.CreateDirectory(Path.Combine(root, "target")).FullName;
        // stary.txt exists only in the target, so the assert below passes only if extraction
        // empties the target instead of merging into it.
        File.WriteAllText(Path.Combine(target, "stary.txt"), "stary");

        LauncherApiClient.ExtractZipToDirectory(zip, target);

        Assert.Equal(["nowy.txt"], Directory.GetFiles(target).Select(Path.GetFileName));
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Records each report at once; Progress&lt;T&gt; would post them later.
    /// </summary>
    private sealed class RecordedProgress : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }
}
