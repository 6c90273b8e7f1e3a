/*
 * Positional records with value equality pair a request with a response for signing in,
 * registering a device and checking a device, and each request carries a DeviceFingerprintPayload.
 */
namespace ZalsaZa.Launcher;

public sealed record LoginRequest(
    string Login,
    string Password,
    string ClientVersion,
    string RuntimeVersion,
    DeviceFingerprintPayload Device);

/// <summary>
/// The two Requires flags and ActivePackages are plain data here, and nothing in these records acts
/// on them.
/// </summary>
public sealed record LoginResponse(
    Guid UserId,
    string Login,
    string DisplayName,
    string Role,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAt,
    Guid SessionId,
    bool RequiresHardwareBinding,
    bool RequiresDeviceRegistration,
    IReadOnlyList<string> ActivePackages);

public sealed record DeviceRegistrationRequest(string DisplayName, DeviceFingerprintPayload Fingerprint);

public sealed record DeviceRegistrationResponse(
    Guid DeviceId,
    string Status,
    string ActivationMode,
    bool ReplacedExistingFingerprint);

public sealed record DeviceCheckRequest(DeviceFingerprintPayload Fingerprint);

/// <summary>
/// DeviceId is nullable, so a check result can be returned without naming any device.
/// </summary>
public sealed record DeviceCheckResponse(
    bool Allowed,
    bool Matched,
    Guid? DeviceId,
    string Reason);
