/*
 * Builds a Windows device fingerprint from registry values, environment variable names, running
 * process names and a user32 system metric, and packs it into a DeviceFingerprintPayload for the
 * API client's login and device calls. Each probe catches its own errors and falls back to null,
 * "unknown" or a zero score, so one failing probe does not stop Capture. Identifying values are
 * sent as SHA-256 hex hashes, while risk signals are fixed weights per detected condition.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZalsaZa.Launcher;

public sealed class LauncherDeviceFingerprintService
{
    /// <summary>
    /// SM_REMOTESESSION index for GetSystemMetrics; a nonzero result means the process runs in a
    /// Remote Desktop session.
    /// </summary>
    private const int SmRemoteSession = 0x1000;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    public DeviceFingerprintPayload Capture()
    {
        string? machineGuid = ReadMachineGuid();
        string? secureBootState = ReadSecureBootState();
        string machineName = Environment.MachineName;
        string userName = Environment.UserName;
        int vmScore = CalculateVmScore();
        int remoteSessionScore = IsRemoteSession() ? 70 : 0;
        int remoteToolScore = CalculateRemoteToolScore();
        string? machineGuidHash = Hash(machineGuid);
        // Parts are joined with "|", and a missing MachineGuid contributes an empty string, e.g.
        // "|PC1|enabled", so a primary hash is still produced without it.
        string primaryHash = Hash(string.Join("|",
            machineGuid ?? string.Empty,
            machineName,
            secureBootState ?? string.Empty)) ?? string.Empty;
        string version = "v1";
        // Confidence is 60 when MachineGuid could be read and hashed, 40 otherwise.
        int fingerprintConfidence = machineGuidHash is null ? 40 : 60;
        string fingerprintSummary = $"machine={machineName} | user={userName} | secureBoot={secureBootState ?? "unknown"}";
        // The mainboard, BIOS, CPU and disk hashes and the following unnamed argument are always
        // sent as null.
        return new DeviceFingerprintPayload(
            primaryHash,
            version,
            machineGuidHash,
            MainboardHash: null,
            BiosHash: null,
            CpuHash: null,
            DiskHash: null,
            null,
            secureBootState,
            vmScore,
            remoteSessionScore,
            remoteToolScore,
            fingerprintConfidence,
            fingerprintSummary);
    }

    public string BuildDeviceDisplayName()
        => $"{Environment.MachineName} ({Environment.UserName})";

    private static string? ReadMachineGuid()
    {
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadSecureBootState()
    {
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            string? raw = key?.GetValue("UEFISecureBootEnabled")?.ToString();
            // Only the values "1" and "0" are recognized; a missing key, a missing value or
            // anything else maps to "unknown".
            return raw switch
            {
                "1" => "enabled",
                "0" => "disabled",
                _ => "unknown",
            };
        }
        catch
        {
            return "unknown";
        }
    }

    private static int CalculateVmScore()
    {
        try
        {
            // Only environment variable names, not their values, are searched for the substrings.
            string joined = string.Join(" ", Environment.GetEnvironmentVariables().Keys.Cast<object>())
                .ToLowerInvariant();
            return joined.Contains("vmware") || joined.Contains("virtualbox") ? 80 : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static int CalculateRemoteToolScore()
    {
        try
        {
            HashSet<string> names = Process.GetProcesses()
                .Select(x =>
                {
                    // A process can exit or deny access while being enumerated, so its name falls
                    // back to an empty string instead of aborting the scan.
                    try
                    {
                        return x.ProcessName;
                    }
                    catch
                    {
                        return string.Empty;
                    }
                })
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Names are matched case-insensitively, and finding one tool or several gives the same
            // score of 60.
            return names.Contains("AnyDesk") || names.Contains("TeamViewer") || names.Contains("RustDesk")
                ? 60
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsRemoteSession()
    {
        try
        {
            return GetSystemMetrics(SmRemoteSession) != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank input yields null; the value is trimmed before hashing, so surrounding whitespace does
    /// not change the uppercase hex digest.
    /// </summary>
    private static string? Hash(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim())));
    }
}
