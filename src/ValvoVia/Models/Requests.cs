/*
 * Immutable positional records carrying request inputs and result or state snapshots.
 * RegisterRequest alone gives defaults, and only NumberRequest and ExactNumberRequest allow a null
 * DeviceName.
 */
namespace ValvoVia.Models;
/// <summary>
/// The two scan SMB credential parameters come last because optional parameters must follow
/// required ones, so callers may omit them.
/// </summary>
public record RegisterRequest(
    string DeviceName,
    string PrinterIp,
    string MyIp,
    string PrintFolder,
    string PrinterName,
    bool AllowDuplicate,
    string ScanSmbUser = "User000",
    string ScanSmbPassword = "0");
public record NumberRequest(
    string? DeviceName,
    string PrinterIp,
    int OneTouch,
    string DigitsText,
    string Prefix);
public record ExactNumberRequest(
    string? DeviceName,
    string PrinterIp,
    int OneTouch,
    int NumberDigitCount,
    string DigitsText);
public record DeleteRequest(string DeviceName, string PrinterIp, string StartText, string EndText);
public record DiagnosticsRequest(string DeviceName, string PrinterIp);
public sealed record PrinterInstallResult(
    string PrinterName,
    string DriverName,
    string PortName,
    string PrinterIp,
    bool DriverInstalledNow,
    bool PortCreatedNow,
    bool Skipped = false);
public sealed record ScanServerState(string Protocol, bool Running, string Address, int Port);
