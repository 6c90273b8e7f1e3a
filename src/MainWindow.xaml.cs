using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;

namespace ZalsaZa.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Built in the constructor from the base URL read out of appsettings.json, and every backend
    /// call in the sign-in flow goes through this one instance.
    /// </summary>
    private readonly LauncherApiClient _apiClient;
    private readonly LauncherDeviceFingerprintService _fingerprintService = new();
    /// <summary>
    /// Captured once at construction and reused for login, the device check and registration, so
    /// all three calls send the same fingerprint payload.
    /// </summary>
    private readonly DeviceFingerprintPayload _fingerprint;
    private readonly LauncherLogService _logService = new();
    /// <summary>
    /// Bound as the list box's ItemsSource in the constructor; BindDownloads refills this same
    /// instance in place, so the binding never has to be reassigned.
    /// </summary>
    private readonly ObservableCollection<DownloadListItem> _downloads = new();
    /// <summary>
    /// Guards against re-entry: both the button click and the Enter key start SignInAndLaunchAsync,
    /// and this flag makes a second start return at once while one is still running.
    /// </summary>
    private bool _isBusy;

    public MainWindow()
    {
        InitializeComponent();

        // The settings file is looked up next to the executable, not in the current working
        // directory.
        var baseUrl = ReadApiBaseUrl(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        _apiClient = new LauncherApiClient(baseUrl);
        _fingerprint = _fingerprintService.Capture();
        // Set before the first AppendInfo, so the initialization log entry already carries the
        // device hash.
        _logService.DeviceFingerprintHash = _fingerprint.PrimaryFingerprintHash;

        ApiBaseUrlTextBlock.Text = baseUrl;
        DeviceSummaryTextBlock.Text = _fingerprint.RawEnvironmentSummary ?? "Brak dodatkowych informacji o srodowisku.";
        DownloadsListBox.ItemsSource = _downloads;
        _logService.AppendInfo($"Installer initialized. ApiBaseUrl={baseUrl}", baseUrl);

        // The health check runs on Loaded because PingAsync has to be awaited and a constructor
        // cannot await.
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Sprawdzam dostep do backendu...";
        var ping = await _apiClient.PingAsync();
        _logService.AppendInfo($"Installer health-check result: {(ping ? "ok" : "failed")}.", _apiClient.ApiBaseUrl);
        // A failed ping only changes the status text; the sign-in controls stay enabled either
        // way.
        StatusTextBlock.Text = ping
            ? "Backend odpowiada. Instalator jest gotowy."
            : "Backend nie odpowiedzial na health-check, ale nadal mozemy sprobowac logowania.";
    }

    private async void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        await SignInAndLaunchAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }

        // Marking the key as handled stops the Enter press from travelling further before sign-in
        // starts.
        e.Handled = true;
        await SignInAndLaunchAsync();
    }

    /// <summary>
    /// Runs the install flow in a fixed order: login, an optional device check and registration,
    /// the manifest, then download, verify and extract for each package, the desktop shortcut,
    /// starting the process, logout and closing the window. Each failure shows an error and returns
    /// early, and the finally block re-enables the form on every exit.
    /// </summary>
    private async Task SignInAndLaunchAsync()
    {
        if (_isBusy)
        {
            return;
        }

        // Only the login is trimmed; the password is used exactly as typed, although a password
        // made only of whitespace is rejected just below.
        var login = LoginTextBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            StatusTextBlock.Text = "Uzupelnij login i haslo.";
            return;
        }

        // Set before the first await, so a click or Enter press that arrives while a call is
        // pending hits the guard.
        _isBusy = true;
        ToggleUi(false);

        try
        {
            StatusTextBlock.Text = "Logowanie w toku...";
            _logService.AppendInfo($"Installer sign-in started for '{login}'.", _apiClient.ApiBaseUrl);
            var loginResult = await _apiClient.LoginAsync(login, password, _fingerprint);
            if (!loginResult.Success || loginResult.Value is null)
            {
                _logService.AppendInfo($"Installer login failed for '{login}': {loginResult.ErrorMessage}", _apiClient.ApiBaseUrl);
                ShowError(loginResult.ErrorMessage);
                return;
            }

            var loginResponse = loginResult.Value;
            // The session details are copied into the log service so that later log entries can be
            // tied to this user and session.
            _logService.AccessToken = loginResponse.AccessToken;
            _logService.UserLogin = loginResponse.Login;
            _logService.SessionId = loginResponse.SessionId.ToString();
            _logService.AppendInfo($"Installer login succeeded. SessionId={loginResponse.SessionId}", _apiClient.ApiBaseUrl);

            // Registration is nested inside the binding branch, so RequiresDeviceRegistration is
            // only honoured when RequiresHardwareBinding is also true.
            if (loginResponse.RequiresHardwareBinding)
            {
                StatusTextBlock.Text = "Weryfikacja urzadzenia...";
                var deviceCheck = await _apiClient.CheckDeviceAsync(loginResponse.AccessToken, _fingerprint);
                if (!deviceCheck.Success)
                {
                    _logService.AppendInfo($"Installer device verification failed: {deviceCheck.ErrorMessage}", _apiClient.ApiBaseUrl);
                    ShowError($"Nie udalo sie zweryfikowac urzadzenia: {deviceCheck.ErrorMessage}");
                    return;
                }

                if (loginResponse.RequiresDeviceRegistration)
                {
                    StatusTextBlock.Text = "Rejestracja urzadzenia...";
                    var registration = await _apiClient.RegisterDeviceAsync(
                        loginResponse.AccessToken,
                        _fingerprintService.BuildDeviceDisplayName(),
                        _fingerprint);

                    if (!registration.Success)
                    {
                        _logService.AppendInfo($"Installer device registration failed: {registration.ErrorMessage}", _apiClient.ApiBaseUrl);
                        ShowError($"Nie udalo sie zarejestrowac urzadzenia: {registration.ErrorMessage}");
                        return;
                    }
                }
            }

            StatusTextBlock.Text = "Pobieram manifest runtime...";
            var manifestResult = await _apiClient.GetRuntimeManifestAsync(loginResponse.AccessToken);
            if (!manifestResult.Success || manifestResult.Value is null)
            {
                _logService.AppendInfo($"Installer manifest download failed: {manifestResult.ErrorMessage}", _apiClient.ApiBaseUrl);
                ShowError($"Nie udalo sie pobrac manifestu: {manifestResult.ErrorMessage}");
                return;
            }

            var manifest = manifestResult.Value;
            _logService.AppendInfo($"Installer manifest received. Downloads={manifest.Downloads.Count} AppVersion={manifest.ApplicationVersion}", _apiClient.ApiBaseUrl);
            // The list is bound before the empty check, so an empty manifest still clears the
            // entries shown from an earlier attempt.
            BindDownloads(manifest);

            if (manifest.Downloads.Count == 0)
            {
                ShowError("Manifest nie zawiera zadnych paczek do pobrania.");
                return;
            }

            // Each ApplicationVersion gets its own install and download folder, e.g.
            // ...\ZalsaZa.Client\installed\<version>.
            var installationRoot = ResolveUnder(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZalsaZa.Client",
                    "installed"),
                manifest.ApplicationVersion);

            // Packages are processed one at a time in manifest order; an exception stops the
            // remaining ones and goes to the catch block, and packages already extracted stay on
            // disk.
            foreach (var item in manifest.Downloads)
            {
                StatusTextBlock.Text = $"Pobieranie: {item.Name}";
                ProgressLabelTextBlock.Text = $"{item.FileName} ({item.Version})";
                // ResolveUnder throws if the version or FileName would escape the downloads
                // folder, for example a FileName of "..\..\x.zip".
                var tempFile = ResolveUnder(
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ZalsaZa.Client",
                        "downloads"),
                    manifest.ApplicationVersion,
                    item.FileName);
                // A Progress created on the UI thread posts its callbacks back to that thread, so
                // the controls can be updated directly. Values run from 0 to 1: 0.42 sets the bar
                // to 42 and shows "42 %" in the label.
                var progress = new Progress<double>(value =>
                {
                    DownloadProgressBar.Value = value * 100d;
                    ProgressLabelTextBlock.Text = $"{item.FileName} - {value:P0}";
                });

                await _apiClient.DownloadFileAsync(item.DownloadUrl, tempFile, loginResponse.AccessToken, progress);
                // Extraction only runs after VerifySha256 has returned for the downloaded archive.
                LauncherApiClient.VerifySha256(tempFile, item.Sha256);
                // A null or empty InstallSubdirectory resolves to installationRoot itself, because
                // ResolveUnder turns a null part into an empty string.
                var targetDirectory = ResolveUnder(installationRoot, item.InstallSubdirectory);
                LauncherApiClient.ExtractZipToDirectory(tempFile, targetDirectory);
                _logService.AppendInfo($"Installer installed package '{item.Code}' to '{targetDirectory}'.", _apiClient.ApiBaseUrl);
            }

            // The entry executable is expected under the "app" folder of this version's root; if
            // no package extracted it there, the flow stops with an error before any shortcut is
            // written.
            var entryPath = ResolveUnder(Path.Combine(installationRoot, "app"), manifest.EntryExecutable);
            if (!File.Exists(entryPath))
            {
                ShowError($"Nie znaleziono glownego pliku aplikacji: {entryPath}");
                return;
            }

            CreateDesktopShortcut(entryPath);
            _logService.AppendInfo($"Installer desktop shortcut refreshed for '{entryPath}'.", _apiClient.ApiBaseUrl);

            StatusTextBlock.Text = "Uruchamiam glowna aplikacje...";
            _logService.AppendInfo($"Installer starting main application '{entryPath}'.", _apiClient.ApiBaseUrl);
            // The working directory is set to the executable's own folder, so the started app
            // resolves relative files from its install location.
            Process.Start(new ProcessStartInfo
            {
                FileName = entryPath,
                WorkingDirectory = Path.GetDirectoryName(entryPath)!,
                UseShellExecute = true
            });

            // Logout runs after the process has started; it is inside the try block, so an
            // exception here is reported and the window stays open.
            await _apiClient.LogoutAsync(loginResponse.AccessToken);
            Close();
        }
        catch (Exception ex)
        {
            // The full exception, including its stack trace, goes to the log, while the user sees
            // only the message.
            _logService.AppendInfo($"Installer fatal error: {ex}", _apiClient.ApiBaseUrl);
            ShowError(ex.Message);
        }
        finally
        {
            // Also runs on every early return, so the form is never left disabled.
            ToggleUi(true);
            _isBusy = false;
        }
    }

    private void BindDownloads(RuntimeManifestResponse manifest)
    {
        // Clearing first stops a repeated sign-in from duplicating the entries.
        _downloads.Clear();
        foreach (var item in manifest.Downloads)
        {
            _downloads.Add(new DownloadListItem(
                $"{item.Name} | {item.Version} | {item.Category}",
                item.Code));
        }
    }

    private void ShowError(string message)
    {
        StatusTextBlock.Text = message;
        // Passing this window as the owner makes the box modal to it.
        MessageBox.Show(this, message, "ZalsaZa Installer", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Only the input fields and the launch button are toggled; the close button stays usable while
    /// work runs.
    /// </summary>
    private void ToggleUi(bool enabled)
    {
        LoginTextBox.IsEnabled = enabled;
        PasswordBox.IsEnabled = enabled;
        LaunchButton.IsEnabled = enabled;
    }

    private static string ReadApiBaseUrl(string settingsPath)
    {
        if (!File.Exists(settingsPath))
        {
            return "https://api.backend.example/api";
        }

        using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
        if (!document.RootElement.TryGetProperty("ApiBaseUrl", out var apiBaseUrl))
        {
            return "https://api.backend.example/api";
        }

        // GetString throws if the property holds a JSON value that is neither a string nor null.
        return apiBaseUrl.GetString()?.Trim().TrimEnd('/') ?? "https://api.backend.example/api";
    }

    /// <summary>
    /// Joins the parts onto the base directory, normalizes the result with GetFullPath and throws
    /// unless it equals the base or lies beneath it, comparing case-insensitively. For example, a
    /// base of C:\a with the parts "b" and "..\..\c" resolves to C:\c and is rejected.
    /// </summary>
    private static string ResolveUnder(string baseDirectory, params string[] relativeParts)
    {
        var basePath = Path.GetFullPath(baseDirectory);
        var combined = basePath;
        foreach (var part in relativeParts)
        {
            // Null parts become empty strings so Combine does not throw on them; a rooted part
            // replaces everything before it, and the prefix check below rejects that result.
            combined = Path.Combine(combined, part ?? string.Empty);
        }

        var fullPath = Path.GetFullPath(combined);
        // The trailing separator stops a sibling folder such as C:\ab from passing a plain
        // StartsWith check against C:\a.
        var basePrefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        if (!string.Equals(fullPath, basePath, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Sciezka '{string.Join("/", relativeParts)}' wykracza poza katalog '{basePath}'.");
        }

        return fullPath;
    }

    /// <summary>
    /// Writes ZalsaZa.lnk through the WScript.Shell COM object via dynamic binding, overwriting
    /// any existing shortcut. The icon falls back to the executable itself when ZalsaZaApp.ico is
    /// absent.
    /// </summary>
    private static void CreateDesktopShortcut(string entryPath)
    {
        var desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var shortcutPath = Path.Combine(desktopDirectory, "ZalsaZa.lnk");
        // The icon is looked up in the same folder as the executable.
        var iconLocation = Path.Combine(Path.GetDirectoryName(entryPath)!, "ZalsaZaApp.ico");

        // GetTypeFromProgID returns null when the ProgID is not registered, and that case is
        // turned into an explicit exception; the members called afterwards are bound at run time
        // through dynamic.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell COM is unavailable."))!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = entryPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(entryPath);
        shortcut.IconLocation = File.Exists(iconLocation) ? iconLocation : entryPath;
        shortcut.Description = "ZalsaZa";
        shortcut.Save();
    }

    /// <summary>
    /// DisplayText joins the package name, version and category with " | ", and Code keeps the
    /// package code next to it.
    /// </summary>
    private sealed record DownloadListItem(string DisplayText, string Code);
}
