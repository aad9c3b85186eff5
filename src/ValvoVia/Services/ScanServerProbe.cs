/*
 * Connects over TCP to an IP and port within five seconds and, for HTTPS, completes a TLS 1.2 or
 * 1.3 handshake that accepts any certificate while capturing it. It then reports whether that
 * certificate's subject alternative names list the IP. Timeouts and socket, IO or TLS failures
 * come back as an unreachable result with a message, while cancellation by the caller is rethrown.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace ValvoVia.Services;

/// <summary>
/// CertificateCoversIp stays null when no check ran: plain HTTP, an unparsable IP, a failure, or no
/// certificate seen.
/// </summary>
public sealed record ScanServerProbeResult(
    bool Reachable,
    bool? CertificateCoversIp,
    string? Error);

/// <summary>
/// Read-only reachability/SAN probe for a prospective PC IP. TLS is validated manually here because
/// the scan service intentionally accepts self-signed copier connections.
/// </summary>
public static class ScanServerProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    public static async Task<ScanServerProbeResult> ProbeAsync(string ip, int port, bool https, CancellationToken ct)
    {
        if (!IPAddress.TryParse(ip, out var address))
        {
            return new ScanServerProbeResult(false, null, "PC IP(" + ip + ")를 해석할 수 없습니다.");
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        using var client = new TcpClient(address.AddressFamily);
        try
        {
            await client.ConnectAsync(address, port, timeout.Token).ConfigureAwait(false);
            if (!https)
            {
                return new ScanServerProbeResult(true, null, null);
            }

            X509Certificate2? served = null;
            await using var ssl = new SslStream(
                client.GetStream(),
                false,
                (_, certificate, _, _) =>
                {
                    if (certificate is not null) served = new X509Certificate2(certificate);
                    // Returning true accepts every certificate, so the SAN match in Covers is the
                    // only certificate check.
                    return true;
                });
            await ssl.AuthenticateAsClientAsync(
                new SslClientAuthenticationOptions
                {
                    TargetHost = ip,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                }, timeout.Token).ConfigureAwait(false);
            // Disposes the captured certificate copy once Covers has read it.
            using var certificateForProbe = served;
            return new ScanServerProbeResult(true, certificateForProbe is not null ? Covers(certificateForProbe, address) : null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ScanServerProbeResult(false, null, $"{ip}:{port} 응답 시간 초과");
        }
        catch (Exception ex) when (ex is SocketException or IOException or AuthenticationException)
        {
            return new ScanServerProbeResult(false, null, $"{ip}:{port} 연결 실패 ({ex.Message})");
        }
    }

    private static bool Covers(X509Certificate2 certificate, IPAddress address)
    {
        foreach (var ext in certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>())
        {
            if (ext.EnumerateIPAddresses().Any(a => a.Equals(address))) return true;
        }
        return false;
    }
}
