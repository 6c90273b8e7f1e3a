/*
 * Immutable value record grouping a fingerprint version, per-component hardware hash strings,
 * secure boot state, four integer scores and an environment summary.
 */
namespace ZalsaZa.Launcher;

public sealed record DeviceFingerprintPayload(
    string PrimaryFingerprintHash,
    string FingerprintVersion,
    string MachineGuidHash,
    string MainboardHash,
    string BiosHash,
    string CpuHash,
    string DiskHash,
    string TpmHash,
    string SecureBootState,
    int VmScore,
    int RdpScore,
    int RemoteToolScore,
    int FingerprintScore,
    string RawEnvironmentSummary);
