using System.Threading;

namespace ValvoVia.Services;

/// <summary>
/// Ensures the embedded scan server can serve a newly resolved Windows IP over HTTPS before the
/// copier's address-book entry is updated to that IP. It performs at most one certificate renewal attempt.
/// </summary>
public sealed class ScanServerCertificateRefresher
{
    public const string IpChangedReason = "인증서 갱신 중 PC IP가 다시 바뀌었습니다. 최신 PC IP 기준으로 다시 계획합니다.";
    public const string AlreadyRunningReason = "HTTPS 인증서 갱신이 이미 진행 중입니다.";

    private readonly Func<string, int, bool, CancellationToken, Task<ScanServerProbeResult>> _probe;
    private readonly Func<string> _currentIp;
    private readonly Func<string, CancellationToken, Task<string?>> _renewAndRestart;
    private readonly Action<string> _log;
    private int _running;

    public ScanServerCertificateRefresher(
        Func<string, int, bool, CancellationToken, Task<ScanServerProbeResult>> probe,
        Func<string> currentIp,
        Func<string, CancellationToken, Task<string?>> renewAndRestart,
        Action<string> log)
    {
        _probe = probe;
        _currentIp = currentIp;
        _renewAndRestart = renewAndRestart;
        _log = log;
    }

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    /// <summary>Valid only when EnsureReadyAsync returned this exact reason.</summary>
    public bool LastIpChanged { get; private set; }

    /// <summary>Returns null when the new IP is safe. A non-null reason aborts address-book repair.</summary>
    public async Task<string?> EnsureReadyAsync(string newIp, int port, bool https, CancellationToken ct)
    {
        if (IsRunning)
        {
            // One metadata owner at a time; the current attempt will replan before it finishes.
            return AlreadyRunningReason;
        }
        // Reset on every call so that a true value left by an earlier call is not read as the
        // result of this one.
        LastIpChanged = false;

        var first = await _probe(newIp, port, https, ct);
        if (!first.Reachable) return "새 IP로 스캔 서버에 연결되지 않습니다. " + first.Error;
        if (!https || first.CertificateCoversIp == true)
        {
            // The compatibility/persistent HTTP listener does not consume HTTPS leaf metadata.
            _log("[NETWORK] 새 IP(" + newIp + ":" + port + ")에서 스캔 서버 응답 확인");
            return null;
        }
        // With HTTPS, null means no certificate was captured. Renewing is pointless when the
        // current coverage is unknown, so only a definite false leads to renewal.
        if (first.CertificateCoversIp != false)
        {
            return "새 IP의 HTTPS 인증서를 확인하지 못했습니다.";
        }
        // This atomic claim is what makes the attempt exclusive. The IsRunning check above is only
        // an early exit, and two callers can both pass it before either claims the slot.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return AlreadyRunningReason;
        }

        try
        {
            _log("[NETWORK] 새 PC IP(" + newIp + ")에 HTTPS 인증서 확인");
            _log("[NETWORK] 현재 인증서에 새 IP가 없어 인증서를 갱신합니다.");
            // The IP is checked before and after the renewal. If the PC IP has moved, a
            // certificate for newIp is stale, and the caller can tell this case apart through
            // LastIpChanged.
            if (_currentIp() != newIp) return IpChanged();

            string? err = await _renewAndRestart(newIp, ct);
            if (err is not null) return Fail(err);
            if (_currentIp() != newIp) return IpChanged();

            // Always an HTTPS probe: the HTTP case returned earlier, so https is true here.
            var second = await _probe(newIp, port, true, ct);
            if (!second.Reachable) return Fail("재시작 후 새 IP로 스캔 서버에 연결되지 않습니다. " + second.Error);
            if (second.CertificateCoversIp != true) return Fail("새 IP의 인증서 확인에 실패했습니다.");

            _log("[NETWORK] 새 IP에서 HTTPS 응답 및 인증서 확인 완료");
            _log("[NETWORK] 복합기 주소록 자동수정을 계속합니다.");
            return null;
        }
        finally
        {
            // Releases the slot even when the probe or the renewal throws or is cancelled.
            Volatile.Write(ref _running, 0);
        }
    }

    private string IpChanged()
    {
        LastIpChanged = true;
        _log("[NETWORK] " + IpChangedReason);
        return IpChangedReason;
    }

    private string Fail(string reason)
    {
        _log("[NETWORK] HTTPS 인증서 갱신 실패 - 주소록 자동수정 보류");
        _log("[NETWORK] 이유: " + reason);
        return reason;
    }
}
