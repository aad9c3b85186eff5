/*
 * Takes pending records for copiers whose scan-destination URL must move to the PC's new IP, and
 * edits each one only in its verified address-book slot through a Remote UI edit session.
 * UpdateAllAsync is the batch entry: under a non-waiting gate it filters items that are eligible
 * and due, then stops early if the feature is off, a profile's editor is not ready, credentials
 * are missing, the live PC IP no longer matches, or the scan server is not ready. Otherwise it
 * calls UpdateOneAsync for one copier at a time and passes each old/new record pair to onResult.
 * UpdateOneAsync repeats the guards, reads and checks the slot, sets the host, checks again just
 * before saving, then saves and re-reads. Failures go through Retryable, which counts attempts up
 * to MaxAttempts, or ManualReview, which fails at once; both return a changed copy of the record.
 */
using System.Net;
using System.Net.Sockets;
using ValvoVia.Automation;

namespace ValvoVia.Services;

/// <summary>
/// 나중에 수정 보류된 복합기의 기존 주소록 항목을 그 슬롯에서 수정합니다.
/// 슬롯을 확인하지 못하면 다른 항목을 찾지 않고 실패를 기록합니다.
/// </summary>
public sealed class PendingAddressBookUpdater
{
    /// <summary>
    /// Success, Retryable and ManualReview all add one attempt. An item with 2 attempts that fails
    /// again reaches 3, is marked Failed, and WhyNotEligible then rejects it.
    /// </summary>
    public const int MaxAttempts = 3;
    /// <summary>
    /// Used only when the re-read after saving is Unreadable or NotFound, which is treated as
    /// retryable.
    /// </summary>
    public const string SaveMismatchReason = "저장 후 주소가 예상 값과 일치하지 않습니다.";
    public const string DisabledLog = "[NETWORK] 주소록 자동수정 기능이 비활성화되어 실제 수정은 보류합니다.";

    private readonly Func<bool> _enabled;
    private readonly Func<ScanNetworkInfo?> _currentNetwork;
    /// <summary>
    /// Any exception except caller cancellation is treated as an unreachable copier, not as a
    /// crash.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<CanonDevice>> _identify;
    /// <summary>
    /// Returns null when the scan server at the given IP and URL is ready; otherwise returns text
    /// describing the problem.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<string?>> _checkScanServer;
    /// <summary>
    /// Keyed by profile name ("Standard" or "Legacy"); false means the copier is never contacted
    /// for that profile.
    /// </summary>
    private readonly Func<string, bool> _editorReady;
    private readonly Func<string, CanonAdminCredentials, CancellationToken,
        Task<IAddressBookEditSession>> _openSession;
    /// <summary>
    /// A null result defers the whole batch without contacting any copier.
    /// </summary>
    private readonly Func<CanonAdminCredentials?> _credentials;
    private readonly Action<string> _log;
    /// <summary>
    /// Supplies the time for IsDue and for every LastAttemptAt/UpdatedAt stamp; it defaults to the
    /// local clock.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// One permit, taken with a zero timeout in UpdateAllAsync, so an overlapping batch returns at
    /// once instead of waiting. UpdateOneAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PendingAddressBookUpdater(
        Func<bool> enabled, Func<ScanNetworkInfo?> currentNetwork,
        Func<string, CancellationToken, Task<CanonDevice>> identify,
        Func<string, string, CancellationToken, Task<string?>> checkScanServer,
        Func<string, bool> editorReady,
        Func<string, CanonAdminCredentials, CancellationToken, Task<IAddressBookEditSession>> openSession,
        Func<CanonAdminCredentials?> credentials, Action<string> log,
        Func<DateTimeOffset>? now = null)
    {
        _enabled = enabled;
        _currentNetwork = currentNetwork;
        _identify = identify;
        _checkScanServer = checkScanServer;
        _editorReady = editorReady;
        _openSession = openSession;
        _credentials = credentials;
        _log = log;
        _now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// True only while UpdateAllAsync holds the single permit.
    /// </summary>
    public bool IsRunning => _gate.CurrentCount == 0;

    /// <summary>자동수정 대상이 될 수 없는 이유. 대상이 가능하면 null.</summary>
    public static string? WhyNotEligible(PendingAddressBookUpdate item)
    {
        if (item.Status != PendingAddressBookUpdateStatus.Pending)
            return "Pending 상태가 아님";
        if (!item.Verified)
            return "읽기 전용 검증(Verified)이 완료되지 않음";
        if (item.FailureKind == PendingAddressBookFailureKind.ManualReview)
            return "사용자 확인이 필요한 항목";
        if (item.UpdateAttempts >= MaxAttempts)
            return "재시도 한도 초과";
        if (!IsIPv4(item.CopierIp))
            return "복합기 IP를 확인할 수 없음";
        if (item.Profile is not ("Standard" or "Legacy"))
            return "Remote UI 세대가 확인되지 않음";
        if (string.IsNullOrWhiteSpace(item.VerifiedSlot))
            return "저장 슬롯이 확인되지 않음";
        if (string.IsNullOrWhiteSpace(item.AddressBookName))
            return "주소록 이름이 없음";
        // A null CurrentUrl means nothing was read during verification, so the item is not
        // eligible.
        if (item.CurrentUrl == null || !AddressBookMatcher.SameUrl(item.CurrentUrl, item.OldUrl))
            return "검증 당시 주소가 기존 URL과 다름";

        if (!IsIPv4(item.NewPcIp)
            || AddressBookIpChangePlanner.ReplaceHost(item.OldUrl, item.NewPcIp) is not { } expected
            || expected != item.NewUrl)
            return "새 URL이 정상적으로 계산되지 않음";

        return null;
    }

    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Items never attempted are due at once. If the last attempt was at 10:00, the item is not due
    /// at 10:09 and is due from 10:10.
    /// </summary>
    public static bool IsDue(PendingAddressBookUpdate item, DateTimeOffset now)
        => WhyNotEligible(item) == null
           && (item.LastAttemptAt is not { } last || now - last >= RetryInterval);

    /// <summary>
    /// 재시도 시점이 된 대기 항목을 자동수정 ON일 때 현재 PC IP 기준으로 한 대씩 수정합니다.
    /// </summary>
    public async Task<AddressBookUpdateRunSummary> UpdateAllAsync(
        IReadOnlyList<PendingAddressBookUpdate> items,
        Action<PendingAddressBookUpdate, PendingAddressBookUpdate> onResult,
        CancellationToken ct)
    {
        var updated = new List<string>();
        var failed = new List<string>();
        var alreadyCurrent = 0;
        var retryLater = false;

        // A zero timeout means "skip if busy". The summary's first argument, false, marks that
        // nothing ran.
        if (!await _gate.WaitAsync(0, ct))
        {
            _log("[NETWORK] 주소록 자동수정이 이미 진행 중입니다 - 중복 실행하지 않습니다.");
            return new AddressBookUpdateRunSummary(false, updated, failed, 0,
                RetryLater: false, IpChanged: false);
        }

        try
        {
            var now = _now();

            // Duplicates by copier, Slot and name collapse to the first one in input order. The
            // later copies are neither processed nor passed to onResult.
            var allEligible = items.Where(i => WhyNotEligible(i) == null)
                .GroupBy(i => (i.CopierIp, i.Slot, i.AddressBookName))
                .Select(g => g.First()).ToList();

            var targets = allEligible.Where(i => IsDue(i, now)).ToList();
            // Eligible items that are still inside their retry interval make the summary ask for a
            // later run.
            retryLater = allEligible.Count > targets.Count;

            // Reads the shared lists and counters when it is called, so each early return reports
            // the progress up to that point.
            AddressBookUpdateRunSummary Finish(bool ipChanged = false) =>
                new(true, updated, failed, alreadyCurrent, retryLater, ipChanged);

            if (targets.Count == 0)
                return Finish();

            if (!_enabled())
            {
                _log(DisabledLog);
                // While the feature is off, the summary does not ask for a retry, even if some
                // items are waiting.
                retryLater = false;
                return Finish();
            }

            // Remote UI 세대별로 기존 주소록 편집 화면 자료(DOM)가 준비됐는지 — 준비 전에는
            // 복합기에 접속조차 하지 않고 안내만 남깁니다.
            foreach (var profile in targets.Select(t => t.Profile)
                         .Distinct().Where(p => !_editorReady(p)))
            {
                var profileTargets = targets.Where(t => t.Profile == profile);
                _log($"[NETWORK] {string.Join(", ", profileTargets.Select(DisplayName))}: {ProfileName(profile)} 기존 주소록 편집 화면 자료(DOM)가 아직 없어 자동수정 보류 - 복합기에 접속하지 않았습니다.");
            }
            // Targets whose profile editor is not ready are dropped silently here; the loop above
            // has already logged them.
            targets = targets.Where(t => _editorReady(t.Profile)).ToList();
            if (targets.Count == 0)
                return Finish();

            // Fetched once and reused for every copier in this batch.
            var credentials = _credentials();
            if (credentials == null)
            {
                _log("[NETWORK] 관리자 인증정보가 없어 주소록 자동수정 보류");
                return Finish();
            }

            // 수정할 스캔 서버(새 IP)를 자료의 URL에서 모읍니다.
            var newIps = targets.Select(t => t.NewPcIp).Distinct().ToList();

            // 조사 사이에 PC IP가 바뀌면 최신 네트워크에서 계획을 다시 만듭니다.
            // IP가 다르면 복합기에 접속하지 않습니다.
            var live = _currentNetwork();
            if (live == null || !newIps.Contains(live.Ip))
            {
                _log($"[NETWORK] 현재 PC IP({live?.Ip ?? "없음"})가 자동수정 대상 IP({string.Join(", ", newIps)})와 달라 수정하지 않습니다. 최신 IP 기준으로 다시 계획합니다.");
                return Finish(ipChanged: true);
            }
            targets = targets.Where(t => t.NewPcIp == live.Ip).ToList();

            // Only the first target's NewUrl is checked. targets cannot be empty here, because
            // live.Ip is one of the new IPs.
            var scanServerProblem = await _checkScanServer(live.Ip, targets[0].NewUrl, ct);
            if (scanServerProblem != null)
            {
                _log($"[NETWORK] 새 IP({live.Ip})에서 스캔 서버(WebDAV)가 준비되지 않아 주소록 자동수정 보류: {scanServerProblem}");
                retryLater = true;
                return Finish();
            }

            _log($"[NETWORK] 주소록 자동수정 시작 ({targets.Count}대, 한 대씩 순서대로)");
            foreach (var item in targets)
            {
                // Cancellation is checked between copiers; records already finished have already
                // gone to onResult.
                ct.ThrowIfCancellationRequested();
                var (next, outcome) = await UpdateOneAsync(item, credentials, ct);
                // The caller gets both the original and the new record so it can store the result
                // before the next copier starts.
                onResult(item, next);

                // Deferred outcomes match no case, so they are neither counted nor listed.
                switch (outcome)
                {
                    case AddressBookUpdateOutcome.Updated:
                        updated.Add(DisplayName(item));
                        break;
                    case AddressBookUpdateOutcome.AlreadyCurrent:
                        alreadyCurrent++;
                        break;
                    case AddressBookUpdateOutcome.RetryableFailure:
                        // 같은 실행 안에서는 다시 시도하지 않습니다. 대기 항목만 다음 실행에 맡깁니다.
                        if (next.Status == PendingAddressBookUpdateStatus.Pending)
                            retryLater = true;
                        else
                            failed.Add(DisplayName(item));
                        break;
                    case AddressBookUpdateOutcome.ManualReview:
                        failed.Add(DisplayName(item));
                        break;
                    // Returns at once, so later copiers are not attempted in this run.
                    case AddressBookUpdateOutcome.IpChanged:
                        _log("[NETWORK] PC IP가 다시 바뀌어 남은 자동수정을 중단합니다. 최신 IP 기준으로 다시 계획합니다.");
                        return Finish(ipChanged: true);
                }
            }

            _log("[NETWORK] 주소록 자동수정 종료");
            return Finish();
        }
        finally
        {
            // Runs on every early return inside the try, so the gate is always released.
            _gate.Release();
        }
    }

    /// <summary>한 대의 복합기를 처리합니다. 저장했다면 저장 후 읽기 전용 검증까지 포함합니다.</summary>
    public async Task<(PendingAddressBookUpdate Next, AddressBookUpdateOutcome Outcome)> UpdateOneAsync(
        PendingAddressBookUpdate item, CanonAdminCredentials credentials, CancellationToken ct)
    {
        // Each guard is repeated here so it also holds when this method is called directly.
        // Deferred returns the item unchanged, so no attempt or timestamp is recorded.
        var name = DisplayName(item);
        if (!_enabled())
        {
            _log(DisabledLog);
            return (item, AddressBookUpdateOutcome.Deferred);
        }

        if (WhyNotEligible(item) is { } why)
        {
            _log($"[NETWORK] {name} 자동수정 대상 아님: {why}");
            return (item, AddressBookUpdateOutcome.Deferred);
        }

        if (!_editorReady(item.Profile))
        {
            _log($"[NETWORK] {name}: {ProfileName(item.Profile)} 기존 주소록 편집 화면 자료(DOM)가 아직 없어 자동수정 보류 - 복합기에 접속하지 않았습니다.");
            return (item, AddressBookUpdateOutcome.Deferred);
        }

        var network = _currentNetwork();
        // Returns the item unchanged and logs nothing; the batch loop logs the IP change and
        // stops.
        if (network == null || network.Ip != item.NewPcIp)
            return (item, AddressBookUpdateOutcome.IpChanged);
        if (!network.IsSameSubnet(item.CopierIp))
        {
            _log($"[NETWORK] {name} 복합기({item.CopierIp})가 현재 PC 네트워크에 없어 자동수정 보류");
            return (item, AddressBookUpdateOutcome.Deferred);
        }

        CanonDevice? identity;
        // The filter lets caller cancellation propagate; any other failure becomes a null identity
        // and a retryable result with Reachable set to false.
        try { identity = await _identify(item.CopierIp, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            identity = null;
        }
        if (identity is not { RemoteUiOpen: true })
            return Retryable(item, name, "현재 네트워크에서 복합기 Remote UI에 연결할 수 없음", reachable: false);
        // A non-Canon reply at this IP goes to manual review rather than retry.
        if (!identity.IsCanon)
            return ManualReview(item, name, "Canon Remote UI 응답이 아닙니다. 같은 IP에 다른 장비가 있을 수 있습니다.");

        _log($"[NETWORK] {name} 주소록 자동수정 시작");

        _log($"[NETWORK] 슬롯 {item.VerifiedSlot} / {item.AddressBookName}");
        _log($"[NETWORK] {item.OldUrl} → {item.NewUrl}");

        IAddressBookEditSession? session = null;
        try
        {
            // The flag is checked again because it may have been switched off while the copier was
            // being identified.
            if (!_enabled())
            {
                _log(DisabledLog);
                return (item, AddressBookUpdateOutcome.Deferred);
            }

            // A failure whose message contains the login-failure text goes to manual review; any
            // other connection failure is retryable.
            try { session = await _openSession(item.CopierIp, credentials, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return ex.Message.Contains("로그인 실패", StringComparison.Ordinal)
                    ? ManualReview(item, name, "로그인 실패 - 관리자 ID/비밀번호를 확인해주세요.")
                    : Retryable(item, name, $"Remote UI 접속 실패: {ex.Message}", reachable: true);
            }

            // 세대가 바뀌었으면 셀 열 번호가 이 항목의 슬롯이 아닐 수 있습니다.
            if (session.Profile != item.Profile)
                return ManualReview(item, name, $"Remote UI 세대가 등록 당시와 다릅니다 (등록 {item.Profile} / 현재 {session.Profile}).");

            // 확인한 슬롯 하나만 찾습니다. 다른 위치의 같은 명칭/주소는 건드리지 않습니다.
            var check = AddressBookEntryVerifier.Verify(
                await session.ReadRowsAsync(ct), item.VerifiedSlot, item.AddressBookName,
                item.OldUrl, item.NewUrl);
            // AlreadyCurrent counts as success without opening the entry. Verified continues only
            // when SameSlot matches. Every other kind fails for manual review and clears Verified,
            // so WhyNotEligible rejects the item afterwards.
            switch (check.Kind)
            {
                case AddressBookEntryCheck.AlreadyCurrent:
                    _log($"[NETWORK] {name} 주소록이 이미 새 주소({check.Slot!.Host})입니다 - 수정 버튼을 누르지 않았습니다.");
                    return (Succeeded(item, check.Slot, "주소록이 이미 새 주소 사용 중"),
                        AddressBookUpdateOutcome.AlreadyCurrent);

                case AddressBookEntryCheck.Verified:
                    if (!SameSlot(check.Slot!.Number, item.VerifiedSlot))
                        return ManualReview(item, name, $"확인된 슬롯 번호가 다릅니다 (검증 {item.VerifiedSlot} / 현재 {check.Slot!.Number}).");
                    break;

                case AddressBookEntryCheck.Unreadable:
                    // 읽기는 수정 버튼을 누르기 전에만 하므로 다시 시도해도 복합기를 망가뜨리지 않습니다.
                    return Retryable(item, name, check.Reason, reachable: true);

                default:
                    return ManualReview(item, name, check.Reason, verifiedNoLonger: true);
            }

            // Name and host are both checked on the opened form, so a slot reused by another entry
            // is not overwritten.
            var form = await session.OpenEntryAsync(item.VerifiedSlot, ct);
            if (form.Name == null || form.Name.Trim() != item.AddressBookName.Trim())
                return ManualReview(item, name, $"편집 화면의 명칭({form.Name ?? "확인 불가"})이 저장된 이름과 다릅니다.");
            if (form.Host == null || !AddressBookMatcher.SameUrl(form.Host, item.OldUrl))
                return ManualReview(item, name, $"편집 화면의 주소({form.Host ?? "확인 불가"})가 기존 URL과 다릅니다.", verifiedNoLonger: true);

            // The new host is rebuilt from the host actually shown on the form, not copied from
            // NewUrl, and must still equal NewUrl through SameUrl.
            if (AddressBookIpChangePlanner.ReplaceHost(form.Host, item.NewPcIp) is not { } expectedHost
                || !AddressBookMatcher.SameUrl(expectedHost, item.NewUrl))
                return ManualReview(item, name, "편집 화면의 주소로 새 URL을 계산할 수 없습니다.");

            // Uses the value the field holds after input; anything other than the exact expected
            // host, after trimming, stops before saving.
            var enteredHost = await session.SetHostAsync(expectedHost, ct);
            if (enteredHost == null || enteredHost.Trim() != expectedHost)
                return ManualReview(item, name, "호스트명 입력란에 새 주소가 정확히 입력되지 않았습니다. 저장하지 않았습니다.");

            // OFF로 바뀌었거나 PC IP가 바뀌었으면 저장 버튼을 누르지 않습니다.
            var networkBeforeSave = _currentNetwork();
            if (networkBeforeSave == null || networkBeforeSave.Ip != item.NewPcIp)
            {
                _log($"[NETWORK] 저장 직전 PC IP가 {item.NewPcIp} → {networkBeforeSave?.Ip ?? "없음"}(으)로 바뀌어 저장하지 않았습니다.");
                return (item, AddressBookUpdateOutcome.IpChanged);
            }
            if (!_enabled())
            {
                _log("[NETWORK] 주소록 자동수정 기능이 비활성화되어 실제 수정은 보류합니다. (저장 직전 OFF 확인 - 저장하지 않음)");
                return (item, AddressBookUpdateOutcome.Deferred);
            }

            // A save that throws is still only retryable, and the next run starts with a fresh
            // read.
            try { await session.SaveAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return Retryable(item, name, $"저장 버튼 처리 실패: {ex.Message}", reachable: true);
            }
            _log("[NETWORK] 주소록 저장 완료");

            // 저장 직후 다시 읽어 새 주소를 확인하기 전에는 완료로 표시하지 않습니다.
            var after = AddressBookEntryVerifier.Verify(
                await session.ReadRowsAsync(ct), item.VerifiedSlot, item.AddressBookName,
                item.OldUrl, item.NewUrl);
            // Success needs AlreadyCurrent in the same slot. Unreadable or NotFound retries; any
            // other mismatch goes to manual review and clears Verified.
            if (after.Kind != AddressBookEntryCheck.AlreadyCurrent || !SameSlot(after.Slot!.Number, item.VerifiedSlot))
                return after.Kind is AddressBookEntryCheck.Unreadable or AddressBookEntryCheck.NotFound
                    ? Retryable(item, name, SaveMismatchReason)
                    : ManualReview(item, name, $"저장 후 주소가 예상 값과 일치하지 않습니다. {after.Reason}", verifiedNoLonger: true);

            _log("[NETWORK] 저장 결과 재확인 완료");
            _log($"[NETWORK] {name} 스캔 주소 자동수정 성공");
            return (Succeeded(item, after.Slot!, "자동수정 완료 (저장 후 재확인)"),
                AddressBookUpdateOutcome.Updated);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (CanonDomRequiredException dom)
        {
            return ManualReview(item, name, $"편집 화면 구조 확인 필요: {dom.Message}");
        }
        catch (Exception ex)
        {
            // 화면/팝업 창이 사라지는 등 Remote UI 연결·편집 중 오류는 한도 안에서 다시 시도합니다.
            return Retryable(item, name, $"Remote UI 연결 끊김 또는 화면 오류: {ex.Message}");
        }
        finally
        {
            // The session is disposed on every path once it has been opened, including early
            // returns and exceptions.
            if (session is not null) await session.DisposeAsync();
        }
    }

    /// <summary>
    /// Counts one attempt and clears FailureKind. CurrentUrl takes the host read back from the
    /// slot, or NewUrl when no slot is given. _now is read twice, so the two stamps can differ
    /// slightly.
    /// </summary>
    private PendingAddressBookUpdate Succeeded(PendingAddressBookUpdate item,
        AddressBookSlotInfo? slot, string reason) => item with
    {
        Status = PendingAddressBookUpdateStatus.Updated,
        Reason = reason,
        Reachable = true,
        CurrentUrl = slot?.Host ?? item.NewUrl,
        LastAttemptAt = _now(),
        UpdateAttempts = item.UpdateAttempts + 1,
        FailureKind = null,
        UpdatedAt = _now(),
    };

    /// <summary>
    /// With UpdateAttempts at 2, attempts becomes 3, which is exhausted: the status is Failed,
    /// FailureKind is ManualReview and the reason gets the count prefix. Below the limit the item
    /// stays Pending and becomes due again after RetryInterval.
    /// </summary>
    private (PendingAddressBookUpdate Next, AddressBookUpdateOutcome Outcome) Retryable(
        PendingAddressBookUpdate item, string name, string reason, bool reachable = true)
    {
        var attempts = item.UpdateAttempts + 1;
        var exhausted = attempts >= MaxAttempts;
        _log($"[NETWORK] {name} 주소록 자동수정 실패");
        _log($"[NETWORK] 이유: {reason}");
        _log(exhausted
            ? $"[NETWORK] {attempts}회 시도했지만 실패해 자동 재시도를 멈춥니다. 프로그램에서 확인해주세요."
            : $"[NETWORK] 일시 오류로 보고 {RetryInterval.TotalMinutes:0}분 뒤 다시 시도합니다 ({attempts}/{MaxAttempts}).");

        return (item with
        {
            Status = exhausted ? PendingAddressBookUpdateStatus.Failed : PendingAddressBookUpdateStatus.Pending,
            Reason = exhausted ? $"재시도 {attempts}회 실패: {reason}" : reason,
            Reachable = reachable,
            UpdateAttempts = attempts,
            LastAttemptAt = _now(),
            FailureKind = exhausted ? PendingAddressBookFailureKind.ManualReview : PendingAddressBookFailureKind.Retryable,
        }, AddressBookUpdateOutcome.RetryableFailure);
    }

    /// <summary>
    /// Always Failed with FailureKind ManualReview, so WhyNotEligible rejects it. Verified is
    /// cleared only when verifiedNoLonger is set; otherwise its earlier value is kept.
    /// </summary>
    private (PendingAddressBookUpdate Next, AddressBookUpdateOutcome Outcome) ManualReview(
        PendingAddressBookUpdate item, string name, string reason, bool verifiedNoLonger = false)
    {
        _log($"[NETWORK] {name} 주소록 자동수정 실패");
        _log($"[NETWORK] 이유: {reason}");
        _log("[NETWORK] 안전을 위해 자동으로 다시 시도하지 않습니다. 복합기 주소록을 확인해주세요.");

        return (item with
        {
            Status = PendingAddressBookUpdateStatus.Failed,
            Reason = reason,
            Reachable = true,
            Verified = !verifiedNoLonger && item.Verified,
            UpdateAttempts = item.UpdateAttempts + 1,
            LastAttemptAt = _now(),
            FailureKind = PendingAddressBookFailureKind.ManualReview,
        }, AddressBookUpdateOutcome.ManualReview);
    }

    /// <summary>
    /// With no model the name is "Canon" plus the IP. A model without "Canon" (case-insensitive)
    /// gets that prefix, and a model that already has it is used as it is.
    /// </summary>
    public static string DisplayName(PendingAddressBookUpdate item)
    {
        var model = item.Model?.Trim();
        if (string.IsNullOrEmpty(model))
            return $"Canon {item.CopierIp}";
        return model.Contains("Canon", StringComparison.OrdinalIgnoreCase)
            ? model
            : $"Canon {model}";
    }

    /// <summary>
    /// Unknown profile names pass through unchanged.
    /// </summary>
    private static string ProfileName(string profile) => profile switch
    {
        "Legacy" => "C33 계열(Legacy)",
        "Standard" => "C55 계열(Standard)",
        _ => profile,
    };

    /// <summary>
    /// Accepts only IPv4 addresses; IPv6 text and null both return false.
    /// </summary>
    private static bool IsIPv4(string? ip)
        => IPAddress.TryParse(ip, out var a) && a.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// Equal after trimming, or numerically equal, so "03" and "3" count as the same slot.
    /// </summary>
    internal static bool SameSlot(string a, string b)
        => a.Trim() == b.Trim()
           || int.TryParse(a.Trim(), out var x) && int.TryParse(b.Trim(), out var y) && x == y;
}
