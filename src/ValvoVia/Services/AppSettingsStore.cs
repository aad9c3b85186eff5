/*
 * Keeps the application's settings as indented JSON in the user's local application data folder,
 * and wraps secret values with Windows DPAPI tied to the current user. Load never throws: a
 * missing, null or unreadable file yields default settings, and read failures are reported through
 * its out parameter. Save writes a temporary file and then moves it over the real one. The string
 * helpers use a fixed entropy, while the byte helpers take a purpose string that must match
 * between protect and unprotect.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValvoVia.Models;

namespace ValvoVia.Services;

public sealed record PendingAddressBookUpdate(
    string CopierIp,
    string Model,
    string Profile,
    string Slot,
    string AddressBookName,
    string OldPcIp,
    string NewPcIp,
    string OldUrl,
    string NewUrl,
    DateTimeOffset DetectedAt,
    PendingAddressBookUpdateStatus Status,
    string Reason,
    bool? Reachable = null,
    bool Verified = false,
    string? VerifiedSlot = null,
    string? CurrentUrl = null,
    DateTimeOffset? VerifiedAt = null,
    string? VerificationReason = null,
    int UpdateAttempts = 0,
    DateTimeOffset? LastAttemptAt = null,
    PendingAddressBookFailureKind? FailureKind = null,
    DateTimeOffset? UpdatedAt = null
);

public static class AppSettingsStore
{
    /// <summary>
    /// Protect and TryUnprotect must use this same value, or unprotecting fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ValvoVia.WebDAV.v1");

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ValvoVia", "settings.json");

    public static AppSettings Load(out string? error)
    {
        error = null;
        try
        {
            if (!File.Exists(FilePath)) return new AppSettings();
            // A file containing JSON null deserializes to null, so the fallback is needed.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            error = "저장된 설정을 읽지 못했습니다. 기본값을 사용합니다. " + ex.Message;
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        // If writing is interrupted, the old settings.json stays intact, though a .tmp file may
        // remain.
        File.Move(tmp, FilePath, true);
    }

    public static string Protect(string value)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Returns false with an empty result for empty input, malformed Base64, or data DPAPI cannot
    /// decrypt, such as data protected by another user; other exceptions propagate.
    /// </summary>
    public static bool TryUnprotect(string value, out string plain)
    {
        plain = "";
        if (string.IsNullOrEmpty(value)) return false;
        try
        {
            plain = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
            return true;
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
    }

    public static string ProtectBytes(byte[] value, string purpose)
        => Convert.ToBase64String(ProtectedData.Protect(value, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser));

    /// <summary>
    /// Follows the same failure rules as TryUnprotect but returns null, and purpose must equal the
    /// one given to ProtectBytes.
    /// </summary>
    public static byte[]? TryUnprotectBytes(string value, string purpose)
    {
        if (string.IsNullOrEmpty(value)) return null;
        try { return ProtectedData.Unprotect(Convert.FromBase64String(value), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }
        catch (FormatException) { return null; }
    }
}
