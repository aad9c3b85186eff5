/*
 * Drives one Canon Remote UI browser through a read, open, edit and save cycle on the one-touch
 * address list. OpenAsync connects, logs in and reaches the list, and closes the browser if any of
 * those steps fails. Once the session exists it owns that browser until DisposeAsync. The _onList
 * flag records whether the page is believed to be the list. Opening an entry clears it, a save
 * sets it from whether the list came back, and ReadRowsAsync navigates back first when it is
 * clear. Edit-screen selectors are looked up by UI generation on each use, so an unknown
 * generation fails only when an entry is opened, edited or saved.
 */
using ValvoVia.Automation;
using ValvoVia.Models;

namespace ValvoVia.Services;

/// <summary>
/// 숨김 창 하나로 캐논 원터치 목록과 등록 주소 편집 화면을 오가며 읽기·수정·저장하는 세션.
/// 편집 화면 항목이 모두 확인된 상태여야만 항목을 연다.
/// </summary>
public sealed class CanonAddressBookEditSession : IAddressBookEditSession
{
    private readonly CanonRemoteUiBrowser _browser;
    private readonly CanonRemoteUiService _ui;
    private readonly CanonRemoteUiSettings _remote;
    private readonly Action<string> _log;
    /// <summary>
    /// Starts true because the constructor is only reached after OpenOneTouchListAsync has
    /// succeeded.
    /// </summary>
    private bool _onList;

    private CanonAddressBookEditSession(CanonRemoteUiBrowser browser, CanonRemoteUiService ui,
                                        CanonRemoteUiSettings remote, Action<string> log)
    {
        _browser = browser;
        _ui = ui;
        _remote = remote;
        _log = log;
        _onList = true;
    }

    public string Profile => _ui.Generation.ToString();

    /// <summary>
    /// 브라우저를 열고 원터치 목록까지 진행한 세션을 돌려준다.
    /// <paramref name="owner"/>가 없으면 숨김 브라우저를 쓴다.
    /// </summary>
    public static async Task<IAddressBookEditSession> OpenAsync(string copierIp, CanonAdminCredentials credentials,
        Action<string> log, CancellationToken ct, System.Windows.Forms.Form? owner = null)
    {
        var remote = new CanonRemoteUiSettings(copierIp, credentials.User, credentials.Password);
        var password = new[] { credentials.Password };
        var browser = owner == null
            ? await CanonRemoteUiBrowser.OpenHiddenAsync(password, log)
            : await CanonRemoteUiBrowser.OpenAsync(owner, "Canon Remote UI - 주소록 자동수정 진단", password, log);
        try
        {
            var ui = new CanonRemoteUiService(browser, log);
            await ui.ConnectAsync(remote, ct);
            await ui.LoginAsync(remote, ct);
            await ui.OpenOneTouchListAsync(ct);
            return new CanonAddressBookEditSession(browser, ui, remote, log);
        }
        catch
        {
            // No session exists yet to take ownership of the browser, so it is closed here before
            // the exception is rethrown.
            Close(browser);
            throw;
        }
    }

    /// <summary>
    /// Evaluated on every access. It throws instead of returning null when no edit-screen
    /// definition exists for the current generation.
    /// </summary>
    private CanonAddressBookEditScreens Screens =>
        CanonAddressBookEditSelectors.For(Profile)
        ?? throw new CanonAutomationException($"Remote UI 세대({Profile})의 주소록 편집 화면 정보가 없습니다.");

    public async Task<IReadOnlyList<IReadOnlyList<string>>> ReadRowsAsync(CancellationToken ct)
    {
        if (!_onList)
        {
            // 편집 화면을 벗어난 뒤에는 원터치 목록으로 복귀한다.
            await _ui.ReturnToOneTouchListAsync(_remote, ct);
            _onList = true;
        }
        return await _browser.GetRowCellsAsync(CanonRemoteUiSelectors.SlotRow, ct);
    }

    /// <summary>원터치 목록에서 <paramref name="slot"/> 번호의 행을 열고 편집 화면의 등록명·주소를 읽는다.</summary>
    public async Task<AddressBookEditForm> OpenEntryAsync(string slot, CancellationToken ct)
    {
        var screens = Screens;
        // Refuses to open any entry while an edit-screen selector is still unconfirmed, and
        // reports the first such selector.
        var unconfirmed = screens.Unconfirmed();
        if (unconfirmed is { Count: > 0 })
            throw new CanonDomRequiredException(unconfirmed[0]);

        if (!int.TryParse(slot.Trim(), out var wanted))
            throw new CanonAutomationException($"슬롯 번호({slot})를 해석할 수 없습니다.");

        // Called only for its side effect of returning to the list; its rows are discarded in
        // favour of the row texts read next.
        await ReadRowsAsync(ct);
        var rowTexts = await _browser.GetRowTextsAsync(CanonRemoteUiSelectors.SlotRow, ct);

        var target = -1;
        for (var r = 0; r < rowTexts.Count; r++)
        {
            // Slots are compared as numbers, so slot "12" matches a row whose text begins with
            // "012 ". A second matching row aborts instead of risking a click on the wrong entry.
            var match = SlotNumber.Match(rowTexts[r]);
            if (!match.Success || int.Parse(match.Groups[1].Value) != wanted)
                continue;
            if (target >= 0)
                throw new CanonAutomationException($"원터치 목록에 슬롯 {slot} 행이 두 개 이상 보여 열지 않습니다.");
            target = r;
        }
        if (target < 0)
            throw new CanonAutomationException($"원터치 목록에서 슬롯 {slot} 행을 찾지 못했습니다.");

        var steps = screens.StepsToEditScreen;
        // With no intermediate steps, the row click waits directly for the edit screen.
        var firstExpect = steps.Count > 0 ? steps[0] : screens.EditScreen;

        // Cleared before the click, so that after any failure from here on the next ReadRowsAsync
        // navigates back to the list.
        _onList = false;
        if (!await _browser.ClickRowAsync(CanonRemoteUiSelectors.SlotRow, screens.RegisteredSlotLink,
                target, rowTexts[target], firstExpect, CanonRemoteUiService.PageTimeout, ct))
            throw new CanonAutomationException(
                _browser.DescribeFailure($"원터치 {slot} 클릭 후 {firstExpect.Description}이(가) 나타나지 않았습니다."));

        // Each step waits for the following step's screen, and the last step waits for the edit
        // screen.
        for (var i = 0; i < steps.Count; i++)
            await _ui.StepAsync(steps[i], i + 1 < steps.Count ? steps[i + 1] : screens.EditScreen, ct);

        if (!await _browser.WaitForAsync(screens.HostField, false, CanonRemoteUiService.PageTimeout, ct))
        {
            throw new CanonAutomationException(
                _browser.DescribeFailure($"{screens.HostField.Description}이(가) 나타나지 않았습니다."));
        }

        var name = await _browser.GetValueAsync(screens.NameField, ct);
        var host = await _browser.GetValueAsync(screens.HostField, ct);
        return new AddressBookEditForm(name, host);
    }

    public async Task<string> SetHostAsync(string url, CancellationToken ct)
    {
        var target = Screens.HostField;
        await _browser.FillAsync(target, url, ct);
        // Returns the value read back from the field, which lets the caller compare it with what
        // was requested.
        return await _browser.GetValueAsync(target, ct);
    }

    public async Task SaveAsync(CancellationToken ct)
    {
        var screens = Screens;

        // 비밀번호를 건드리지 않는다. 이 모드가 확인되지 않으면 저장하지 않는다.
        var mode = await _browser.GetValueAsync(screens.PasswordChangeFlag, ct);
        // A missing value also fails this check, so the form is only saved when the keep-password
        // mode is positively read.
        if (mode?.Trim() != screens.KeepPasswordValue)
        {
            throw new CanonAutomationException(
                $"{screens.PasswordChangeFlag.Description} 값이 '비밀번호 유지'({screens.KeepPasswordValue})가 아니어서 저장하지 않았습니다.");
        }

        // 저장 후 목록 복귀를 확인한다.
        var returned = await _browser.ClickAndWaitAsync(screens.SaveButton, CanonRemoteUiSelectors.SlotRow,
            CanonRemoteUiService.PageTimeout, ct);
        var message = _browser.TakeDialogMessage();
        if (message != null) _log($"Canon 메시지: {message}");
        // If the list did not reappear, the flag stays false and the next read navigates back
        // explicitly.
        _onList = returned;
    }

    public ValueTask DisposeAsync()
    {
        Close(_browser);
        return ValueTask.CompletedTask;
    }

    private static void Close(CanonRemoteUiBrowser browser)
    {
        // Makes repeated closing a no-op, covering DisposeAsync being called more than once.
        if (browser.IsDisposed)
            return;
        browser.Close();
        browser.Dispose();
    }

    /// <summary>행 텍스트 첫머리의 슬롯 번호.</summary>
    private static readonly System.Text.RegularExpressions.Regex SlotNumber =
        new(@"^\s*(\d{1,4})\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
