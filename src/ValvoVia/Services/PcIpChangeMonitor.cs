/*
 * Watches the PC's scan IP and reports a new value only after it has held steady. Network change
 * events, a periodic timer and Start all go through Post, which queues CheckAsync on the
 * synchronization context captured at construction, so the check logic runs on that thread.
 * CheckAsync resolves the current address through the injected selection and ScanNetworkLocator.
 * An address that differs from Confirmed becomes the candidate, and StabilizeAsync re-samples it
 * until StableFor has passed, then stores it in Confirmed and raises ConfirmedChanged. Dispose
 * unhooks the events, stops the timer and cancels any pending candidate.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Threading.Timer;

namespace ValvoVia.Services;

/// <summary>
/// PC 자신의 스캔용 IP가 바뀌는 순간을 잡아낸다.
///
/// Wi-Fi 전환·DHCP 재임대는 IP가 잠깐 다른 값으로 바뀌기도 해서,
/// 후보를 <see cref="StableFor"/> 동안 유지된 뒤에만 확정한다.
/// </summary>
public sealed class PcIpChangeMonitor : IDisposable
{
    // 후보가 이 시간 동안 유지되어야 확정된다. 연결이 다른 IP로 되돌아가면 취소된다.
    public static readonly TimeSpan StableFor = TimeSpan.FromSeconds(15);

    // 안정화 확인 중 IP를 다시 읽는 간격
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(3);

    // 연결 전환 없이 IP만 바뀌는 경우도 잡기 위한 주기 검사
    private static readonly TimeSpan PeriodicCheck = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Supplies the saved IP and adapter id, and is read anew at each snapshot so a changed
    /// selection takes effect on the next sample.
    /// </summary>
    private readonly Func<(string? ip, string? adapterId)> _selection;
    private readonly Action<string> _log;
    /// <summary>
    /// Every check is posted back to this context, so the constructor throws when none exists.
    /// </summary>
    private readonly SynchronizationContext _context;
    private readonly Timer _periodic;

    /// <summary>
    /// Cancels the running StabilizeAsync loop; _candidateIp holds the address under verification
    /// and is null when none is pending.
    /// </summary>
    private CancellationTokenSource? _candidateCts;
    private string? _candidateIp;
    /// <summary>
    /// Limits the "no IP" log line to once per outage; it is reset as soon as an address is seen.
    /// </summary>
    private bool _waitingLogged;
    private bool _disposed;

    public PcIpChangeMonitor(Func<(string? ip, string? adapterId)> selection, Action<string> log)
    {
        _selection = selection;
        _log = log;
        _context = SynchronizationContext.Current
            ?? throw new InvalidOperationException("UI 스레드에서 만들어야 합니다.");
        // The timer is created disarmed and Start arms it; its callback runs on a pool thread, so
        // it only posts.
        _periodic = new Timer(_ => Post(), null, Timeout.Infinite, Timeout.Infinite);
    }

    // 확정된 현재 IP (없으면 null). UI 스레드에서만 갱신된다.
    public ScanNetworkInfo? Confirmed { get; private set; }

    // 새 IP가 안정화 확인을 거쳐 확정되면 호출된다 (UI 스레드).
    // oldIp는 최초 1회 확정(Confirmed 없던 상태가 처음 잡힌 경우)에는 null이다.
    public event Action<ScanNetworkInfo, string?>? ConfirmedChanged;

    public void Start()
    {
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _periodic.Change(PeriodicCheck, PeriodicCheck);
        Post();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => Post();

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Post();

    private void Post()
    {
        // The returned task is not awaited; CheckAsync logs its own snapshot failures.
        _context.Post(_ => _ = CheckAsync(), null);
    }

    private async Task CheckAsync()
    {
        if (_disposed)
        {
            return;
        }

        ScanNetworkInfo? current;
        try
        {
            current = await SnapshotAsync();
        }
        catch (Exception ex)
        {
            _log($"[NETWORK] PC IP 확인 실패: {ex.Message}");
            return;
        }

        // Checked again because Dispose may run while the snapshot was resolving on the thread
        // pool.
        if (_disposed)
        {
            return;
        }

        if (current is null)
        {
            // 연결 전환 중이거나 연결 없음 — IP 변경으로 보지 않는다.
            CancelCandidate();
            if (!_waitingLogged)
            {
                _log("[NETWORK] 스캔용 PC IP 없음 - 네트워크 연결 대기 (IP 변경으로 보지 않습니다)");
            }
            _waitingLogged = true;
            return;
        }

        _waitingLogged = false;

        ScanNetworkInfo? confirmed = Confirmed;

        if (confirmed is not null && confirmed.Ip == current.Ip)
        {
            if (_candidateIp is not null)
            {
                _log($"[NETWORK] PC IP가 {current.Ip}(으)로 유지되어 변경으로 보지 않습니다.");
            }
            CancelCandidate();
            Confirmed = current;
            return;
        }

        if (_candidateIp == current.Ip)
        {
            return; // 이미 안정화 확인 중
        }

        CancelCandidate();
        _candidateIp = current.Ip;

        // This local copy lets StabilizeAsync keep its own token even after _candidateCts is
        // replaced.
        var cts = _candidateCts = new CancellationTokenSource();
        // Nothing is logged on the first detection, but the first confirmation is still raised
        // with oldIp null.
        if (confirmed is not null)
        {
            _log($"[NETWORK] PC IP 변경 감지: {confirmed.Ip} → {current.Ip} (안정화 확인 중 {StableFor.TotalSeconds:0}초)");
        }
        await StabilizeAsync(current, cts.Token);
    }

    private async Task StabilizeAsync(ScanNetworkInfo candidate, CancellationToken ct)
    {
        try
        {
            DateTime stableSince = DateTime.UtcNow;
            // The clock starts before the first delay, so confirmation typically takes five
            // 3-second samples plus snapshot time.
            while (DateTime.UtcNow - stableSince < StableFor)
            {
                await Task.Delay(SampleInterval, ct);
                ScanNetworkInfo? check = await SnapshotAsync();
                // A CancelCandidate that ran during the snapshot takes precedence over its result.
                ct.ThrowIfCancellationRequested();

                if (check?.Ip != candidate.Ip)
                {
                    // 다시 바뀌거나 사라짐 — 최신 상태로 다시 처리한다.
                    CancelCandidate();
                    // A null check means the connection dropped. Either way, CheckAsync re-runs
                    // from the current state rather than deciding here.
                    Post();
                    return;
                }

                candidate = check; // 어댑터 선택이 바뀌었을 수 있으니 최신 값으로
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Errors after cancellation are expected and are not logged.
            if (!ct.IsCancellationRequested)
            {
                _log($"[NETWORK] PC IP 안정화 확인 실패: {ex.Message}");
            }
            CancelCandidate();
            return;
        }

        // Dispose or a newer candidate may have cancelled after the last sample.
        if (_disposed || ct.IsCancellationRequested)
        {
            return;
        }

        string? oldIp = Confirmed?.Ip;
        _candidateIp = null;
        // Candidate state is cleared here without cancelling, because this method owns the token
        // that is finishing.
        _candidateCts?.Dispose();
        _candidateCts = null;
        Confirmed = candidate;
        if (oldIp is not null)
        {
            _log("[NETWORK] 새 IP 안정화 확인 완료");
        }
        ConfirmedChanged?.Invoke(candidate, oldIp);
    }

    private Task<ScanNetworkInfo?> SnapshotAsync()
    {
        (string? savedIp, string? adapterId) = _selection();
        // The selection is read on the calling thread; only the resolution runs on the thread
        // pool.
        return Task.Run(() => ScanNetworkLocator.Resolve(savedIp, adapterId));
    }

    private void CancelCandidate()
    {
        _candidateIp = null;
        if (_candidateCts is not null)
        {
            try
            {
                // If the source was already disposed this throws ObjectDisposedException, which is
                // ignored so that it is still released.
                _candidateCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            _candidateCts.Dispose();
            _candidateCts = null;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so that in-flight CheckAsync and StabilizeAsync calls stop at their next
        // _disposed check.
        _disposed = true;
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        _periodic.Dispose();
        CancelCandidate();
    }
}
