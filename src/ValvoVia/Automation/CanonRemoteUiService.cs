/*
 * Runs one admin session on a Canon Remote UI through CanonRemoteUiBrowser. ConnectAsync must come
 * first: it loads the start page and sets Generation from which login field appears, and the later
 * steps choose Standard or Legacy selectors from that value. LoginAsync fills in the credentials
 * and gets past a password-change notice. OpenOneTouchListAsync then clicks through to the
 * one-touch list, and ReturnToOneTouchListAsync reloads the start page, logs in again if the
 * session ended, and reopens the list. A failed wait throws CanonAutomationException carrying the
 * browser's failure description; login and list opening are timed when Perf is set.
 */
using ValvoVia.Models;

namespace ValvoVia.Automation;

/// <summary>
/// Remote UI 세션 하나를 진행한다: 접속·세대 판별(Standard/Legacy), 관리자 로그인,
/// 원터치 목록 열기·복귀, 클릭 후 대상 확인 단계.
/// </summary>
public sealed class CanonRemoteUiService
{
    private readonly CanonRemoteUiBrowser _browser;
    private readonly Action<string> _log;

    public CanonRemoteUiService(CanonRemoteUiBrowser browser, Action<string> log)
    {
        _browser = browser;
        _log = log;
    }

    /// <summary>화면 전환 하나를 기다리는 최대 시간.</summary>
    public static TimeSpan PageTimeout { get; } = TimeSpan.FromSeconds(20);

    /// <summary>단계별 소요 시간 기록기(선택).</summary>
    public PerfTracker? Perf { get; init; }

    /// <summary>로그인 화면으로 판별한 Remote UI 세대.</summary>
    public CanonRemoteUiGeneration Generation { get; private set; }

    /// <summary>Remote UI 주소로 접속하고 로그인 화면으로 세대를 판별한다.</summary>
    public async Task ConnectAsync(CanonRemoteUiSettings remote, CancellationToken ct)
    {
        // Legacy 세대의 비밀번호 변경 안내는 장치 자체 서명 HTTPS(8443)로 열린다.
        _browser.TrustDeviceCertificate(remote.PrinterIp, CanonRemoteUiLegacySelectors.PasswordChangeHttpsPort);
        _log($"Remote UI 접속: {remote}");
        var navigation = await _browser.NavigateAsync(remote.RemoteUiUri, PageTimeout, ct);
        if (!navigation.Success)
        {
            throw new CanonAutomationException($"Remote UI({remote.RemoteUiUri})에 접속하지 못했습니다. ({navigation.Error})");
        }

        // The returned index is the position in this list of the login field that appeared: 0
        // means the Standard field, 1 the Legacy field. Any other index, such as the result of a
        // wait that found neither, falls to the throw.
        var index = await _browser.WaitForAnyAsync(
            [CanonRemoteUiSelectors.LoginPassword, CanonRemoteUiLegacySelectors.LoginPassword], false, PageTimeout, ct);
        Generation = index switch
        {
            0 => CanonRemoteUiGeneration.Standard,
            1 => CanonRemoteUiGeneration.Legacy,
            _ => throw new CanonAutomationException(_browser.DescribeFailure("Remote UI 로그인 화면을 확인하지 못했습니다.")),
        };
        _log(Generation == CanonRemoteUiGeneration.Standard
            ? "Remote UI 세대: C55 계열(Standard)"
            : "Remote UI 세대: C33 계열(Legacy)");
    }

    /// <summary>관리자 ID·비밀번호로 로그인하고, 비밀번호 변경 안내가 뜨면 넘긴다.</summary>
    public Task LoginAsync(CanonRemoteUiSettings remote, CancellationToken ct) =>
        MeasureAsync("Remote UI 로그인", async () =>
        {
            var legacy = Generation == CanonRemoteUiGeneration.Legacy;
            var password = legacy ? CanonRemoteUiLegacySelectors.LoginPassword : CanonRemoteUiSelectors.LoginPassword;
            var notice = legacy ? CanonRemoteUiLegacySelectors.PasswordNoticeOk : CanonRemoteUiSelectors.PasswordChangeScreen;
            _log("관리자 로그인: " + remote.AdminUser);
            // The user-ID field is looked up with the Standard selector in both generations and
            // filled only if it exists. The password is filled every time.
            if (await _browser.ExistsAsync(CanonRemoteUiSelectors.LoginUser, ct))
            {
                await _browser.FillAsync(CanonRemoteUiSelectors.LoginUser, remote.AdminUser, ct);
            }
            await _browser.FillAsync(password, remote.AdminPassword, ct);

            // Three outcomes are watched after submit: the address book link (logged in), the
            // password-change notice, or the password field itself. Seeing the password field
            // means the login page is still showing, so index 2, like a timeout, ends in the
            // login-failure throw.
            var index = await _browser.ClickAndWaitAnyAsync(
                legacy ? CanonRemoteUiLegacySelectors.LoginSubmit : CanonRemoteUiSelectors.LoginSubmit,
                [CanonRemoteUiSelectors.AddressBookLink, notice, password], PageTimeout, ct);
            switch (index)
            {
                case 0:
                    break;
                case 1:
                    _log("관리자 비밀번호 변경 안내 - 변경하지 않고 넘어갑니다.");
                    // Dismissing the notice must lead to the address book link, otherwise
                    // StepAsync throws.
                    await StepAsync(legacy ? CanonRemoteUiLegacySelectors.PasswordNoticeOk : CanonRemoteUiSelectors.PasswordChangeCancel,
                        CanonRemoteUiSelectors.AddressBookLink, ct);
                    break;
                default:
                    throw new CanonAutomationException(_browser.DescribeFailure("로그인 실패 - 관리자 ID/비밀번호를 확인해주세요."));
            }
            _log("✓ 로그인 완료");
        });

    /// <summary>포털에서 [주소록] → [주소 리스트 원터치]로 원터치 목록을 연다.</summary>
    public Task OpenOneTouchListAsync(CancellationToken ct) =>
        MeasureAsync("원터치 목록 이동", async () =>
        {
            _log("주소록 → 원터치 목록 이동");
            // There are two hops. The first click must reveal the one-touch list link, and the
            // second must show at least one slot row. Each hop gets its own single reload retry in
            // OpenPageAsync.
            await OpenPageAsync(CanonRemoteUiSelectors.AddressBookLink, CanonRemoteUiSelectors.OneTouchListLink, ct);
            await OpenPageAsync(CanonRemoteUiSelectors.OneTouchListLink, CanonRemoteUiSelectors.SlotRow, ct);
        });

    /// <summary>처음 화면(포털)으로 돌아가 원터치 목록을 다시 연다. 세션이 끝났으면 다시 로그인한다.</summary>
    public async Task ReturnToOneTouchListAsync(CanonRemoteUiSettings remote, CancellationToken ct)
    {
        _log("원터치 목록으로 복귀");
        // Loading the start URL again lands on the portal if the session is still alive, or on the
        // login page if it has ended.
        var navigation = await _browser.NavigateAsync(remote.RemoteUiUri, PageTimeout, ct);
        if (!navigation.Success)
        {
            throw new CanonAutomationException($"Remote UI 처음 화면으로 돌아가지 못했습니다. ({navigation.Error})");
        }

        var login = Generation == CanonRemoteUiGeneration.Legacy
            ? CanonRemoteUiLegacySelectors.LoginPassword
            : CanonRemoteUiSelectors.LoginPassword;
        // The login selector comes from the Generation found by ConnectAsync, so the device is not
        // probed again here.
        var index = await _browser.WaitForAnyAsync([CanonRemoteUiSelectors.AddressBookLink, login], false, PageTimeout, ct);
        if (index < 0)
        {
            throw new CanonAutomationException(_browser.DescribeFailure("Remote UI 처음 화면을 확인하지 못했습니다."));
        }
        if (index == 1)
        {
            _log("Remote UI 로그인 세션이 끝나 다시 로그인합니다.");
            // Logging in again reuses the stored Generation, and afterwards the list is opened
            // exactly as on the first pass.
            await LoginAsync(remote, ct);
        }
        await OpenOneTouchListAsync(ct);
    }

    /// <summary>클릭한 뒤 기대 대상이 나타나지 않으면 Canon 메시지를 붙여 중단한다.</summary>
    public async Task StepAsync(UiTarget click, UiTarget expect, CancellationToken ct)
    {
        // Unlike OpenPageAsync, this makes no retry: a single missed wait throws.
        if (!await _browser.ClickAndWaitAsync(click, expect, PageTimeout, ct))
        {
            throw new CanonAutomationException(
                _browser.DescribeFailure($"{click.Description} 클릭 후 {expect.Description}이(가) 나타나지 않았습니다."));
        }
    }

    /// <summary>링크 이동이 장치 쪽 오류로 실패하면 한 번만 새로 고쳐 다시 기다린다.</summary>
    private async Task OpenPageAsync(UiTarget click, UiTarget expect, CancellationToken ct)
    {
        // The host is taken from the page shown before the click. IsDevice accepts only absolute
        // URLs on that same host (case-insensitive), so a failed load on another host is not
        // treated as a device error. With no current URL the host is empty, and only targets with
        // an empty host would match.
        var host = _browser.CurrentUrl is { Length: > 0 } url ? new Uri(url).Host : "";
        bool IsDevice(string target) =>
            Uri.TryCreate(target, UriKind.Absolute, out var uri) && string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);

        var outcome = await _browser.ClickAndWaitOrNavigationFailureAsync(click, expect, IsDevice, PageTimeout, ct);
        // Only a device-side navigation failure earns the single reload. Any other outcome that is
        // not Found goes straight to the throw below.
        if (outcome == NavigationWaitOutcome.NavigationFailed)
        {
            _log($"{expect.Description} 화면을 불러오지 못해 한 번 새로 고칩니다.");
            outcome = await _browser.ReloadAndWaitAsync(expect, IsDevice, PageTimeout, ct);
        }
        // The outcome after the reload is final, so each hop is tried at most twice.
        if (outcome != NavigationWaitOutcome.Found)
        {
            throw new CanonAutomationException(
                _browser.DescribeFailure($"{click.Description} 클릭 후 {expect.Description}이(가) 나타나지 않았습니다."));
        }
    }

    /// <summary>
    /// When Perf is null the action runs directly with no timing.
    /// </summary>
    private Task MeasureAsync(string step, Func<Task> action) =>
        Perf is null ? action() : Perf.MeasureAsync(step, action);
}
