/*
 * Obtains a self-signed HTTPS certificate for the given IPv4 addresses. It reuses one already in
 * the X.509 store when that one still fits, and otherwise issues a replacement. Prepare normalizes
 * the addresses, reads the last issued thumbprint from certificate.json in a data folder, and
 * looks the certificate up in the store by that thumbprint or by FriendlyName. A new certificate
 * is added to the store, exported as a public .cer file and recorded in certificate.json. Whether
 * the process runs as administrator picks the store, the key set and the data folder together, so
 * all three agree within one run.
 */
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ValvoVia.Services;

public static class CertificateManager
{
    /// <summary>
    /// On Windows, store entries are tagged with this name, and FindExisting and
    /// RemoveAppCertificates match it ordinally; changing it leaves certificates issued under the
    /// old name unmatched by name.
    /// </summary>
    public const string FriendlyName = "ValvoVia WebDAVs";

    /// <summary>
    /// The returned Certificate belongs to the caller. An existing certificate is reused only if it
    /// has a private key, lists every normalized address in its SAN and expires more than 30 days
    /// from now. Any miss removes every certificate named FriendlyName and issues a fresh one.
    /// </summary>
    public static CertificatePreparation Prepare(IReadOnlyList<string> ipv4Addresses)
    {
        var addresses = NormalizeAddresses(ipv4Addresses);
        var dataDir = GetDataDirectory();
        Directory.CreateDirectory(dataDir);
        // Null when the file is missing or not valid JSON, and the lookup then relies on
        // FriendlyName alone.
        var metadata = ReadMetadata(dataDir);

        using var store = new X509Store(StoreName.My, StoreLocation);
        try
        {
            store.Open(OpenFlags.ReadWrite);
        }
        catch (Exception ex) when (ex is CryptographicException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException(
                "SSL 인증서를 Windows 인증서 저장소에 준비하지 못했습니다. 관리자 권한으로 다시 실행해 주세요.");
        }
        // May be null; the instance found here is disposed on both paths below.
        var existing = FindExisting(store, metadata?.Thumbprint);

        if (existing is not null && existing.HasPrivateKey && Covers(existing, addresses) &&
            existing.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(30))
        {
            // The copy is separate from the store's instance, so that instance can be disposed
            // right after.
            var reusable = CloneWithKey(existing);
            existing.Dispose();
            return new CertificatePreparation
            {
                Certificate = reusable,
                CreatedNew = false,
                IpChanged = false,
                PublicCertificatePath = PublicCertificatePath(dataDir)
            };
        }

        var ipChanged = existing is not null && !Covers(existing, addresses);
        RemoveAppCertificates(store);
        existing?.Dispose();

        var certificate = CreateSelfSigned(addresses);
        store.Add(certificate);
        // The .cer holds only the public part; certificate.json records the new thumbprint so the
        // next run can find this entry even where FriendlyName cannot be set.
        var publicPath = WritePublicCertificate(certificate, dataDir);
        WriteMetadata(dataDir, certificate, addresses);
        return new CertificatePreparation
        {
            Certificate = certificate,
            CreatedNew = true,
            IpChanged = ipChanged,
            PublicCertificatePath = publicPath
        };
    }

    /// <summary>
    /// Administrators use the machine store and everyone else the current user's; KeyFlags and
    /// GetDataDirectory follow the same test.
    /// </summary>
    private static StoreLocation StoreLocation =>
        FirewallManager.IsAdministrator() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;

    /// <summary>
    /// Exportable lets CloneWithKey re-export the stored certificate as PFX, and PersistKeySet
    /// keeps the imported key after the instance is disposed.
    /// </summary>
    private static X509KeyStorageFlags KeyFlags() =>
        FirewallManager.IsAdministrator()
            ? X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet
            : X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

    private static List<string> NormalizeAddresses(IReadOnlyList<string> ipv4Addresses)
    {
        var result = new List<string>();
        foreach (var raw in ipv4Addresses)
        {
            if (IPAddress.TryParse(raw, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            {
                var text = ip.ToString();
                if (!result.Contains(text)) result.Add(text);
            }
        }
        if (!result.Contains(IPAddress.Loopback.ToString()))
            result.Add(IPAddress.Loopback.ToString());
        return result;
    }

    private static X509Certificate2 CreateSelfSigned(IReadOnlyList<string> addresses)
    {
        // The subject CN is the first non-loopback address, or "ValvoVia" when only loopback
        // remains.
        var dnsName = addresses.FirstOrDefault(address => address != IPAddress.Loopback.ToString()) ??
            "ValvoVia";
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            new X500DistinguishedName($"CN={dnsName}"),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        // The machine name goes into the SAN only when every character is an ASCII letter, digit
        // or hyphen.
        if (Environment.MachineName.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'))
            san.AddDnsName(Environment.MachineName);
        foreach (var address in addresses)
            san.AddIpAddress(IPAddress.Parse(address));

        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // Validity starts a day in the past, so clocks running slightly behind still accept it,
        // and lasts five years.
        using var temporary = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        // The round trip through PFX re-imports the ephemeral RSA key with KeyFlags, so the key
        // persists in the user or machine key set; the byte copy is zeroed afterwards.
        var pfx = temporary.Export(X509ContentType.Pfx, string.Empty);
        try
        {
            return LoadWithKey(pfx, KeyFlags());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    private static X509Certificate2 CloneWithKey(X509Certificate2 source)
    {
        var pfx = source.Export(X509ContentType.Pfx, string.Empty);
        try
        {
            // 저장소의 인증서가 키를 이미 보관하므로 복제본의 키는 남기지 않는다(Dispose 때 지워짐).
            return LoadWithKey(pfx, KeyFlags() & ~X509KeyStorageFlags.PersistKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    private static X509Certificate2 LoadWithKey(byte[] pfx, X509KeyStorageFlags flags)
    {
        var certificate = new X509Certificate2(pfx, string.Empty, flags);
        // FriendlyName은 Windows 인증서 저장소에서만 설정할 수 있다(Unix에서는 지문 기록으로 찾는다).
        if (OperatingSystem.IsWindows()) certificate.FriendlyName = FriendlyName;
        return certificate;
    }

    /// <summary>
    /// Returns the first entry, in store enumeration order, whose thumbprint matches
    /// case-insensitively or whose FriendlyName equals FriendlyName; every other enumerated
    /// instance is disposed.
    /// </summary>
    private static X509Certificate2? FindExisting(X509Store store, string? thumbprint)
    {
        X509Certificate2? first = null;
        foreach (var certificate in store.Certificates.Cast<X509Certificate2>())
        {
            var matched = !string.IsNullOrWhiteSpace(thumbprint) &&
                string.Equals(certificate.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);
            var named = string.Equals(certificate.FriendlyName, FriendlyName, StringComparison.Ordinal);
            if (first is null && (matched || named)) first = certificate;
            else certificate.Dispose();
        }
        return first;
    }

    /// <summary>
    /// Removes every entry carrying FriendlyName regardless of thumbprint or expiry, and disposes
    /// all enumerated instances.
    /// </summary>
    private static void RemoveAppCertificates(X509Store store)
    {
        var matches = new List<X509Certificate2>();
        foreach (var certificate in store.Certificates.Cast<X509Certificate2>())
        {
            if (string.Equals(certificate.FriendlyName, FriendlyName, StringComparison.Ordinal))
                matches.Add(certificate);
            else
                certificate.Dispose();
        }

        foreach (var certificate in matches)
        {
            store.Remove(certificate);
            certificate.Dispose();
        }
    }

    private static bool Covers(X509Certificate2 certificate, IReadOnlyList<string> addresses)
    {
        var existingAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var extension in certificate.Extensions)
        {
            if (extension is X509SubjectAlternativeNameExtension san)
            {
                foreach (var address in san.EnumerateIPAddresses())
                    existingAddresses.Add(address.ToString());
            }
        }
        return addresses.All(existingAddresses.Contains);
    }

    private static string GetDataDirectory()
    {
        var root = Environment.GetFolderPath(FirewallManager.IsAdministrator()
            ? Environment.SpecialFolder.CommonApplicationData
            : Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "ValvoVia");
    }

    private static string PublicCertificatePath(string directory) =>
        Path.Combine(directory, "ValvoVia-webdavs.cer");

    private static string WritePublicCertificate(X509Certificate2 certificate, string directory)
    {
        var path = PublicCertificatePath(directory);
        File.WriteAllBytes(path, certificate.Export(X509ContentType.Cert));
        return path;
    }

    private static void WriteMetadata(string directory, X509Certificate2 certificate, IReadOnlyList<string> addresses)
    {
        var metadata = new CertificateMetadata
        {
            Thumbprint = certificate.Thumbprint,
            IpAddresses = [.. addresses],
            NotAfter = certificate.NotAfter
        };
        File.WriteAllText(
            Path.Combine(directory, "certificate.json"),
            JsonSerializer.Serialize(metadata));
    }

    /// <summary>
    /// Only a JsonException is swallowed, so read errors such as access denial propagate out of
    /// Prepare.
    /// </summary>
    private static CertificateMetadata? ReadMetadata(string directory)
    {
        var path = Path.Combine(directory, "certificate.json");
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<CertificateMetadata>(File.ReadAllText(path));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Of these fields, Prepare reads back only Thumbprint.
    /// </summary>
    private sealed class CertificateMetadata
    {
        public string? Thumbprint { get; set; }
        public string[]? IpAddresses { get; set; }
        public DateTime NotAfter { get; set; }
    }
}

/// <summary><see cref="CertificateManager.Prepare"/>의 결과 — HTTPS 인증서와 준비 경위.</summary>
public sealed class CertificatePreparation
{
    /// <summary>개인 키가 있는 자체 서명 인증서.</summary>
    public required X509Certificate2 Certificate { get; init; }

    /// <summary>이번에 새로 만든 인증서인지.</summary>
    public bool CreatedNew { get; init; }

    /// <summary>PC IP가 바뀌어 다시 만든 인증서인지.</summary>
    public bool IpChanged { get; init; }

    /// <summary>내보낸 공개 인증서(.cer) 경로.</summary>
    public string? PublicCertificatePath { get; init; }
}
