/*
 * Checks pending address-book updates against the copier before any automatic change is allowed.
 * VerifyAllAsync filters and de-duplicates the candidates, then runs VerifyOneAsync on them
 * strictly one at a time under a single-slot semaphore. Each check follows a fixed order: Remote
 * UI reachability through the identify delegate, a Canon response, stored admin credentials, an
 * address-book read, the Remote UI generation, and finally the slot entry check. A model mismatch
 * is only logged; the other failing steps end the check. Every outcome is a copy of the input
 * record made with `with` and is handed back through onResult, so the class keeps no per-device
 * state.
 */
using System.Text.RegularExpressions;

namespace ValvoVia.Services;

/// <summary>
/// Admin login passed to the address-book reader; a null from the credentials delegate puts the
/// check on hold before any read is attempted.
/// </summary>
public sealed record CanonAdminCredentials(string User, string Password);

/// <summary>
/// IP 변경 재확인을 하기 전, 현재 복합기의 주소록 URL을 먼저 확인하는 검증기.
/// 확인이 성공해야만 자동 수정으로 넘어간다.
/// </summary>
public sealed class PendingAddressBookVerifier
{
    /// <summary>
    /// Written to both Reason and VerificationReason when the device does not answer on Remote UI.
    /// </summary>
    public const string NotReachableReason = "현재 네트워크에서 복합기 Remote UI에 연결할 수 없음";
    /// <summary>
    /// Used only as VerificationReason; that result leaves Status and VerifiedAt untouched, so the
    /// item stays a candidate.
    /// </summary>
    public const string NoCredentialsReason = "관리자 인증정보가 없어 주소록 확인 보류";

    private readonly Func<string, CancellationToken, Task<CanonDevice>> _identify;
    private readonly Func<string, CanonAdminCredentials, CancellationToken, Task<AddressBookReadResult>> _readAddressBook;
    /// <summary>
    /// Called once per device rather than once per session, so credentials supplied while a session
    /// runs are used for later devices.
    /// </summary>
    private readonly Func<CanonAdminCredentials?> _credentials;
    private readonly Action<string> _log;
    /// <summary>
    /// Clock used for VerifiedAt stamps; it defaults to DateTimeOffset.Now and can be injected for
    /// deterministic tests.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Single permit: held for the whole of VerifyAllAsync and released in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PendingAddressBookVerifier(
        Func<string, CancellationToken, Task<CanonDevice>> identify,
        Func<string, CanonAdminCredentials, CancellationToken, Task<AddressBookReadResult>> readAddressBook,
        Func<CanonAdminCredentials?> credentials,
        Action<string> log,
        Func<DateTimeOffset>? now = null)
    {
        _identify = identify;
        _readAddressBook = readAddressBook;
        _credentials = credentials;
        _log = log;
        _now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// CurrentCount drops to 0 only while a VerifyAllAsync session holds the permit.
    /// </summary>
    public bool IsRunning => _gate.CurrentCount == 0;

    /// <summary>
    /// 검증이 필요한 후보만 고른다. 이미 검증된 항목은 제외한다.
    /// </summary>
    public static bool NeedsVerification(PendingAddressBookUpdate item) =>
        item.Status == PendingAddressBookUpdateStatus.Pending && item.VerifiedAt is null;

    /// <summary>
    /// 검증 대상을 한 대씩 순서대로 — 동시에 여러 대를 호출하지 않는다.
    /// 세션이 이미 진행 중이면 실행하지 않는다.
    /// </summary>
    public async Task<bool> VerifyAllAsync(
        IReadOnlyList<PendingAddressBookUpdate> items,
        Action<PendingAddressBookUpdate, PendingAddressBookUpdate> onResult,
        CancellationToken ct)
    {
        // A zero timeout makes this a try-acquire: a second caller gets false at once instead of
        // queueing behind the running session.
        if (!await _gate.WaitAsync(0, ct))
        {
            _log("[NETWORK] 주소록 검증이 이미 진행 중입니다 - 중복 실행하지 않습니다.");
            return false;
        }

        try
        {
            // Keeps the first item for each (CopierIp, Slot, AddressBookName) key; later
            // duplicates are neither checked nor reported through onResult.
            var targets = items.Where(NeedsVerification)
                .GroupBy(i => (i.CopierIp, i.Slot, i.AddressBookName))
                .Select(g => g.First()).ToList();
            // An empty candidate list still counts as a completed session and returns true.
            if (targets.Count == 0)
            {
                return true;
            }

            _log($"[NETWORK] PC IP 변경 후보 검증 시작 ({targets.Count}대, 한 대씩 순서대로, 주소록 수정 없음)");
            foreach (var item in targets)
            {
                // Cancellation is checked between devices; the throw still passes through the
                // finally block, so the gate is released.
                ct.ThrowIfCancellationRequested();
                var verified = await VerifyOneAsync(item, ct);
                onResult(item, verified);
            }

            _log("[NETWORK] PC IP 변경 후보 검증 종료");
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>검증 후보 1대를 확인한다. 성공 시에만 IP 변경 시도로 넘어갈 수 있다.</summary>
    public async Task<PendingAddressBookUpdate> VerifyOneAsync(PendingAddressBookUpdate item, CancellationToken ct)
    {
        var model = item.Model ?? "Canon (모델 미확인)";
        var label = $"{model} / {item.CopierIp}";

        // 1) 같은 IP에 Canon Remote UI가 응답하는지 확인 — 응답이 없으면 자동수정하지 않는다.
        CanonDevice? identified;
        // The filter lets OperationCanceledException through only when ct itself is cancelled; any
        // other exception, including a timeout-style cancellation, is treated as the device not
        // answering.
        try
        {
            identified = await _identify(item.CopierIp, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log($"[NETWORK] {label} 접근 확인 오류: {ex.Message}");
            identified = null;
        }

        // A device with only RAW 9100 open still counts as unreachable, because the later steps
        // need Remote UI.
        if (identified is null || !identified.RemoteUiOpen)
        {
            _log($"[NETWORK] {label} 접근 불가" +
                 (identified is { RawOpen: true } ? " (RAW 9100은 응답, Remote UI 8000 응답 없음)" : ""));
            _log("[NETWORK] 주소록 자동수정 보류");
            // Only this branch changes Status to NotReachable; VerifiedAt is stamped, so
            // NeedsVerification drops the item.
            return item with
            {
                Status = PendingAddressBookUpdateStatus.NotReachable,
                Reason = NotReachableReason,
                Reachable = false,
                Verified = false,
                VerifiedAt = _now(),
                VerificationReason = NotReachableReason
            };
        }

        _log($"[NETWORK] {label} 접근 가능 (Remote UI 8000{(identified.RawOpen ? ", RAW 9100" : "")})");
        // Unlike NotReachable, a hold keeps Status unchanged but sets VerifiedAt, which also
        // removes the item from later sessions.
        if (!identified.IsCanon)
        {
            return Hold(item, model, "Canon Remote UI 응답이 아닙니다. 같은 IP에 다른 장비가 있을 수 있습니다.");
        }

        // 모델 표시가 달라도 중단하지 않는다 — Remote UI 세대와 주소록 항목으로 확인한다.
        if (!ModelLooksSame(item.Model, identified.DisplayModel))
        {
            _log($"[NETWORK] 참고: 모델 표시가 등록 당시와 다릅니다 (기록 {item.Model} / 현재 {identified.DisplayModel}). " +
                 "Remote UI 세대와 주소록 항목으로 확인합니다.");
        }

        // 2) 기존 주소록 읽기 권한 없이는 안전하게 확인할 수 없다.
        var credentials = _credentials();
        if (credentials is null)
        {
            _log("[NETWORK] 관리자 인증정보가 없어 주소록 자동수정 보류");
            // VerifiedAt is not set here, so an item that entered with VerifiedAt null is checked
            // again on the next session once credentials exist.
            return item with { Reachable = true, Verified = false, VerificationReason = NoCredentialsReason };
        }

        // 3) 주소록에 기존 URL이 있는지, 주소가 올바른지 확인한다.
        AddressBookReadResult read;
        // Caller cancellation is rethrown; every other read failure, such as a login error,
        // becomes a hold carrying the exception message.
        try
        {
            read = await _readAddressBook(item.CopierIp, credentials, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return Hold(item, model, $"Remote UI 로그인 또는 주소록 읽기 실패: {ex.Message}");
        }

        // 등록할 때 확인한 세대(Standard=신형 / Legacy=구형)와 다른 형식이면 같은 장비가 아니라고 보고
        // 자동 변경하지 않는다. 기록이 없거나 판별할 수 없으면 이 검사는 건너뛴다.
        if (IsKnownProfile(item.Profile) && IsKnownProfile(read.Profile) && item.Profile != read.Profile)
        {
            return Hold(item, model,
                $"Remote UI 세대가 등록 당시와 다릅니다 (등록 {item.Profile} / 현재 {read.Profile}). 다른 장비일 수 있습니다.");
        }

        // Reached when both profiles match, or the recorded one is unknown; an unreadable current
        // profile always holds, so it is never accepted on trust.
        if (!IsKnownProfile(read.Profile))
        {
            return Hold(item, model, "Remote UI 세대를 판별하지 못했습니다.");
        }

        // The comparison of slot, name, old URL and new URL is delegated; only its Kind, Reason
        // and Slot are used below.
        var check = AddressBookEntryVerifier.Verify(read.Rows, item.Slot, item.AddressBookName,
            item.OldUrl, item.NewUrl);
        if (check.Slot is { } slot)
        {
            _log($"[NETWORK] 주소록 확인: 슬롯 {slot.Number} / {(slot.Name.Length > 0 ? slot.Name : slot.OneTouchName)}");
        }

        switch (check.Kind)
        {
            // Status stays Pending with Verified true; only VerifiedAt, the slot number and the
            // current host are filled in.
            case AddressBookEntryCheck.Verified:
                _log($"[NETWORK] 기존 URL 확인: {check.Slot.Host}");
                _log("[NETWORK] 자동수정 대상 검증 완료");
                return item with
                {
                    Reachable = true,
                    Verified = true,
                    VerifiedSlot = check.Slot.Number,
                    CurrentUrl = check.Slot.Host,
                    VerifiedAt = _now(),
                    VerificationReason = check.Reason
                };

            // The copier already points at the new URL, so the item is marked Updated directly and
            // no change is needed.
            case AddressBookEntryCheck.AlreadyCurrent:
                _log($"[NETWORK] {model} 주소록은 이미 현재 PC IP를 사용 중입니다.");
                return item with
                {
                    Status = PendingAddressBookUpdateStatus.Updated,
                    Reason = check.Reason,
                    Reachable = true,
                    Verified = true,
                    VerifiedSlot = check.Slot.Number,
                    CurrentUrl = check.Slot.Host,
                    VerifiedAt = _now(),
                    VerificationReason = check.Reason
                };

            // Any other outcome becomes a hold that records the matched slot, when there is one,
            // for display.
            default:
                return Hold(item, model, check.Reason, check.Slot);
        }
    }

    /// <summary>
    /// Shared exit for every hold after the device answered: it logs two lines and returns
    /// Reachable true, Verified false and a VerifiedAt stamp.
    /// </summary>
    private PendingAddressBookUpdate Hold(PendingAddressBookUpdate item, string model, string reason, AddressBookSlotInfo? slot = null)
    {
        _log($"[NETWORK] {model} 주소록 검증 보류");
        _log($"[NETWORK] {reason}");
        return item with
        {
            Reachable = true,
            Verified = false,
            VerifiedSlot = slot?.Number,
            CurrentUrl = slot?.Host,
            VerifiedAt = _now(),
            VerificationReason = reason
        };
    }

    /// <summary>
    /// Exact, case-sensitive match; null or any other value counts as unknown.
    /// </summary>
    private static bool IsKnownProfile(string? profile) =>
        profile == "Standard" || profile == "Legacy";

    /// <summary>
    /// Up to three capital letters, 3 to 5 digits and an optional trailing letter; the input is
    /// upper-cased before matching.
    /// </summary>
    private static readonly Regex ModelTokenPattern = new(@"[A-Z]{0,3}\d{3,5}[A-Z]?", RegexOptions.CultureInvariant);

    /// <summary>
    /// 등록 당시 모델과 현재 모델이 같은 계열로 보이는지 대략 확인한다.
    /// 모델 번호를 찾지 못하면 문자열 비교로 대신한다.
    /// </summary>
    public static bool ModelLooksSame(string? recorded, string? current)
    {
        // Missing data on either side is not treated as a mismatch.
        if (string.IsNullOrWhiteSpace(recorded) || string.IsNullOrWhiteSpace(current))
        {
            return true;
        }

        var a = ModelTokens(recorded);
        var b = ModelTokens(current);
        // With no model number on one side, the fallback is trimmed, case-insensitive equality of
        // the whole strings.
        if (a.Count == 0 || b.Count == 0)
        {
            return string.Equals(recorded.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        // One shared token is enough: "iR-ADV C5535" and "iR-ADV C5535 III" both yield C5535 and
        // match, while C3530 and C3525 do not.
        return a.Overlaps(b);
    }

    private static HashSet<string> ModelTokens(string text) =>
        ModelTokenPattern.Matches(text.ToUpperInvariant()).Select(m => m.Value).ToHashSet();
}
