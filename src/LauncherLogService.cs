/*
 * Writes each launcher message to a per-session local log file and also queues it for upload to an
 * ingest endpoint. AppendInfo writes the line under a file lock, enqueues an entry and asks
 * ScheduleFlush for a send; a shared flag keeps at most one delayed flush task pending. That task
 * waits, then posts up to 100 queued entries along with identity properties read at send time.
 * Errors opening the file or sending a batch are caught and dropped, and a failed batch is not
 * requeued.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;

namespace ZalsaZa.Launcher;

public sealed class LauncherLogService
{
    /// <summary>
    /// Null when the file could not be opened; WriteLineUnsafe then silently writes nothing.
    /// </summary>
    private readonly StreamWriter? _writer;
    private readonly ConcurrentQueue<ClientLogEntryPayload> _queue = new();
    /// <summary>
    /// Lets only one FlushAsync dequeue and send at a time.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _fileGate = new();
    /// <summary>
    /// Holds 0 or 1; 1 means a flush task is already pending.
    /// </summary>
    private int _flushScheduled;

    public LauncherLogService()
    {
        LogDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalsaZa.Launcher",
            "logs");
        Directory.CreateDirectory(LogDirectoryPath);

        LogFilePath = Path.Combine(
            LogDirectoryPath,
            $"zalsaza-launcher-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
        // The GUID part makes this differ on every process start, even on the same machine.
        InstallationId = $"{Environment.MachineName}-{Environment.ProcessId}-{Guid.NewGuid():N}";

        try
        {
            // FileShare.ReadWrite lets other processes read the log while it is open, and
            // AutoFlush pushes each line to disk immediately.
            _writer = new StreamWriter(
                new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite),
                Encoding.UTF8)
            {
                AutoFlush = true
            };

            WriteLineUnsafe($"Launcher log session started | machine={Environment.MachineName} | user={Environment.UserName} | pid={Environment.ProcessId}");
            WriteLineUnsafe("Base directory: " + AppContext.BaseDirectory);
        }
        catch
        {
            // A file that cannot be opened leaves file logging off, but queued uploads still work.
            _writer = null;
        }
    }

    public string LogDirectoryPath { get; }

    public string LogFilePath { get; }

    public string InstallationId { get; }

    public string? AccessToken { get; set; }

    public string? UserLogin { get; set; }

    public string? SessionId { get; set; }

    public string? DeviceFingerprintHash { get; set; }

    public void AppendInfo(string message, string apiBaseUrl)
    {
        var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        lock (_fileGate)
        {
            WriteLineUnsafe(line);
        }

        // The entry is stamped in UTC, while the file line carries local time.
        _queue.Enqueue(new ClientLogEntryPayload(DateTimeOffset.UtcNow, "info", line));
        ScheduleFlush(apiBaseUrl);
    }

    private void ScheduleFlush(string apiBaseUrl)
    {
        // The first caller swaps 0 to 1 and starts the task; later callers see 1 and return, so
        // their entries ride on that pending flush.
        if (Interlocked.Exchange(ref _flushScheduled, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Messages appended within this 1.2 second window end up in one batch.
                await Task.Delay(1200);
                await FlushAsync(apiBaseUrl, CancellationToken.None);
            }
            finally
            {
                // The flag is cleared before the queue check, so entries whose ScheduleFlush
                // returned early, or leftovers beyond 100, start a fresh delayed flush.
                Interlocked.Exchange(ref _flushScheduled, 0);
                if (!_queue.IsEmpty)
                {
                    ScheduleFlush(apiBaseUrl);
                }
            }
        });
    }

    private async Task FlushAsync(string apiBaseUrl, CancellationToken cancellationToken)
    {
        if (_queue.IsEmpty)
        {
            return;
        }

        await _flushGate.WaitAsync(cancellationToken);
        try
        {
            var batch = new List<ClientLogEntryPayload>();
            // With 250 queued entries, 100 are sent here, and the finally block in ScheduleFlush
            // schedules the rest.
            while (batch.Count < 100 && _queue.TryDequeue(out var item))
            {
                batch.Add(item);
            }

            if (batch.Count == 0)
            {
                return;
            }

            var payload = new ClientLogBatchRequest(
                "zalsaza-launcher",
                ResolveVersion(),
                Environment.MachineName,
                Environment.UserName,
                UserLogin,
                SessionId,
                DeviceFingerprintHash,
                InstallationId,
                "launcher",
                batch);

            // TrimEnd keeps a base URL ending in a slash from producing a double slash.
            using var request = new HttpRequestMessage(HttpMethod.Post, apiBaseUrl.TrimEnd('/') + "/client-logs/ingest")
            {
                Content = JsonContent.Create(payload)
            };

            if (!string.IsNullOrWhiteSpace(AccessToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", AccessToken);
            }

            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // A non-success status throws into the empty catch, so that batch is lost.
            response.EnsureSuccessStatusCode();
        }
        catch
        {
        }
        finally
        {
            _flushGate.Release();
        }
    }

    private void WriteLineUnsafe(string message)
    {
        // Replacing line breaks with spaces keeps each message on one file line.
        _writer?.WriteLine(message.ReplaceLineEndings(" "));
    }

    private static string ResolveVersion()
    {
        // ToString(3) gives major.minor.build; the fallback applies only when the assembly has no
        // version.
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.1.0";
    }

    public sealed record ClientLogBatchRequest(
        string AppCode,
        string AppVersion,
        string MachineName,
        string UserName,
        string? UserLogin,
        string? SessionId,
        string? DeviceFingerprintHash,
        string? InstallationId,
        string Source,
        IReadOnlyList<ClientLogEntryPayload> Entries);

    public sealed record ClientLogEntryPayload(
        DateTimeOffset Timestamp,
        string Level,
        string Message);
}
