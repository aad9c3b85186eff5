/*
 * Uses a browser wrapper to drive a Canon Remote UI and place a WebDAV file recipient in the
 * one-touch address book. RegisterWebDavAsync connects and logs in. It then looks for entries
 * whose name or one-touch name equals the new name, first on the shown list page and then across
 * every page. With no match, the first unregistered slot is filled, saved and re-read. With
 * exactly one name match, HandleSingleSameNameAsync may delete that entry and register again in
 * the same slot. Any ambiguous case returns NeedsReview or DuplicateNames, or throws
 * CanonAutomationException. The page options are cached in _pages by the page scans and reused by
 * ShowPageOfAsync to navigate back to a slot's page.
 */
using System.Text.RegularExpressions;
using ValvoVia.Automation;
using ValvoVia.Models;

namespace ValvoVia.Services;

/// <summary>
/// 캐논 원터치(주소록) 자동화.
/// 표준 순서: 동일명칭 확인 → 원터치 슬롯의 미등록 항목 찾기 → 등록.
/// 진행 상황은 로그로 남기고, 삭제 확인창은 자체 처리한다.
/// </summary>
public sealed class CanonAddressBookService
{
    // 원터치 행 텍스트: 3자리 번호 + 나머지 표시 내용
    private static readonly Regex SlotPattern = new(@"^(\d{3})\s*(.*)$", RegexOptions.CultureInvariant);

    // 페이지 드롭다운 표시 범위(NNN-NNN)
    private static readonly Regex PageRange = new(@"^(\d{3})-(\d{3})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Limit for the entry name in ValidateEntry. It is also the password limit for every
    /// generation other than Standard.
    /// </summary>
    private const int MaxNameLength = 24;
    /// <summary>
    /// These limits are checked only by ValidateEntry, which runs on the replace path. An entry
    /// that would not fit becomes NeedsReview before any existing slot is opened.
    /// </summary>
    private const int MaxHostLength = 128;
    private const int MaxFolderPathLength = 255;
    private const int MaxUserLength = 128;

    private readonly CanonRemoteUiBrowser _browser;
    private readonly Action<string> _log;
    private readonly PerfTracker? _perf;
    /// <summary>
    /// Replaced on every RegisterWebDavAsync call. Generation reads it, so it reports Unknown until
    /// the first call creates a service.
    /// </summary>
    private CanonRemoteUiService? _ui;
    /// <summary>
    /// Page dropdown options stored by the all-page scan and by the empty-slot search.
    /// ShowPageOfAsync fetches them itself only while this is still null.
    /// </summary>
    private IReadOnlyList<UiOptionState>? _pages;
    /// <summary>
    /// Lifetime handed to AllowNextConfirm for the permit that lets the delete confirmation dialog
    /// be accepted.
    /// </summary>
    private static readonly TimeSpan DeleteConfirmLifetime = TimeSpan.FromSeconds(10);

    public CanonAddressBookService(CanonRemoteUiBrowser browser, Action<string> log, PerfTracker? perf = null)
    {
        _browser = browser;
        _log = log;
        _perf = perf;
    }

    // 성능 기록기 없이도 단계별 작업이 같은 모양으로 호출되도록 래핑한다.
    private Task MeasureAsync(string step, Func<Task> action) =>
        _perf is null ? action() : _perf.MeasureAsync(step, action);

    /// <summary>
    /// Value-returning overload, so a timed step such as the same-name scan can hand its tuple back
    /// to the caller.
    /// </summary>
    private Task<T> MeasureAsync<T>(string step, Func<Task<T>> action) =>
        _perf is null ? action() : _perf.MeasureAsync(step, action);

    /// <summary>
    /// ValidateEntry and the edit-screen lookup both depend on this, so they see the generation
    /// detected by the current connection.
    /// </summary>
    public CanonRemoteUiGeneration Generation => _ui?.Generation ?? CanonRemoteUiGeneration.Unknown;

    /// <summary>
    /// When replaceBlockedReason is set, any case that would delete and re-register returns
    /// NeedsReview with that text instead. Already-registered and review outcomes are unaffected.
    /// </summary>
    public async Task<CanonRegistrationResult> RegisterWebDavAsync(CanonRemoteUiSettings remote, CanonAddressBookEntry entry, CancellationToken ct, string? replaceBlockedReason = null)
    {
        // A fresh UI service per call. It is stored in _ui so that Generation reflects this
        // connection.
        var ui = new CanonRemoteUiService(_browser, _log) { Perf = _perf };
        _ui = ui;

        // Connect must come before login; login and every later step use the session opened here.
        await MeasureAsync("Remote UI 최초 접속", () => ui.ConnectAsync(remote, ct));
        await ui.LoginAsync(remote, ct);

        // 표준 절차: 동일명칭 확인 → 미등록 찾기 → 등록
        await ui.OpenOneTouchListAsync(ct);
        // Set inside the timed lambda when exactly one name match exists. The lambda's tuple only
        // carries a result or an empty slot, so this captured variable carries the third outcome
        // out of it.
        AddressBookSlotInfo? single = null;
        // Tuple meaning: a non-null Result ends the call with that result. A null Result with a
        // Slot continues to registration in that slot. Both null means a single name match held in
        // single.
        var (sameNameResult, slot) = await MeasureAsync<(CanonRegistrationResult? Result, CanonOneTouchSlot? Slot)>("동일명칭/빈 슬롯 검색", async () =>
        {
            var scan = await CheckSameNameAsync(entry, ct);
            // Two or more rows on the shown page carry the same name. Nothing is changed, and the
            // first match's number is reported.
            if (scan.NameMatches.Count >= 2)
            {
                return (new CanonRegistrationResult(CanonRegistrationOutcome.DuplicateNames, scan.NameMatches[0].Number,
                    entry.Name, scan.NameMatches), null);
            }
            // A row whose one-touch name equals the entry name blocks automation, even when a name
            // match also exists.
            if (scan.OneTouchOnly.Count > 0)
            {
                return (OneTouchOnlyReview(entry, scan), null);
            }
            // Exactly one name match is handed on. HandleSingleSameNameAsync repeats the check
            // across all pages before touching it.
            if (scan.NameMatches.Count == 1)
            {
                // 전체 페이지 확인은 기존 항목 처리 단계에서 다시 한다.
                single = scan.NameMatches[0];
                return (null, null);
            }
            if (scan.NameMatches.Count == 0 && scan.OneTouchOnly.Count == 0)
            {
                // A clean current page does not prove the name is free elsewhere, so the whole
                // book is scanned. A failed scan throws rather than risk creating a duplicate.
                var wider = await FindSameNameOnAllPagesAsync(entry, ct)
                    ?? throw new CanonAutomationException("주소록 전체 페이지의 같은 명칭을 확인하지 못해 등록하지 않고 중단합니다.");
                if (wider.NameMatches.Count >= 2)
                {
                    return (new CanonRegistrationResult(CanonRegistrationOutcome.DuplicateNames, wider.NameMatches[0].Number,
                        entry.Name, wider.NameMatches), null);
                }
                if (wider.OneTouchOnly.Count > 0)
                {
                    return (OneTouchOnlyReview(entry, wider), null);
                }
                // A single match found on another page takes the same single-match route as one
                // found on the shown page.
                if (wider.NameMatches.Count == 1)
                {
                    single = wider.NameMatches[0];
                    return (null, null);
                }
            }

            // Reached only when no page holds a matching name or one-touch name.
            _log("원터치 슬롯 검색");
            // Leaves the browser on the page holding the returned slot, so its RowIndex is valid
            // for the click below.
            var empty = await FindFirstEmptySlotAsync(ct);
            _log($"{empty.Number} 미등록 발견");
            return (null, empty);
        });
        if (sameNameResult is not null)
        {
            return sameNameResult;
        }
        if (single is not null)
        {
            // Only the single-match case reaches here. It may replace, return AlreadyRegistered,
            // or return NeedsReview.
            return await HandleSingleSameNameAsync(ui, remote, entry, single, replaceBlockedReason, ct);
        }

        // The TypeSelect control appearing is the sign that the new-recipient form opened. Without
        // it the call throws before anything is typed.
        await MeasureAsync("등록 화면 진입", async () =>
        {
            // 미등록 원터치 행의 링크가 신규 수신인 등록 화면으로 연결된다.
            if (!await _browser.ClickRowAsync(
                    CanonRemoteUiSelectors.SlotRow,
                    CanonRemoteUiSelectors.SlotLink,
                    slot!.RowIndex,
                    slot.RowText,
                    CanonRemoteUiSelectors.TypeSelect,
                    CanonRemoteUiService.PageTimeout,
                    ct))
            {
                // DescribeFailure adds the browser's own failure description to the message.
                throw new CanonAutomationException(_browser.DescribeFailure(
                    $"원터치 {slot.Number} 클릭 후 신규 수신인 등록 화면이 나타나지 않았습니다."));
            }
        });

        // 저장 후 원터치 목록으로 돌아오지 못했으면 원터치 목록으로 직접 복귀한다.
        await MeasureAsync("정보 입력", async () =>
        {
            // The destination form must be filled first, because the folder-settings button used
            // next is on that form.
            await FillFileDestinationAsync(ui, entry, ct);
            await FillFolderSettingsAsync(ui, entry, ct);
        });
        await MeasureAsync("저장", async () =>
        {
            // SaveAsync returns false when the list did not reappear. The list is then reopened so
            // VerifyAsync can read the rows.
            if (!await SaveAsync(entry, ct))
            {
                await ui.ReturnToOneTouchListAsync(remote, ct);
            }
        });
        // VerifyAsync reads only the rows currently shown and matches the slot by its three-digit
        // number text.
        await MeasureAsync("최종 확인", () => VerifyAsync(slot!, entry, ct));

        _log("주소록 자동등록 완료");
        // slot is non-null here, because every path that leaves slot null has already returned.
        return new CanonRegistrationResult(CanonRegistrationOutcome.Registered, slot!.Number, entry.Name);
    }

    // 원터치 목록에서 같은 명칭(원터치 명칭이 아님)의 항목을 찾는다. 한 페이지 기준.
    private async Task<SameNameScan> CheckSameNameAsync(CanonAddressBookEntry entry, CancellationToken ct)
    {
        // Reads only the shown page. A read problem throws instead of returning an empty result,
        // so an unreadable page is never treated as "no match".
        _log("동일 명칭 확인");
        var page = MatchSameName(await _browser.GetRowCellsAsync(CanonRemoteUiSelectors.SlotRow, ct), entry);
        if (page.Problem is not null)
        {
            throw new CanonAutomationException($"같은 명칭 여부를 확인할 수 없어 등록하지 않고 중단합니다. {page.Problem}");
        }
        foreach (var match in page.NameMatches)
        {
            _log($"원터치 {match.Number} '{match.Name}' - 같은 명칭, 주소 {match.Host}");
        }
        foreach (var other in page.OneTouchOnly)
        {
            _log($"원터치 {other.Number} - 명칭('{other.Name}')은 다르고 원터치 명칭만 같습니다.");
        }
        // The log distinguishes free, duplicate and single-match cases. The caller makes the
        // decision.
        if (page.NameMatches.Count == 0 && page.OneTouchOnly.Count == 0)
        {
            _log("같은 명칭 없음 - 빈 슬롯에 신규 등록합니다.");
        }
        else if (page.NameMatches.Count >= 2)
        {
            _log($"같은 명칭이 원터치 {string.Join(", ", page.NameMatches.Select(m => m.Number))}에 {page.NameMatches.Count}개 있습니다.");
        }
        return page;
    }

    // 원터치 행 → 명칭/원터치 명칭/주소 구분. 표시명은 TRIM된 값이므로 비교도 TRIM 기준.
    // 원터치 목록 행 칸: 1=번호, 3=명칭, 4=원터치 명칭, 5=주소.
    // 명칭/원터치 명칭 칸을 직접 비교한다.
    private static SameNameScan MatchSameName(
        IReadOnlyList<IReadOnlyList<string>> rows, CanonAddressBookEntry entry)
    {
        // No rows at all is reported as a problem, not as "no match", so a failed read cannot pass
        // as a free name.
        if (rows.Count == 0)
        {
            return new SameNameScan([], [], "원터치 목록 행을 읽지 못했습니다.");
        }
        var nameMatches = new List<AddressBookSlotInfo>();
        var oneTouchOnly = new List<AddressBookSlotInfo>();
        foreach (var row in rows)
        {
            // Unregistered slots carry no name and are skipped.
            if (AddressBookMatcher.IsEmptyRow(row))
            {
                continue;
            }
            // HostCell is the highest column read. One short row aborts the whole page scan
            // instead of being skipped.
            if (row.Count <= AddressBookMatcher.HostCell)
            {
                return new SameNameScan([], [], $"원터치 목록 행의 칸 수가 예상(6칸)과 다릅니다({row.Count}칸).");
            }
            var slot = new AddressBookSlotInfo(row[AddressBookMatcher.NumberCell].Trim(), row[AddressBookMatcher.NameCell].Trim(),
                row[AddressBookMatcher.OneTouchNameCell].Trim(), row[AddressBookMatcher.HostCell].Trim());
            // Name match takes priority. A row whose name and one-touch name both equal the entry
            // name counts only as a name match.
            if (SameText(slot.Name, entry.Name))
            {
                nameMatches.Add(slot);
            }
            else if (SameText(slot.OneTouchName, entry.Name))
            {
                oneTouchOnly.Add(slot);
            }
        }
        return new SameNameScan(nameMatches, oneTouchOnly);
    }

    /// <summary>
    /// Called only when OneTouchOnly is non-empty, so found is never empty and found[0] exists.
    /// Name matches are listed first, then the one-touch-only rows.
    /// </summary>
    private CanonRegistrationResult OneTouchOnlyReview(CanonAddressBookEntry entry, SameNameScan scan)
    {
        var numbers = string.Join(", ", scan.OneTouchOnly.Select(m => m.Number));
        var reason = $"원터치 {numbers}의 원터치 명칭만 '{entry.Name}'과(와) 같고 명칭은 다릅니다. 자동 삭제·갱신 대상으로 보지 않습니다.";
        _log("자동 처리하지 않음: " + reason);
        var found = scan.NameMatches.Concat(scan.OneTouchOnly).ToArray();
        return new CanonRegistrationResult(CanonRegistrationOutcome.NeedsReview, found[0].Number, entry.Name, found, reason);
    }

    // 같은 명칭의 기존 수신인을 발견했을 때: 수신인 종류를 확인하고 파일(프로토콜 FTP(6)/SMB(7)/WebDAV(12)) 또는 이메일일 때만 교체한다.
    // 그 외(종류를 알 수 없음, 다른 종류 등)는 삭제·덮어쓰기 없이 확인 필요로 중단한다.
    // replaceBlockedReason이 있으면 어떤 경우에도 삭제하지 않고 확인 필요로 중단한다.
    private async Task<CanonRegistrationResult> HandleSingleSameNameAsync(
        CanonRemoteUiService ui, CanonRemoteUiSettings remote, CanonAddressBookEntry entry,
        AddressBookSlotInfo found, string? replaceBlockedReason, CancellationToken ct)
    {
        // NumberStyles.None rejects signs and spaces. For example, "012" parses to 12, while "000"
        // is rejected by the positive check.
        if (!int.TryParse(found.Number, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var number) || number <= 0)
        {
            return Review($"원터치 번호({found.Number})를 해석할 수 없습니다.");
        }
        // Limits are checked before any screen is opened, so a bad entry never reaches the delete
        // step.
        var validation = ValidateEntry(entry);
        if (validation is not null)
        {
            return Review(validation);
        }

        // Edit-screen selectors are looked up by the generation name. An unknown or unconfirmed
        // generation stops before any detail screen is opened.
        var screens = CanonAddressBookEditSelectors.For(Generation.ToString());
        if (screens is null || !screens.Confirmed)
        {
            return Review($"Remote UI 세대({Generation})의 수신인 편집 화면 정보가 확인되지 않았습니다.");
        }

        // 전체 페이지에서 명칭이 같은 항목을 다시 확인한다(다른 페이지에 중복이 있을 수 있다).
        var wider = await MeasureAsync("전체 페이지 동일명칭 확인", () => FindSameNameOnAllPagesAsync(entry, ct));
        // Null means a page could not be switched to or read. The existing entry stays untouched.
        if (wider is null)
        {
            return Review("주소록 전체 페이지의 같은 명칭을 확인하지 못했습니다.");
        }
        if (wider.NameMatches.Count >= 2)
        {
            _log($"주소록 전체에서 같은 명칭이 원터치 {string.Join(", ", wider.NameMatches.Select(m => m.Number))}에 {wider.NameMatches.Count}개 있습니다.");
            return new CanonRegistrationResult(CanonRegistrationOutcome.DuplicateNames, wider.NameMatches[0].Number, entry.Name, wider.NameMatches);
        }
        if (wider.OneTouchOnly.Count > 0)
        {
            return OneTouchOnlyReview(entry, wider);
        }
        // The one match across all pages must equal the slot found at first. Any difference means
        // the list changed, so the call stops.
        if (wider.NameMatches.Count != 1 || wider.NameMatches[0] != found)
        {
            return Review("전체 페이지 확인 결과가 처음 확인한 원터치 항목과 다릅니다.");
        }
        // Same name and same URL means the entry is already in place, and nothing is deleted.
        if (AddressBookMatcher.SameUrl(found.Host, entry.HostUrl))
        {
            _log($"원터치 {found.Number}에 같은 명칭·같은 주소가 이미 있어 다시 등록하지 않습니다.");
            return new CanonRegistrationResult(CanonRegistrationOutcome.AlreadyRegistered, found.Number, entry.Name, [found]);
        }

        // The all-page scan left the browser on the last page, so the slot's own page is shown
        // again before its row is opened.
        if (!await ShowPageOfAsync(number, ct))
        {
            return Review($"원터치 {found.Number}이(가) 있는 목록 페이지로 돌아가지 못했습니다.");
        }

        // 기존 항목의 종류를 확인한다. 수정·저장·삭제 없이 상세·편집 화면만 연다.
        var form = await MeasureAsync("기존 항목 종류·프로토콜 확인", () => OpenEditorAsync(ui, screens, number, found, ct));
        // Email kind is returned only after ConfirmEmailRecipientAsync checks the slot number,
        // class and name. The list is restored before deletion starts.
        if (form.Kind == RecipientKind.Email)
        {
            await ReturnToListAsync(ui, remote, number, ct);
            if (replaceBlockedReason is not null)
            {
                return Review($"기존 수신인 종류 이메일. {replaceBlockedReason} 삭제하지 않았습니다.");
            }
            _log($"원터치 {found.Number} 기존 수신인 종류: 이메일 - 삭제 후 같은 슬롯에 WebDAV로 다시 등록합니다.");
            await ReplaceWithWebDavAsync(ui, remote, entry, found, number, ct);
            _log("주소록 자동교체 완료");
            return new CanonRegistrationResult(CanonRegistrationOutcome.Replaced, found.Number, entry.Name, [found]);
        }
        // For NotFile and Unknown, TryReturnToListAsync only logs a navigation failure, so the
        // review result is still returned.
        if (form.Kind != RecipientKind.File)
        {
            await TryReturnToListAsync(ui, remote, number, ct);
            return Review(form.Kind == RecipientKind.NotFile
                ? $"같은 명칭의 기존 수신인은 파일 수신인이 아닙니다({form.Detail}). 기존 항목을 변경하지 않았습니다."
                : $"같은 명칭의 기존 수신인 종류를 확인하지 못했습니다. 기존 항목을 변경하지 않았습니다. ({form.Detail})");
        }
        // The edit screen must show the same name and host as the list row. Otherwise the screen
        // may belong to another recipient.
        if (!SameText(form.Name, found.Name) || !SameText(form.Host, found.Host))
        {
            await ReturnToListAsync(ui, remote, number, ct);
            return Review($"원터치 {found.Number} 편집 화면의 명칭·호스트가 목록과 다릅니다.");
        }

        // 파일 수신인의 프로토콜 값: FTP(6)/SMB(7)/WebDAV(12).
        var protocol = form.Protocol?.Trim();
        // Ordinal comparison of the trimmed value. A null protocol leaves all three flags false
        // and leads to review.
        bool isWebDav = string.Equals(protocol, CanonAddressBookEditSelectors.ProtocolWebDav, StringComparison.Ordinal);
        bool isFtp = string.Equals(protocol, CanonAddressBookEditSelectors.ProtocolFtp, StringComparison.Ordinal);
        bool isSmb = string.Equals(protocol, CanonAddressBookEditSelectors.ProtocolSmb, StringComparison.Ordinal);

        // Returning before the protocol decision means every outcome below leaves the list on the
        // slot's page, which ReplaceWithWebDavAsync expects.
        await ReturnToListAsync(ui, remote, number, ct);

        if (!isWebDav && !isFtp && !isSmb)
        {
            return Review($"원터치 {found.Number}의 프로토콜 값({form.Protocol ?? "읽지 못함"})이 FTP(6)/SMB(7)/WebDAV(12)가 아닙니다.");
        }

        // The name is used only in log and review text. Every accepted protocol is replaced with
        // WebDAV.
        var protocolName = isWebDav ? "WebDAV" : isFtp ? "FTP" : "SMB";
        if (replaceBlockedReason is not null)
        {
            return Review($"기존 프로토콜 {protocolName}. {replaceBlockedReason} 삭제하지 않았습니다.");
        }
        _log($"원터치 {found.Number} 기존 프로토콜: {protocolName} - 삭제 후 같은 슬롯({found.Number})에 WebDAV로 다시 등록합니다.");
        _log($"주의: 원터치 {found.Number} 삭제 후 복합기에 저장된 기존 인증정보는 자동 복구할 수 없습니다. 등록 실패 시 수동 복구가 필요할 수 있습니다.");

        // Deletes and registers again in the same number, so the one-touch number stays the same.
        await ReplaceWithWebDavAsync(ui, remote, entry, found, number, ct);
        _log("주소록 자동교체 완료");
        return new CanonRegistrationResult(CanonRegistrationOutcome.Replaced, found.Number, entry.Name, [found]);

        // 기존 항목은 삭제하지 않고 확인 필요 결과를 반환한다.
        CanonRegistrationResult Review(string reason)
        {
            _log("자동 처리하지 않음: " + reason);
            return new CanonRegistrationResult(CanonRegistrationOutcome.NeedsReview, found.Number, entry.Name, [found], reason);
        }
    }

    // 화면 자동 잘림 전에 검증해 WebDAV/주소록 제한 오류를 사용자에게 알린다.
    private string? ValidateEntry(CanonAddressBookEntry entry)
    {
        // The emptiness check uses the trimmed name, but the length check does not, so surrounding
        // spaces count toward the 24 characters.
        if (entry.Name.Trim().Length == 0 || entry.Name.Length > MaxNameLength)
        {
            return $"주소록 명칭이 비었거나 {MaxNameLength}자를 넘습니다.";
        }
        if (entry.OneTouchName.Trim().Length == 0 || entry.OneTouchName.Length > CanonAddressBookEntry.MaxOneTouchNameLength)
        {
            return $"원터치 명칭이 비었거나 {CanonAddressBookEntry.MaxOneTouchNameLength}자를 넘습니다.";
        }
        if (!Uri.TryCreate(entry.HostUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            || !System.Net.IPAddress.TryParse(uri.Host, out var address)
            || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
            || System.Net.IPAddress.Any.Equals(address) || System.Net.IPAddress.IsLoopback(address))
        {
            return "현재 PC IP로 만든 WebDAV 주소가 올바르지 않습니다.";
        }
        // Without an explicit port, Uri supplies the scheme default of 80 or 443, which passes.
        if (uri.Port <= 0 || uri.Port > 65535)
        {
            return "WebDAV 포트가 올바르지 않습니다.";
        }
        if (entry.HostUrl.Length > MaxHostLength)
        {
            return $"WebDAV 주소가 {MaxHostLength}자를 넘습니다.";
        }
        if (entry.FolderPath.Length > MaxFolderPathLength)
        {
            return $"폴더 경로가 {MaxFolderPathLength}자를 넘습니다.";
        }
        if (entry.User.Trim().Length == 0 || entry.User.Length > MaxUserLength)
        {
            return $"WebDAV 사용자명이 비었거나 {MaxUserLength}자를 넘습니다.";
        }
        // Standard 세대는 32자, 그 외는 24자를 넘는 비밀번호를 사전 차단
        var passwordLimit = Generation == CanonRemoteUiGeneration.Standard ? 32 : MaxNameLength;
        // Only a zero-length password is rejected. The password is not trimmed, so one made only
        // of spaces passes.
        if (entry.Password.Length == 0 || entry.Password.Length > passwordLimit)
        {
            return $"WebDAV 비밀번호가 비었거나 {passwordLimit}자를 넘습니다.";
        }
        return null;
    }

    // 주소록의 모든 원터치 페이지를 쓰기 없이 주사해 같은 명칭/원터치 명칭만 같은 항목을 모은다.
    // 어느 페이지도 바꾸지 않는다. 페이지 전환이나 조회에 실패하면 null.
    private async Task<SameNameScan?> FindSameNameOnAllPagesAsync(CanonAddressBookEntry entry, CancellationToken ct)
    {
        // Reads the page options afresh rather than trusting _pages, then caches them for
        // ShowPageOfAsync.
        var pages = await _browser.GetOptionsAsync(CanonRemoteUiSelectors.PageSelect, ct);
        if (pages is null || pages.Count == 0)
        {
            _log("원터치 목록 페이지 드롭다운을 찾지 못했습니다.");
            return null;
        }
        _pages = pages;
        var nameMatches = new List<AddressBookSlotInfo>();
        var oneTouchOnly = new List<AddressBookSlotInfo>();
        // Visits pages in dropdown order, which leaves the browser on the last page afterwards.
        foreach (var page in pages)
        {
            // One failed page aborts with null. Partial results are never returned, so a missed
            // page cannot hide a duplicate.
            if (!await ShowPageAsync(page, ct))
            {
                return null;
            }
            var result = MatchSameName(await _browser.GetRowCellsAsync(CanonRemoteUiSelectors.SlotRow, ct), entry);
            if (result.Problem is not null)
            {
                _log($"원터치 목록 {page.Text} 페이지를 읽지 못했습니다. {result.Problem}");
                return null;
            }
            nameMatches.AddRange(result.NameMatches);
            oneTouchOnly.AddRange(result.OneTouchOnly);
        }
        _log($"주소록 전체 {pages.Count}페이지 확인: 같은 명칭 {nameMatches.Count}개, 원터치 명칭만 같은 항목 {oneTouchOnly.Count}개");
        return new SameNameScan(nameMatches, oneTouchOnly);
    }

    // 드롭다운 값으로 바로 이동하고, 화면의 행 번호가 기대 범위인지 확인한다.
    private async Task<bool> ShowPageAsync(UiOptionState page, CancellationToken ct)
    {
        // The option text gives the expected range. For example, "001-050" gives from=1 and to=50.
        if (!TryParseRange(page.Text, out var from, out var to))
        {
            _log($"원터치 목록 페이지 표시({page.Text})를 해석할 수 없습니다.");
            return false;
        }
        // If the shown rows already fall in the range, nothing is selected, which avoids a
        // needless reload.
        if (await RowsInRangeAsync(from, to, ct))
        {
            return true;
        }
        // Selecting the option alone does not navigate. The apply button is clicked and the slot
        // rows are awaited.
        await _browser.SelectAsync(CanonRemoteUiSelectors.PageSelect,
            new UiOption($"원터치 목록 페이지 '{page.Text}'", page.Value, page.Text), ct);
        // 이동 후 행 번호로 도착한 페이지를 확인한다.
        await _browser.ClickAndWaitAsync(CanonRemoteUiSelectors.PageApplyButton, CanonRemoteUiSelectors.SlotRow,
            CanonRemoteUiService.PageTimeout, ct);
        // Arrival is confirmed by the row numbers actually shown, not by the dropdown value.
        if (await RowsInRangeAsync(from, to, ct))
        {
            return true;
        }
        _log($"원터치 목록을 {page.Text} 페이지로 전환하지 못했습니다.");
        return false;
    }

    // 원터치 번호가 범위에 포함된 페이지로 이동한다.
    private async Task<bool> ShowPageOfAsync(int number, CancellationToken ct)
    {
        // Fetches the options only when no scan has cached them. If the fetch returns null, no
        // page is found and the result is false.
        _pages ??= await _browser.GetOptionsAsync(CanonRemoteUiSelectors.PageSelect, ct);
        // First page whose range holds the number. For example, 57 with pages 001-050 and 051-100
        // picks the second page.
        var page = _pages?.FirstOrDefault(p => TryParseRange(p.Text, out var from, out var to) && number >= from && number <= to);
        return page is not null && await ShowPageAsync(page, ct);
    }

    private async Task<bool> RowsInRangeAsync(int from, int to, CancellationToken ct)
    {
        // ReadSlotsAsync yields only rows matching three leading digits, so int.Parse always
        // receives a three-digit string.
        var shown = (await ReadSlotsAsync(ct))
            .Select(s => int.Parse(s.Number, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // An empty list yields false, so a page with no readable rows never counts as arrived.
        return shown.Count > 0 && shown.All(n => n >= from && n <= to);
    }

    private static bool TryParseRange(string text, out int from, out int to)
    {
        // Both outputs are reset first, so they read 0 when parsing fails.
        from = to = 0;
        var match = PageRange.Match(text.Trim());
        // Both ends must parse and from may not exceed to. For example, "050-001" is rejected.
        return match.Success
            && int.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out from)
            && int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out to)
            && from <= to;
    }

    // 원터치 목록으로 복귀하고 원터치 번호가 보이는 페이지까지 이동한다.
    private async Task ReturnToListAsync(CanonRemoteUiService ui, CanonRemoteUiSettings remote, int number, CancellationToken ct)
    {
        // Reopens the list, which need not show the slot's page, then navigates to that page.
        // Failure throws.
        await ui.ReturnToOneTouchListAsync(remote, ct);
        if (!await ShowPageOfAsync(number, ct))
        {
            throw new CanonAutomationException($"원터치 {number:000}이(가) 있는 목록 페이지로 돌아가지 못했습니다.");
        }
    }

    /// <summary>
    /// Only CanonAutomationException is caught and logged. Cancellation and other exceptions still
    /// propagate.
    /// </summary>
    private async Task TryReturnToListAsync(CanonRemoteUiService ui, CanonRemoteUiSettings remote, int number, CancellationToken ct)
    {
        try
        {
            await ReturnToListAsync(ui, remote, number, ct);
        }
        catch (CanonAutomationException exception)
        {
            _log("원터치 목록으로 돌아가지 못했습니다. 기존 항목은 변경하지 않았습니다. " + exception.Message);
        }
    }

    // 현재 페이지에서 원터치 번호가 정확히 NNN인 데이터 행 (등록/미등록 모두)
    private async Task<RemoteUiSlotRow> FindSlotRowAsync(int number, CancellationToken ct)
    {
        // Rows are matched by the three digits at the start of their text. Rows without them give
        // null and never match.
        var matches = (await _browser.GetSlotRowsAsync(CanonRemoteUiSelectors.SlotRow, CanonRemoteUiSelectors.SlotRadio, ct))
            .Where(row => SlotNumberOf(row.Text) == number).ToList();
        // Zero or several rows with the number abort, so a click never lands on a guessed row.
        if (matches.Count != 1)
        {
            throw new CanonAutomationException($"원터치 목록에서 {number:000} 행을 정확히 하나 찾지 못했습니다({matches.Count}개).");
        }
        // 행 라디오의 값 번호까지 조건에 넣어 엉뚱한 슬롯을 클릭하지 않게 한다.
        if (!RadioIs(matches[0], number))
        {
            throw new CanonAutomationException($"원터치 {number:000} 행의 선택 라디오 값이 슬롯 번호와 다릅니다.");
        }
        return matches[0];
    }

    /// <summary>
    /// For example, "012 Scan" gives 12. Text not starting with three digits gives null.
    /// </summary>
    private static int? SlotNumberOf(string text)
    {
        var match = SlotPattern.Match(text);
        return match.Success ? int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Compares the radio value to the number without leading zeros. For example, slot 12 expects
    /// "12", not "012".
    /// </summary>
    private static bool RadioIs(RemoteUiSlotRow row, int number) =>
        string.Equals(row.RadioValue, number.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);

    // 등록된 원터치 행: Select(번호) 인자 하나만 있고 Submit 인자가 없으며,
    // 라디오 값(번호) 일치까지 함께 확인한다.
    private static bool IsRegisteredRow(RemoteUiSlotRow row, int number) =>
        !AddressBookMatcher.IsEmptyRow(row.Cells)
        && row.SubmitArgs.Count == 0 && row.SelectArgs.Count == 1
        && row.SelectArgs[0] == number && RadioIs(row, number);

    // 미등록(번호만 표시된) 행: Submit(번호) 배경 클릭이 신규 등록 폼으로 바로 연결된다.
    private static bool IsEmptySlotRow(RemoteUiSlotRow row, int number) =>
        AddressBookMatcher.IsEmptyRow(row.Cells)
        && row.SelectArgs.Count == 0 && row.SubmitArgs.Count == 1
        && row.SubmitArgs[0] == number && RadioIs(row, number);

    /// <summary>
    /// Null when the row has fewer cells than HostCell + 1. Cell values are trimmed to match what
    /// MatchSameName stores.
    /// </summary>
    private static AddressBookSlotInfo? SlotInfoOf(RemoteUiSlotRow row) =>
        row.Cells.Count <= AddressBookMatcher.HostCell ? null
            : new AddressBookSlotInfo(row.Cells[AddressBookMatcher.NumberCell].Trim(), row.Cells[AddressBookMatcher.NameCell].Trim(),
                row.Cells[AddressBookMatcher.OneTouchNameCell].Trim(), row.Cells[AddressBookMatcher.HostCell].Trim());

    // 클릭 직전 번호+명칭+원터치명+호스트가 처음 확인한 값과 같은지 확인한다.
    private static bool CellsMatch(RemoteUiSlotRow row, AddressBookSlotInfo expected)
    {
        // Exact ordinal comparison after trimming. The expected values were trimmed when first
        // read, so an unchanged row matches.
        if (row.Cells.Count <= AddressBookMatcher.HostCell)
        {
            return false;
        }
        return string.Equals(row.Cells[AddressBookMatcher.NumberCell].Trim(), expected.Number, StringComparison.Ordinal)
            && string.Equals(row.Cells[AddressBookMatcher.NameCell].Trim(), expected.Name, StringComparison.Ordinal)
            && string.Equals(row.Cells[AddressBookMatcher.OneTouchNameCell].Trim(), expected.OneTouchName, StringComparison.Ordinal)
            && string.Equals(row.Cells[AddressBookMatcher.HostCell].Trim(), expected.Host, StringComparison.Ordinal);
    }

    /// <summary>
    /// Null or blank text never matches, so two empty names are not treated as the same.
    /// </summary>
    private static bool SameText(string? a, string? b)
    {
        if (a is null || b is null)
        {
            return false;
        }
        var left = a.Trim();
        var right = b.Trim();
        return left.Length > 0 && string.Equals(left, right, StringComparison.Ordinal);
    }

    // 수신인 상세정보를 확인하고, 파일 종류(ACLS=7)일 때만 [편집...]로 편집 화면까지 연다.
    // 파일 편집 화면에서는 프로토콜(APRTCL)의 현재 값으로 FTP/SMB/WebDAV를 구분한다.
    private async Task<EditorRead> OpenEditorAsync(
        CanonRemoteUiService ui, CanonAddressBookEditScreens screens, int number, AddressBookSlotInfo expected, CancellationToken ct)
    {
        // The row is re-read and must still be registered and unchanged before its link is
        // clicked.
        var row = await FindSlotRowAsync(number, ct);
        if (!IsRegisteredRow(row, number) || !CellsMatch(row, expected))
        {
            throw new CanonAutomationException($"원터치 {number:000} 행이 확인한 내용과 달라 열지 않습니다.");
        }
        var steps = screens.StepsToEditScreen;
        // With no steps defined, nothing is clicked and the kind stays Unknown.
        if (steps.Count == 0)
        {
            return new EditorRead(RecipientKind.Unknown, "수신인 상세 화면 단계가 정의되지 않았습니다.");
        }
        // The link for a registered slot is targeted by number. The first step's control appearing
        // confirms the detail screen opened.
        if (!await _browser.ClickRowAsync(CanonRemoteUiSelectors.SlotRow,
                CanonAddressBookEditSelectors.RegisteredSlotLinkFor(number), row.Index, row.Text,
                steps[0], CanonRemoteUiService.PageTimeout, ct))
        {
            throw new CanonAutomationException(_browser.DescribeFailure($"원터치 {number:000} 클릭 후 {steps[0].Description}이(가) 나타나지 않았습니다."));
        }

        // 상세 화면의 제목으로 수신인 종류를 판별한다.
        var (kind, detail) = ClassifyDetailTitle(await _browser.GetValueAsync(CanonAddressBookEditSelectors.PageTitle, ct));
        // The title alone is not enough for email. ConfirmEmailRecipientAsync reads further fields
        // before returning Email.
        if (kind == RecipientKind.Email)
        {
            return await ConfirmEmailRecipientAsync(ui, screens, number, expected, ct);
        }
        // The detail screen is left open. The caller returns to the list afterwards.
        if (kind != RecipientKind.File)
        {
            return new EditorRead(kind, detail);
        }

        // 파일 편집 화면으로 가려면 [편집...]이 필요하다. [확인][취소]는 누르지 않는다.
        for (var i = 0; i + 1 < steps.Count; i++)
        {
            // Each StepAsync clicks step i and waits for step i+1. For example, with three steps
            // the loop runs for i=0 and 1, and steps[2] is clicked below.
            await ui.StepAsync(steps[i], steps[i + 1], ct);
        }
        // The last step is the edit button, awaited by any edit name field. A miss yields Unknown
        // rather than an exception.
        if (!await _browser.ClickAndWaitAsync(steps[^1], CanonAddressBookEditSelectors.AnyEditNameField,
                CanonRemoteUiService.PageTimeout, ct))
        {
            return new EditorRead(RecipientKind.Unknown, "[편집...] 후 수신인 편집 화면을 확인하지 못했습니다.");
        }
        // Only the file edit screen selector proves this is a file recipient form.
        if (!await _browser.ExistsAsync(screens.EditScreen, ct))
        {
            return new EditorRead(RecipientKind.Unknown, "상세 화면은 파일이었지만 편집 화면이 파일 수신인 화면(ADD_PROP_FORM)이 아닙니다.");
        }

        // 종류 값(ACLS)을 편집 화면에서 읽는다.
        var classValue = (await _browser.GetValueAsync(CanonAddressBookEditSelectors.ClassField, ct))?.Trim();
        // The class field must read the file value. Any other or unreadable value yields Unknown.
        if (!string.Equals(classValue, CanonAddressBookEditSelectors.ClassFile, StringComparison.Ordinal))
        {
            return new EditorRead(RecipientKind.Unknown, $"편집 화면의 종류 값(ACLS={classValue ?? "읽지 못함"})이 파일(7)이 아닙니다.");
        }
        if (!await _browser.ExistsAsync(CanonAddressBookEditSelectors.ProtocolField, ct))
        {
            return new EditorRead(RecipientKind.Unknown, "편집 화면에 프로토콜 항목(#APRTCL)이 없습니다.");
        }

        // The host field may appear later than the name field, so it is awaited before any values
        // are read.
        if (!await _browser.WaitForAsync(screens.HostField, false, CanonRemoteUiService.PageTimeout, ct))
        {
            throw new CanonAutomationException(_browser.DescribeFailure(screens.HostField.Description + "이(가) 나타나지 않았습니다."));
        }
        var name = await _browser.GetValueAsync(screens.NameField, ct);
        var host = await _browser.GetValueAsync(screens.HostField, ct);
        var protocol = await _browser.GetValueAsync(CanonAddressBookEditSelectors.ProtocolField, ct);
        // Values are returned raw. The caller trims the protocol and uses SameText for name and
        // host.
        return new EditorRead(RecipientKind.File, null, name, host, protocol);
    }

    // 이메일 수신인 상세 → [편집...] → 이메일 편집 화면까지 읽기 전용으로 확인한다.
    // 원터치 번호·종류·명칭이 목록 행과 일치할 때만 종류 확정값 "이메일"을 돌려준다.
    // 어떤 조건 하나라도 다르면 이메일로 인정하지 않는다. 수정·저장·[확인][취소]는 누르지 않는다.
    private async Task<EditorRead> ConfirmEmailRecipientAsync(
        CanonRemoteUiService ui, CanonAddressBookEditScreens screens, int number, AddressBookSlotInfo expected, CancellationToken ct)
    {
        // Number text without leading zeros, as the slot index field holds it. For example, 12
        // gives "12".
        var slot = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var steps = screens.StepsToEditScreen;

        // 상세 화면의 원터치 번호(AIDX)도 함께 확인한다.
        var indexValue = (await _browser.GetValueAsync(CanonAddressBookEditSelectors.SlotIndexField, ct))?.Trim();
        // The index is checked on the detail screen first, before the edit button is clicked.
        if (!string.Equals(indexValue, slot, StringComparison.Ordinal))
        {
            return new EditorRead(RecipientKind.Unknown, $"이메일 상세 화면의 원터치 번호(AIDX={indexValue ?? "읽지 못함"})가 {number:000}과 다릅니다.");
        }

        // 상세 화면에서 [편집...]까지의 단계는 파일과 같다.
        for (var i = 0; i + 1 < steps.Count; i++)
        {
            // Same chain of screens as for file recipients: each step waits for the next one.
            await ui.StepAsync(steps[i], steps[i + 1], ct);
        }
        if (!await _browser.ClickAndWaitAsync(steps[^1], CanonAddressBookEditSelectors.AnyEditNameField,
                CanonRemoteUiService.PageTimeout, ct))
        {
            return new EditorRead(RecipientKind.Unknown, "[편집...] 후 이메일 수신인 편집 화면을 확인하지 못했습니다.");
        }
        // 이메일 수신인 편집 화면은 FORM만 있고 ADD_PROP_FORM은 없다.
        if (!await _browser.ExistsAsync(CanonAddressBookEditSelectors.EmailEditForm, ct)
            || await _browser.ExistsAsync(screens.EditScreen, ct))
        {
            // An email edit screen must have the email form and must not have the file screen's
            // form.
            return new EditorRead(RecipientKind.Unknown, "편집 화면이 이메일 수신인 화면(FORM 있음, ADD_PROP_FORM 없음)이 아닙니다.");
        }

        var classValue = (await _browser.GetValueAsync(CanonAddressBookEditSelectors.ClassField, ct))?.Trim();
        // The class field must read the email value.
        if (!string.Equals(classValue, CanonAddressBookEditSelectors.ClassEmail, StringComparison.Ordinal))
        {
            return new EditorRead(RecipientKind.Unknown, $"편집 화면의 종류 값(ACLS={classValue ?? "읽지 못함"})이 이메일(2)이 아닙니다.");
        }
        var editIndex = (await _browser.GetValueAsync(CanonAddressBookEditSelectors.SlotIndexField, ct))?.Trim();
        // The index is checked again on the edit screen, so both screens belong to this slot.
        if (!string.Equals(editIndex, slot, StringComparison.Ordinal))
        {
            return new EditorRead(RecipientKind.Unknown, $"이메일 편집 화면의 원터치 번호(AIDX={editIndex ?? "읽지 못함"})가 {number:000}과 다릅니다.");
        }
        var emailName = await _browser.GetValueAsync(CanonAddressBookEditSelectors.EmailNameField, ct);
        // SameText trims and rejects blanks, so an empty name on screen fails here.
        if (!SameText(emailName, expected.Name))
        {
            return new EditorRead(RecipientKind.Unknown, "이메일 편집 화면의 명칭이 처음 확인한 명칭과 다릅니다.");
        }
        // Email kind is returned only after all four checks on both screens have passed.
        return new EditorRead(RecipientKind.Email, CanonAddressBookEditSelectors.EmailKind, emailName);
    }

    // 수신인 상세 화면 제목(" : "로 구분)에서 수신인 종류를 읽는다.
    // 판단 기준은 종류 하나뿐이다.
    // 불확실하면 어떤 작업도 하지 않도록 Unknown을 돌려준다(저장·삭제·등록 금지).
    private static (RecipientKind Kind, string? Detail) ClassifyDetailTitle(string? title)
    {
        // An unreadable title gives Unknown, which the caller never deletes.
        if (string.IsNullOrWhiteSpace(title))
        {
            return (RecipientKind.Unknown, "상세 화면 제목을 읽지 못했습니다.");
        }
        // Title segments are split on " : " and trimmed, then compared whole, so partial text
        // never counts.
        var parts = title.Split(" : ").Select(p => p.Trim()).ToArray();
        var fileSegments = parts.Count(p => string.Equals(p, CanonAddressBookEditSelectors.FileDetailTitle, StringComparison.Ordinal));
        // 파일이 아닌 다른 수신인 종류가 제목에 있는지 판별한다.
        var otherKinds = CanonAddressBookEditSelectors.OtherKinds.Where(k => parts.Any(p => string.Equals(p, CanonAddressBookEditSelectors.DetailTitlePrefix + k, StringComparison.Ordinal))).ToArray();
        // Exactly one file segment and no other kind gives File.
        if (fileSegments == 1 && otherKinds.Length == 0)
        {
            return (RecipientKind.File, null);
        }
        // No file segment and exactly one other kind. Email goes to a deeper check; any other kind
        // is NotFile.
        if (fileSegments == 0 && otherKinds.Length == 1)
        {
            // 이메일은 따로 확인한다. 그 외 종류는 파일이 아닌 것으로 본다.
            return string.Equals(otherKinds[0], CanonAddressBookEditSelectors.EmailKind, StringComparison.Ordinal)
                ? (RecipientKind.Email, otherKinds[0])
                : (RecipientKind.NotFile, otherKinds[0]);
        }
        // Mixed or repeated kinds, or none at all, give Unknown.
        return (RecipientKind.Unknown, "상세 화면 제목에서 수신인 종류를 확인하지 못했습니다.");
    }

    // 표준 교체 순서: 기존 항목 삭제 → WebDAV 신규 등록(같은 슬롯 번호).
    // 같은 슬롯에 다시 등록해 원터치 번호를 보존한다.
    private async Task ReplaceWithWebDavAsync(
        CanonRemoteUiService ui, CanonRemoteUiSettings remote, CanonAddressBookEntry entry,
        AddressBookSlotInfo found, int number, CancellationToken ct)
    {
        // Everything inside this step must pass before the delete button is pressed. Any failure
        // throws with the entry untouched.
        await MeasureAsync("기존 항목 삭제", async () =>
        {
            // 삭제 버튼을 누르기 직전에 원터치 번호·명칭·호스트를 다시 확인해 오삭제를 막는다.
            var row = await FindSlotRowAsync(number, ct);
            // A disabled radio also stops deletion, as does any cell differing from the first
            // read.
            if (!IsRegisteredRow(row, number) || row.RadioDisabled || !CellsMatch(row, found))
            {
                throw new CanonAutomationException($"삭제 직전 원터치 {found.Number}의 번호·명칭·호스트가 처음 확인과 달라 삭제하지 않았습니다.");
            }
            // 현재 페이지에서 같은 명칭 항목이 정확히 하나이고 이 항목인지 다시 확인한다.
            var fresh = MatchSameName(await _browser.GetRowCellsAsync(CanonRemoteUiSelectors.SlotRow, ct), entry);
            // Same-name scan of the shown page only. It must still yield exactly this one entry
            // and no one-touch-only rows.
            if (fresh.Problem is not null || fresh.OneTouchOnly.Count > 0 || fresh.NameMatches.Count != 1 || fresh.NameMatches[0] != found)
            {
                throw new CanonAutomationException($"삭제 직전 같은 명칭 확인 결과가 달라 원터치 {found.Number}을(를) 삭제하지 않았습니다.");
            }
            // The radio is chosen by its value, which must match the number, so the row is tied to
            // the slot.
            await _browser.SelectRowRadioAsync(CanonRemoteUiSelectors.SlotRow, CanonRemoteUiSelectors.SlotRadio,
                row.Index, row.Text, number.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
            // A disabled delete button means the selection did not register, so the call stops.
            if (!await _browser.IsEnabledAsync(CanonRemoteUiSelectors.DeleteButton, ct))
            {
                throw new CanonAutomationException($"{CanonRemoteUiSelectors.DeleteButton.Description}이(가) 활성화되지 않아 삭제하지 않았습니다.");
            }
            _log($"원터치 {found.Number} 삭제 직전 기록 (번호={found.Number}, 명칭={found.Name}, 호스트={found.Host}). 인증정보는 기록하지 않습니다.");
            _log($"원터치 {found.Number} 삭제 ({found.Name} / {found.Host})");

            // 삭제 확인창 승인은 버튼 클릭 직전에만 허용하고, 클릭 후에는 남은 허용을 회수한다.
            var confirmed = false;
            var deleteApproved = false;
            // The permit is granted just before the click.
            _browser.AllowNextConfirm(CanonRemoteUiSelectors.DeleteConfirmMessage, DeleteConfirmLifetime);
            try
            {
                confirmed = await _browser.ClickAndWaitAsync(CanonRemoteUiSelectors.DeleteButton,
                    CanonRemoteUiSelectors.SlotRow, CanonRemoteUiService.PageTimeout, ct);
            }
            finally
            {
                // Revoked in finally, so the permit never outlives the click, even on exception.
                // The returned value decides whether the delete counts as approved.
                deleteApproved = _browser.RevokeConfirmPermit();
            }
            if (!deleteApproved)
            {
                throw new CanonAutomationException(_browser.DescribeFailure(
                    $"삭제 확인창('{CanonRemoteUiSelectors.DeleteConfirmMessage}')이 확인되지 않아 승인하지 않았습니다. 기존 항목은 삭제하지 않았습니다. 원터치 {found.Number} 상태를 확인하세요."));
            }
            // Takes the pending dialog message. FillFolderSettingsAsync later treats any message
            // it takes as a rejection.
            _browser.TakeDialogMessage();
            // 삭제 후 같은 번호가 미등록이고 명칭·호스트가 남아 있지 않은지 확인한다.
            if (!confirmed)
            {
                // If the list did not reappear after the click, it is reopened so the slot can be
                // checked.
                await ui.ReturnToOneTouchListAsync(remote, ct);
            }
            // The slot's page must be shown before the post-delete check.
            if (!await ShowPageOfAsync(number, ct))
            {
                throw new CanonAutomationException($"삭제 후 원터치 {found.Number}이(가) 있는 목록 페이지를 확인하지 못해 신규 등록하지 않았습니다. 원터치 {found.Number} 상태를 확인하세요.");
            }
            var after = await FindSlotRowAsync(number, ct);
            // The slot must now be an empty Submit row, and no cell may still hold the old name or
            // host.
            if (!IsEmptySlotRow(after, number) || after.Cells.Any(c => SameText(c, found.Name) || SameText(c, found.Host)))
            {
                throw new CanonAutomationException($"삭제 후 원터치 {found.Number}이(가) 미등록 상태로 확인되지 않아 신규 등록하지 않았습니다. 원터치 {found.Number} 상태를 확인하세요.");
            }
            _log($"원터치 {found.Number} 삭제 확인 (미등록, Submit({number}))");
        });
        // After a confirmed delete, a failed re-registration is logged and rethrown. No other slot
        // is tried.
        try
        {
            await RegisterWebDavToSlotAsync(ui, remote, entry, number, ct);
        }
        catch
        {
            _log($"⚠ 원터치 {found.Number} 삭제 후 WebDAV 재등록에 실패했습니다. 기존 항목은 이미 삭제된 상태이며, 복합기에 저장돼 있던 이전 인증정보는 자동 복구할 수 없습니다.");
            _log($"⚠ 다른 원터치 번호에는 등록하지 않았습니다. 복합기에서 원터치 {found.Number}을(를) 수동으로 확인·복구해 주세요.");
            throw;
        }
    }

    private async Task RegisterWebDavToSlotAsync(
        CanonRemoteUiService ui, CanonRemoteUiSettings remote, CanonAddressBookEntry entry, int number, CancellationToken ct)
    {
        // Registration runs only into a slot that is an empty Submit row with the same number.
        var row = await FindSlotRowAsync(number, ct);
        if (!IsEmptySlotRow(row, number))
        {
            throw new CanonAutomationException($"원터치 {number:000}이(가) 미등록(Submit({number})) 상태가 아니어서 등록하지 않았습니다.");
        }
        await MeasureAsync("등록 화면 진입", async () =>
        {
            // The link is targeted by slot number, so the new form opens for this exact slot.
            if (!await _browser.ClickRowAsync(CanonRemoteUiSelectors.SlotRow, CanonRemoteUiSelectors.EmptySlotLinkFor(number),
                    row.Index, row.Text, CanonRemoteUiSelectors.TypeSelect, CanonRemoteUiService.PageTimeout, ct))
            {
                throw new CanonAutomationException(_browser.DescribeFailure(
                    $"원터치 {number:000} 클릭 후 신규 수신인 등록 화면이 나타나지 않았습니다."));
            }
        });
        await MeasureAsync("정보 입력", async () =>
        {
            await FillFileDestinationAsync(ui, entry, ct);
            await FillFolderSettingsAsync(ui, entry, ct);
        });
        await MeasureAsync("저장", async () =>
        {
            // False means the list did not return after saving, so it is reopened before the
            // check.
            if (!await SaveAsync(entry, ct))
            {
                await ui.ReturnToOneTouchListAsync(remote, ct);
            }
            // 저장 결과도 원터치 목록 복귀 + 원터치 번호 페이지에서 확인한다.
            if (!await ShowPageOfAsync(number, ct))
            {
                // The saved slot cannot be checked from another page, so failing to reach it
                // throws.
                throw new CanonAutomationException($"저장 후 원터치 {number:000}이(가) 있는 목록 페이지를 확인하지 못했습니다. 결과를 확인하세요.");
            }
        });
        // The exact check compares name, one-touch name and URL column by column, stricter than
        // VerifyAsync.
        await MeasureAsync("최종 확인", () => VerifySlotExactAsync(number, entry.Name, entry.OneTouchName, entry.HostUrl, ct));
    }

    // 등록 완료 확인: 명칭·원터치명·WebDAV 주소가 기대값과 같은지 칸별로 확인한다.
    private async Task<AddressBookSlotInfo> VerifySlotExactAsync(int number, string name, string oneTouchName, string hostUrl, CancellationToken ct)
    {
        // Checks run in order: not empty, registered with matching numbers, enough cells, then
        // each value.
        var row = await FindSlotRowAsync(number, ct);
        if (AddressBookMatcher.IsEmptyRow(row.Cells))
        {
            throw new CanonAutomationException($"원터치 {number:000}이(가) 미등록입니다. 등록되지 않았습니다.");
        }
        if (!IsRegisteredRow(row, number))
        {
            throw new CanonAutomationException($"원터치 {number:000} 행의 링크·라디오 번호가 슬롯 번호와 다릅니다. 결과를 확인하세요.");
        }
        var info = SlotInfoOf(row) ?? throw new CanonAutomationException($"원터치 {number:000} 행의 칸 수가 예상과 달라 결과를 확인할 수 없습니다.");
        if (!SameText(info.Name, name))
        {
            throw new CanonAutomationException($"원터치 {number:000}의 명칭({info.Name})이 예상과 다릅니다. 결과를 확인하세요.");
        }
        if (!SameText(info.OneTouchName, oneTouchName))
        {
            throw new CanonAutomationException($"원터치 {number:000}의 원터치 명칭({info.OneTouchName})이 예상과 다릅니다. 결과를 확인하세요.");
        }
        // 원터치 목록의 주소 칸(칸5)을 현재 WebDAV 주소와 비교한다.
        if (!AddressBookMatcher.SameUrl(info.Host, hostUrl))
        {
            // URL comparison goes through AddressBookMatcher.SameUrl, the same rule used to detect
            // AlreadyRegistered.
            throw new CanonAutomationException($"원터치 {number:000}의 주소({info.Host})가 현재 WebDAV 주소와 다릅니다. 결과를 확인하세요.");
        }
        _log($"{number:000} 등록 확인 (명칭·원터치 명칭·WebDAV 주소 일치)");
        return info;
    }

    /// <summary>
    /// Reads plain row texts from the shown page. Rows without three leading digits are dropped.
    /// </summary>
    private async Task<IReadOnlyList<CanonOneTouchSlot>> ReadSlotsAsync(CancellationToken ct)
    {
        var texts = await _browser.GetRowTextsAsync(CanonRemoteUiSelectors.SlotRow, ct);
        var slots = new List<CanonOneTouchSlot>();
        for (var i = 0; i < texts.Count; i++)
        {
            var match = SlotPattern.Match(texts[i]);
            if (match.Success)
            {
                // i is the position among all row texts, including dropped ones, so RowIndex
                // addresses the original row list.
                slots.Add(new CanonOneTouchSlot(i, match.Groups[1].Value, match.Groups[2].Value.Trim(), texts[i]));
            }
        }
        return slots;
    }

    // 드롭다운 값으로 페이지를 순서대로 넘기며 미등록 행을 찾는다. 드롭다운/행을 읽지 못하면 추정해 누르지 않는다.
    private async Task<CanonOneTouchSlot> FindFirstEmptySlotAsync(CancellationToken ct)
    {
        // Without the dropdown, no slot is guessed and the search throws.
        var pages = await _browser.GetOptionsAsync(CanonRemoteUiSelectors.PageSelect, ct);
        if (pages is null || pages.Count == 0)
        {
            throw new CanonAutomationException("원터치 목록 페이지 드롭다운을 찾지 못해 빈 슬롯 검색을 중단합니다. 기존 항목은 변경하지 않았습니다.");
        }
        // Cached for ShowPageOfAsync, like the all-page scan does.
        _pages = pages;
        foreach (var page in pages)
        {
            if (!await ShowPageAsync(page, ct))
            {
                throw new CanonAutomationException($"원터치 목록 {page.Text} 페이지로 전환하지 못해 빈 슬롯 검색을 중단합니다. 기존 항목은 변경하지 않았습니다.");
            }

            var slots = await ReadSlotsAsync(ct);
            // A page with no numbered rows throws instead of moving on, so an unreadable page is
            // never skipped.
            if (slots.Count == 0)
            {
                throw new CanonAutomationException($"원터치 목록 {page.Text} 페이지에서 번호 행을 읽지 못해 빈 슬롯 검색을 중단합니다. 원터치 목록 DOM 구조 확인이 필요합니다.");
            }
            foreach (var slot in slots)
            {
                // The first empty slot in page and row order is returned. Later pages are not
                // visited, and the browser stays on this page.
                if (slot.IsEmpty)
                {
                    return slot;
                }
                _log($"{slot.Number} 사용 중");
            }
        }
        throw new CanonAutomationException("원터치 목록 전체 페이지에 미등록 슬롯이 없습니다. 기존 항목은 변경하지 않고 중단합니다.");
    }

    // 순서: 종류 파일 선택 → [확인] → 프로토콜 WebDAV 선택 → 명칭/원터치명 → 호스트.
    // 명칭·원터치명·호스트는 WebDAV 선택 후 호스트 입력란이 나타난 뒤에 채운다.
    private async Task FillFileDestinationAsync(CanonRemoteUiService ui, CanonAddressBookEntry entry, CancellationToken ct)
    {
        // The file type must be chosen and applied first. The protocol select appears only after
        // that.
        _log("파일 수신인 설정");
        await _browser.SelectAsync(CanonRemoteUiSelectors.TypeSelect, CanonRemoteUiSelectors.TypeFileOption, ct);
        await ui.StepAsync(CanonRemoteUiSelectors.TypeApplyButton, CanonRemoteUiSelectors.ProtocolSelect, ct); // [확인 (O)]
        _log("WebDAV 선택");
        await _browser.SelectAsync(CanonRemoteUiSelectors.ProtocolSelect, CanonRemoteUiSelectors.ProtocolWebDavOption, ct);
        // The WebDAV choice rebuilds the form, so the call waits for idle and for the host input
        // before filling anything.
        await _browser.WaitIdleAsync(ct);
        if (!await _browser.WaitForAsync(CanonRemoteUiSelectors.HostInput, false, CanonRemoteUiService.PageTimeout, ct))
        {
            throw new CanonAutomationException(_browser.DescribeFailure("WebDAV 선택 후 호스트명 입력란이 나타나지 않았습니다."));
        }
        // Name fields are filled only after the host input exists, because earlier values could be
        // lost when the form changes.
        await _browser.FillAsync(CanonRemoteUiSelectors.NameInput, entry.Name, ct);
        await _browser.FillAsync(CanonRemoteUiSelectors.OneTouchNameInput, entry.OneTouchName, ct);
        _log("호스트 설정");
        await _browser.FillAsync(CanonRemoteUiSelectors.HostInput, entry.HostUrl, ct);
    }

    private async Task FillFolderSettingsAsync(CanonRemoteUiService ui, CanonAddressBookEntry entry, CancellationToken ct)
    {
        // The host settings button opens the folder screen. The user input appearing confirms it.
        await ui.StepAsync(CanonRemoteUiSelectors.HostSettingsButton, CanonRemoteUiSelectors.FolderUserInput, ct);
        _log("WebDAV 인증정보 입력");
        await _browser.FillAsync(CanonRemoteUiSelectors.FolderPathInput, entry.FolderPath, ct);
        await _browser.FillAsync(CanonRemoteUiSelectors.FolderUserInput, entry.User, ct);
        // A disabled password field must be unlocked through the checkbox before typing.
        if (!await _browser.IsEnabledAsync(CanonRemoteUiSelectors.PasswordInput, ct))
        {
            await EnsurePasswordChangeEnabledAsync(ct);
        }
        // The same password goes into both fields, as the confirm field requires.
        await _browser.FillAsync(CanonRemoteUiSelectors.PasswordInput, entry.Password, ct);
        await _browser.FillAsync(CanonRemoteUiSelectors.PasswordConfirmInput, entry.Password, ct);

        _log("설정 확인");
        // Folder OK returns to the detail screen, confirmed by its OK button.
        await ui.StepAsync(CanonRemoteUiSelectors.FolderOkButton, CanonRemoteUiSelectors.DetailOkButton, ct); // [확인] 후 수신인 상세 화면
        // Any dialog message here is a rejection of the folder settings, so the call throws.
        var dialog = _browser.TakeDialogMessage();
        if (dialog is not null)
        {
            _log("Canon 메시지: " + dialog);
            throw new CanonAutomationException("폴더 경로 설정 저장이 Canon 경고로 거부되었습니다. '비밀번호 변경' 체크 후 다시 시도하세요.");
        }
    }

    // 비밀번호 입력란이 비활성이면 '비밀번호 변경' 체크박스를 찾아 체크하고,
    // 체크가 확인되지 않으면 저장하지 않고 중단한다.
    private async Task EnsurePasswordChangeEnabledAsync(CancellationToken ct)
    {
        // A missing checkbox stops the call, since the password could not be written.
        if (!await _browser.ExistsAsync(CanonRemoteUiSelectors.ChangePasswordCheckbox, ct))
        {
            throw new CanonAutomationException("폴더 경로 설정의 '비밀번호 변경' 체크박스를 찾지 못해 저장하지 않았습니다.");
        }
        // The state before the change is logged only for diagnosis.
        var before = await _browser.IsCheckedAsync(CanonRemoteUiSelectors.ChangePasswordCheckbox, ct);
        _log($"비밀번호 변경 체크박스 탐색 성공 (선택 전 checked={before})");
        await _browser.SetCheckedAsync(CanonRemoteUiSelectors.ChangePasswordCheckbox, true, ct);
        await _browser.WaitIdleAsync(ct);
        // The state is read back after setting it. Unchecked throws before saving.
        if (!await _browser.IsCheckedAsync(CanonRemoteUiSelectors.ChangePasswordCheckbox, ct))
        {
            throw new CanonAutomationException("'비밀번호 변경' 체크박스가 선택되지 않아 저장하지 않았습니다.");
        }
        _log("비밀번호 변경 체크박스 선택 확인 (checked=true)");
        // Runs after the checkbox is confirmed.
        await _browser.SyncPasswordChangeHiddenFlagsAsync(ct);
    }

    /// <summary>
    /// Name and host are re-checked before saving. The result tells whether the list reappeared.
    /// </summary>
    private async Task<bool> SaveAsync(CanonAddressBookEntry entry, CancellationToken ct)
    {
        // 저장 전에 명칭·호스트 입력값이 바뀌지 않았는지 확인한다.
        await EnsureUnchangedAsync(CanonRemoteUiSelectors.NameInput, entry.Name, ct);
        await EnsureUnchangedAsync(CanonRemoteUiSelectors.HostInput, entry.HostUrl, ct);
        _log("원터치 저장");
        // [확인] 후 원터치 목록이 나타나면 true를 돌려준다.
        var ok = await _browser.ClickAndWaitAsync(CanonRemoteUiSelectors.DetailOkButton,
            CanonRemoteUiSelectors.SlotRow, CanonRemoteUiService.PageTimeout, ct);
        // A message here is only logged, and the saved slot is still checked by the caller.
        var dialog = _browser.TakeDialogMessage();
        if (dialog is not null)
        {
            _log("Canon 메시지: " + dialog);
        }
        // 목록이 나타나지 않으면 호출부에서 원터치 목록으로 복귀한 뒤 슬롯을 확인한다.
        return ok;
    }

    // 저장 직전 화면 값이 입력값과 같은지 확인한다(앞뒤 공백·대소문자 무시).
    private async Task EnsureUnchangedAsync(UiTarget target, string expected, CancellationToken ct)
    {
        var current = await _browser.GetValueAsync(target, ct);
        if (current is not null && !string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new CanonAutomationException($"수신인 상세정보의 {target.Description} 값이 입력값과 다릅니다. 저장하지 않고 중단합니다.");
        }
    }

    /// <summary>
    /// Reads the shown page and finds the slot by its number text.
    /// </summary>
    private async Task VerifyAsync(CanonOneTouchSlot slot, CanonAddressBookEntry entry, CancellationToken ct)
    {
        var slots = await ReadSlotsAsync(ct);
        var now = slots.FirstOrDefault(s => s.Number == slot.Number)
            ?? throw new CanonAutomationException($"등록 확인 중 원터치 {slot.Number} 행을 다시 찾지 못했습니다.");
        if (now.IsEmpty)
        {
            throw new CanonAutomationException($"원터치 {slot.Number}이(가) 여전히 미등록입니다. 등록되지 않았습니다.");
        }
        // The shown label is checked against the one-touch name. For example, label "Scan" passes
        // for name "ScanBox" because the name starts with a label of at least two characters,
        // while label "S" passes only if it equals or contains the name.
        if (!LabelMatches(now.Label, entry.OneTouchName))
        {
            throw new CanonAutomationException($"원터치 {slot.Number}에 다른 명칭({now.Label})이 표시됩니다. 등록 결과를 확인하세요.");
        }
        _log($"{slot.Number} 등록 확인");
    }

    // 행에 잘린 명칭이 표시될 수 있으므로 완전 일치와 포함·접두어 일치를 함께 허용한다
    private static bool LabelMatches(string label, string name) =>
        label == name || label.Contains(name, StringComparison.Ordinal) ||
        (label.Length >= 2 && name.StartsWith(label, StringComparison.Ordinal));
}
