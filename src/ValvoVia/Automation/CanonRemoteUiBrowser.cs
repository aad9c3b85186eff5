/*
 * Drives a device's web-based remote UI from a WinForms window that hosts WebView2, by running
 * short JavaScript snippets and reading their JSON results. EvaluateAsync wraps every snippet with
 * the shared helper functions and a try/catch, and it turns script errors into
 * CanonAutomationException. Element lookups walk the top document and every reachable frame.
 * Page-changing actions first mark the current documents stale, then click, then poll for the
 * expected target only in unmarked documents, and finally wait until the tracked navigation IDs
 * and document ready states show the page is quiet. State shared across calls includes the
 * pending-navigation sets, the last navigation failure and its sequence number, the last dialog
 * message, a one-shot confirm permit, the blocked popup URL and the trusted certificate host:port.
 * Instances come only from OpenAsync or OpenHiddenAsync, which show the form and then initialize
 * WebView2; every scripted call needs that initialization to have finished.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text.Json;

namespace ValvoVia.Automation;

/// <summary>
/// Canon 장치 원격 UI를 열고 조작하는 WebView2 브라우저 창.
/// </summary>
public sealed class CanonRemoteUiBrowser : Form
{
    /// <summary>
    /// 모든 스크립트 앞에 붙는 공통 도우미. 모든 프레임의 문서를 검색하며, fresh 검색에서는 오래됨 표시된 문서를 제외한다.
    /// </summary>
    private const string Helpers = """
function __docs(w, out) {
    try { if (w.document) out.push(w.document); } catch (e) { }
    for (var i = 0; i < w.frames.length; i++) {
        try { __docs(w.frames[i], out); } catch (e) { }
    }
    return out;
}
// Legacy C33 등에서 문서가 complete 전에 interactive로 오래 머무는 경우가 있다.
// DOM은 이미 있으므로 interactive도 탐색 대상으로 본다(loading 만 제외).
function __docReady(d) {
    var rs = d.readyState;
    return rs === 'complete' || rs === 'interactive';
}
function __find(sel, fresh) {
    var ds = __docs(window, []);
    for (var i = 0; i < ds.length; i++) {
        if (fresh && ds[i].__dccStale) continue;
        if (!__docReady(ds[i])) continue;
        var el = ds[i].querySelector(sel);
        if (el) return el;
    }
    return null;
}
function __all(sel) {
    var ds = __docs(window, []);
    for (var i = 0; i < ds.length; i++) {
        if (!__docReady(ds[i])) continue;
        var found = ds[i].querySelectorAll(sel);
        if (found.length) return Array.prototype.slice.call(found);
    }
    return [];
}
function __text(el) {
    return ((el && (el.innerText || el.textContent)) || '').replace(/\s+/g, ' ').trim();
}
function __fire(el, name) {
    el.dispatchEvent(new Event(name, { bubbles: true }));
}
""";
    /// <summary>
    /// Upper bound for both WaitIdleAsync and WaitSettledAsync; when it runs out they log the
    /// current state and return normally instead of throwing.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Delay between probes passed to UiPolling.WaitAsync when waiting for targets or for a
    /// navigation outcome.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Delay between idle checks in the idle and settle loops.
    /// </summary>
    private static readonly TimeSpan IdlePollInterval = TimeSpan.FromMilliseconds(100);
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly Label _urlLabel = new();
    private readonly Button _saveButton = new();
    /// <summary>
    /// Passed only to CanonDomDiagnostics.SaveAsync when the user saves the page structure; nothing
    /// else in this class reads it.
    /// </summary>
    private readonly IReadOnlyList<string> _secrets;
    /// <summary>
    /// Sink for every diagnostic and user-facing message this class writes.
    /// </summary>
    private readonly Action<string> _log;
    /// <summary>
    /// Incremented once per recorded navigation failure. Callers snapshot it before acting and
    /// count only failures with a higher number; for example, a snapshot of 3 ignores failure 3 but
    /// accepts failure 4.
    /// </summary>
    private long _navigationFailureSequence;
    // 원격 UI가 띄운 마지막 alert/confirm 메시지.
    // confirm은 승인 허가가 있을 때만 1회 승인하고, alert는 기록만 한다.
    private string? _lastDialog;
    /// <summary>
    /// Message text and UTC expiry of the single confirm that may be accepted. The first script
    /// dialog of any kind clears it, whether or not that dialog is approved.
    /// </summary>
    private (string Message, DateTime Until)? _confirmPermit;
    /// <summary>
    /// Set when a permitted confirm was accepted; RevokeConfirmPermit reads it and resets it.
    /// </summary>
    private bool _confirmAccepted;
    // window.open 등으로 열리려던 새 창을 기록해 실패 원인 단서로 쓴다.
    private string? _blockedPopup;
    // 장치 자체 서명 인증서 오류를 허용할 단일 권한(호스트:포트). 그 외 인증서 오류는 WebView 기본 동작으로 유지한다.
    private string? _trustedCertificateAuthority;
    /// <summary>
    /// Chooses the background user data folder, the off-screen borderless layout and opening
    /// without activation.
    /// </summary>
    private readonly bool _hidden;
    // 진행 중인 최상위·프레임 이동 ID. 화면 안정 판정에 쓴다.
    private readonly HashSet<ulong> _pendingNavigations = [];
    /// <summary>
    /// Frame navigation IDs are kept apart from top-level ones because a new top-level navigation
    /// clears only this set.
    /// </summary>
    private readonly HashSet<ulong> _pendingFrameNavigations = [];

    /// <summary>[REMOTE]/[TIMEOUT] 진단 줄을 로그에 기록할지.</summary>
    public bool TraceEnabled { get; set; } = true;

    /// <summary>
    /// Private, so a window can only be obtained through the open methods, which also initialize
    /// WebView2.
    /// </summary>
    private CanonRemoteUiBrowser(string title, IReadOnlyList<string> secrets, Action<string> log, bool hidden = false)
    {
        _secrets = secrets;
        _log = log;
        _hidden = hidden;
        Text = title;
        Font = new Font("Malgun Gothic", 9.75f);
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1180, 820);
        ShowInTaskbar = true;
        // The hidden branch runs after the normal defaults and overrides the taskbar, position and
        // border settings that were just set.
        if (hidden)
        {
            // 숨김 모드는 작업 표시줄에 나타나지 않고 화면 밖에 배치한다.
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            Location = new Point(-32000, -32000);
        }

        // Top strip that holds the current-URL label and the structure-save button.
        var top = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            ColumnCount = 2,
            Padding = new Padding(8, 4, 8, 4),
            BackColor = Color.FromArgb(244, 247, 251)
        };
        // The label takes all remaining width; the button column stays fixed at 190 pixels.
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        _urlLabel.Dock = DockStyle.Fill;
        _urlLabel.TextAlign = ContentAlignment.MiddleLeft;
        _urlLabel.AutoEllipsis = true;
        _saveButton.Text = "현재 화면 구조 저장";
        _saveButton.Dock = DockStyle.Fill;
        _saveButton.Click += OnSaveStructureClick;
        top.Controls.Add(_urlLabel, 0, 0);
        top.Controls.Add(_saveButton, 1, 0);

        // The Fill control is added before the Top bar, so the bar claims its strip first and the
        // WebView fills the rest.
        Controls.Add(_web);
        Controls.Add(top);
        // Closing the window deletes every cookie in this WebView profile, so a login does not
        // outlive the window even though the user data folder persists.
        FormClosing += (_, _) => ClearSession();
    }

    /// <summary>
    /// Shows the window owned by the given form and then initializes WebView2. If initialization
    /// throws, the half-built window is closed and disposed and the exception is rethrown to the
    /// caller.
    /// </summary>
    public static async Task<CanonRemoteUiBrowser> OpenAsync(
        Form owner, string title, IReadOnlyList<string> secrets, Action<string> log)
    {
        var browser = new CanonRemoteUiBrowser(title, secrets, log);
        try
        {
            browser.Show(owner);
            await browser.InitializeAsync();
            return browser;
        }
        catch
        {
            browser.Close();
            browser.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Same as OpenAsync, but with no owner, the background profile and the hidden, non-activating
    /// window.
    /// </summary>
    public static async Task<CanonRemoteUiBrowser> OpenHiddenAsync(
        IReadOnlyList<string> secrets, Action<string> log)
    {
        var browser = new CanonRemoteUiBrowser("Canon Remote UI (background)", secrets, log, hidden: true);
        try
        {
            browser.Show();
            await browser.InitializeAsync();
            return browser;
        }
        catch
        {
            browser.Close();
            browser.Dispose();
            throw;
        }
    }

    public bool IsHidden => _hidden;
    /// <summary>
    /// Lets Show() display the hidden window without taking focus from the user's active window.
    /// </summary>
    protected override bool ShowWithoutActivation => _hidden;
    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            if (_hidden) parameters.ExStyle |= 0x08000000 | 0x00000080; // 활성화하지도, 작업 표시줄에 추가하지도 않음.
            return parameters;
        }
    }

    /// <summary>
    /// 보이는 Remote UI 창의 WebView2 사용자 데이터 폴더.
    /// </summary>
    public static string UserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValvoVia", "WebView2");

    /// <summary>
    /// 숨김 세션 전용 WebView2 폴더. 보이는 창과 쿠키·로그인 저장소를 공유하지 않는다.
    /// </summary>
    public static string BackgroundUserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValvoVia", "WebView2-Background");

    /// <summary>
    /// Must complete once before any script, navigation or state query. It picks the profile folder
    /// by mode, turns off password and form autofill, and wires the event handlers that feed
    /// navigation tracking, dialog capture, popup blocking and certificate acceptance.
    /// </summary>
    private async Task InitializeAsync()
    {
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: _hidden ? BackgroundUserDataFolder : UserDataFolder);
        await _web.EnsureCoreWebView2Async(environment);
        var core = _web.CoreWebView2;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        // With the built-in dialogs off, the ScriptDialogOpening handler decides each dialog; a
        // confirm it does not accept is answered as cancelled.
        core.Settings.AreDefaultScriptDialogsEnabled = false;

        // A new top-level navigation makes earlier frame navigations irrelevant, so they are
        // dropped and the new ID is added; the idle checks treat any remaining ID as busy.
        core.NavigationStarting += (_, e) =>
        {
            // 새 최상위 이동이 시작되면 이전 프레임 이동은 더 추적하지 않는다.
            _pendingFrameNavigations.Clear();
            _pendingNavigations.Add(e.NavigationId);
        };
        core.FrameNavigationStarting += (_, e) => _pendingFrameNavigations.Add(e.NavigationId);
        // Removes the finished ID, refreshes the URL label with the query hidden, and records real
        // failures for the navigation-aware waits.
        core.NavigationCompleted += (_, e) =>
        {
            _pendingNavigations.Remove(e.NavigationId);
            _urlLabel.Text = DisplayUrl(core.Source);
            if (!e.IsSuccess
                // 다른 이동으로 대체되어 취소된 이동은 실패로 보지 않는다.
                && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // The pre-incremented sequence gives this failure a number above every snapshot
                // taken before it, which is how WaitForPageOrNavigationFailureAsync tells new
                // failures from old ones.
                LastNavigationFailure = new NavigationFailure(
                    ++_navigationFailureSequence, core.Source, e.WebErrorStatus, e.HttpStatusCode);
                if (TraceEnabled)
                    _log($"[REMOTE] 화면 이동 실패: WebErrorStatus={e.WebErrorStatus}, HTTP {e.HttpStatusCode}, "
                         + $"URL: {DisplayUrl(core.Source)}");
            }
        };
        // Frame IDs are removed here; if a top-level start already cleared them, the removal does
        // nothing.
        core.FrameNavigationCompleted += (_, e) => _pendingFrameNavigations.Remove(e.NavigationId);

        // 기본 JavaScript 대화상자는 꺼 두고, 메시지는 이벤트로 받아 기록한다.
        core.ScriptDialogOpening += (_, e) =>
        {
            // Every dialog message is kept so DescribeFailure or TakeDialogMessage can attach it
            // to a later error, even alerts that are only logged.
            _lastDialog = e.Message;
            // The permit is read and cleared before it is checked, so it is single-use: a
            // mismatched or expired dialog still consumes it.
            var permit = _confirmPermit;
            _confirmPermit = null;
            // Approval needs a confirm, an unexpired permit and the trimmed message equal
            // ordinally to the permit text. For example, a permit for "Delete?" accepts a confirm
            // reading " Delete? " before expiry, but not an alert with that text or a confirm that
            // arrives after expiry.
            bool approve = permit is { } p && e.Kind == CoreWebView2ScriptDialogKind.Confirm
                           && DateTime.UtcNow <= p.Until && string.Equals(e.Message?.Trim(), p.Message, StringComparison.Ordinal);
            _log($"Remote UI 메시지({e.Kind}): {e.Message}"
                 + (approve ? " → 확인(1회 승인)" : permit is null ? "" : " → 승인 허가와 다름, 승인하지 않음"));
            if (approve) { _confirmAccepted = true; e.Accept(); }
        };

        // 새 창이나 별도 탭은 열지 않는다.
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled without providing a window means no popup or tab opens;
            // the URL is kept without its query as a clue for DescribeFailure.
            e.Handled = true;
            _blockedPopup = DisplayUrl(e.Uri);
            _log("Remote UI 새 창 요청을 차단했습니다: " + _blockedPopup);
        };

        // 명시적으로 신뢰한 장치 주소(HTTPS, 호스트:포트 일치)의 인증서 오류만 허용한다.
        core.ServerCertificateErrorDetected += (_, e) =>
        {
            // Only HTTPS requests whose host:port equals the trusted authority, compared
            // case-insensitively, are allowed; every other certificate error keeps WebView2's
            // default action. Uri.Port supplies 443 when the URL names no port, so trusting port
            // 443 also matches URLs without an explicit port.
            if (_trustedCertificateAuthority is not null && Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var target)
                && target.Scheme == Uri.UriSchemeHttps
                && string.Equals($"{target.Host}:{target.Port}", _trustedCertificateAuthority, StringComparison.OrdinalIgnoreCase))
            {
                e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
            }
        };
    }

    /// <summary>
    /// Replaces any earlier authority, so only one device's certificate errors are tolerated at a
    /// time.
    /// </summary>
    public void TrustDeviceCertificate(string host, int port) =>
        _trustedCertificateAuthority = $"{host}:{port}";

    /// <summary>
    /// 현재 주소(쿼리 제외). WebView 준비 전이나 닫힌 뒤에는 비어 있다.
    /// </summary>
    public string CurrentUrl => IsReady ? DisplayUrl(_web.CoreWebView2.Source) : "";

    /// <summary>
    /// 주소로 이동하고 최상위 이동 결과를 돌려준다.
    /// </summary>
    public async Task<NavigationResult> NavigateAsync(Uri uri, TimeSpan timeout, CancellationToken ct)
    {
        // Throws if the token is cancelled, or throws OperationCanceledException if the window is
        // closed or WebView2 is not initialized.
        EnsureReady(ct);
        var core = _web.CoreWebView2;
        // Continuations run asynchronously so the awaiting code does not run inline inside the
        // WebView event callback.
        var navigation = new TaskCompletionSource<CoreWebView2NavigationCompletedEventArgs>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before Navigate is called so a fast completion cannot be missed;
        // it takes the first completion event raised while attached.
        void OnCompleted(object? _, CoreWebView2NavigationCompletedEventArgs args) => navigation.TrySetResult(args);

        core.NavigationCompleted += OnCompleted;
        try
        {
            core.Navigate(uri.AbsoluteUri);
            CoreWebView2NavigationCompletedEventArgs completed;
            try
            {
                // WaitAsync throws TimeoutException when the timeout expires and
                // OperationCanceledException when the token fires.
                completed = await navigation.Task.WaitAsync(timeout, ct);
            }
            catch (TimeoutException)
            {
                // A timeout is reported as a failed result with status 0 rather than an exception;
                // the navigation itself is not stopped, and the finally block still detaches the
                // handler.
                return new NavigationResult(false, 0, "응답 시간이 초과되었습니다.");
            }

            var status = completed.HttpStatusCode;
            // Success needs IsSuccess and either no HTTP status (0) or a 2xx/3xx code. For
            // example, IsSuccess with 404 returns false with "HTTP 404", and a failure with status
            // 0 returns the WebErrorStatus name.
            var succeeded = completed.IsSuccess && (status == 0 || status is >= 200 and < 400);
            if (succeeded) return new NavigationResult(true, status, "");
            var detail = status >= 400 ? $"HTTP {status}" : completed.WebErrorStatus.ToString();
            return new NavigationResult(false, status, detail);
        }
        finally
        {
            core.NavigationCompleted -= OnCompleted;
        }
    }

    // ── 공통 도우미 ─────────────────────────────────────────────────────────

    public async Task<bool> ExistsAsync(UiTarget target, CancellationToken ct)
    {
        // Require throws CanonDomRequiredException when the target has no CSS selector; Js embeds
        // the selector as a JSON string literal so quotes and backslashes survive.
        var css = Require(target);
        var value = await EvaluateAsync($"return !!__find({Js(css)}, false);", ct);
        return value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// 대상이 나타날 때까지 기다린다. freshOnly면 오래됨 표시된 문서는 제외한다.
    /// </summary>
    public async Task<bool> WaitForAsync(UiTarget target, bool freshOnly, TimeSpan timeout, CancellationToken ct)
    {
        // A single-target wait succeeds only when index 0 is reported; -1 becomes false.
        return await WaitForAnyAsync(new[] { target }, freshOnly, timeout, ct) == 0;
    }

    /// <summary>
    /// 대상 중 하나가 나타날 때까지 기다린다. 선언 순서대로 먼저 찾은 대상의 index, 시간 초과면 -1.
    /// </summary>
    public async Task<int> WaitForAnyAsync(
        IReadOnlyList<UiTarget> targets, bool freshOnly, TimeSpan timeout, CancellationToken ct)
    {
        // Selectors are serialized once into a JSON array literal and tested in declaration order
        // on each probe, so the first listed match wins when several are present.
        var selectors = JsonSerializer.Serialize(targets.Select(Require).ToArray());
        var started = System.Diagnostics.Stopwatch.StartNew();
        var index = await UiPolling.WaitAsync(async () =>
        {
            var value = await EvaluateAsync($@"
var sels = {selectors};
for (var i = 0; i < sels.length; i++) if (__find(sels[i], {(freshOnly ? "true" : "false")})) return i;
return -1;", ct);
            // A non-number result is treated as "not found yet" (-1).
            return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : -1;
        }, timeout, PollInterval, ct);

        if (TraceEnabled)
        {
            if (index >= 0)
            {
                _log($"[REMOTE] {targets[index].Description} 확인 ({started.ElapsedMilliseconds}ms)");
            }
            else
            {
                // On timeout, logs per-target match counts and the current URL to show why nothing
                // matched.
                await LogTimeoutAsync(targets, started.ElapsedMilliseconds, ct);
            }
        }

        return index;
    }

    /// <summary>시간 초과 시 각 대상의 셀렉터와 현재 일치 개수, 현재 주소를 기록한다.</summary>
    private async Task LogTimeoutAsync(IReadOnlyList<UiTarget> targets, long elapsedMs, CancellationToken ct)
    {
        // Null when the count script failed, which prints "확인 불가" for every target.
        var counts = await CountMatchesAsync(targets, ct);
        for (var i = 0; i < targets.Count; i++)
        {
            // For example, "3 (새 문서 1)" means three matches in all ready documents, of which one
            // is in a document not marked stale.
            var matched = counts is null ? "확인 불가" : $"{counts[i].All} (새 문서 {counts[i].Fresh})";
            _log($"[TIMEOUT] {targets[i].Description} ({elapsedMs}ms)");
            _log("  Selector: " + targets[i].Css);
            _log("  MatchCount: " + matched);
        }

        _log("  URL: " + CurrentUrl);
    }

    /// <summary>
    /// 모든 문서(프레임 포함)에서 대상별 querySelectorAll 개수. 전체와 오래됨 표시가 없는 문서의 개수를 돌려준다.
    /// 스크립트 오류나 결과 해석 실패에서는 null.
    /// </summary>
    public async Task<IReadOnlyList<(int All, int Fresh)>?> CountMatchesAsync(
        IReadOnlyList<UiTarget> targets, CancellationToken ct)
    {
        try
        {
            // Serialization sits inside the try so that any failure in building, running or
            // reading the count script yields null instead of an exception.
            var selectors = JsonSerializer.Serialize(targets.Select(Require).ToArray());
            var value = await EvaluateAsync($@"
var sels = {selectors};
var ds = __docs(window, []);
return sels.map(function (s) {{
    var all = 0, fresh = 0;
    for (var i = 0; i < ds.length; i++) {{
        if (!__docReady(ds[i])) continue;
        var n = 0;
        try {{ n = ds[i].querySelectorAll(s).length; }} catch (e) {{ }}
        all += n;
        if (!ds[i].__dccStale) fresh += n;
    }}
    return [all, fresh];
}});", ct);
            // One [all, fresh] pair per selector, in the same order as the targets.
            if (value.ValueKind != JsonValueKind.Array) return null;
            return value.EnumerateArray()
                .Select(pair => (pair[0].GetInt32(), pair[1].GetInt32()))
                .ToArray();
        }
        catch (Exception ex) when (ex is CanonAutomationException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    public async Task<bool> IsEnabledAsync(UiTarget target, CancellationToken ct)
    {
        var css = Require(target);
        // Present, not disabled and not read-only; elements lacking those properties count as
        // enabled because undefined is falsy.
        var value = await EvaluateAsync($"var el = __find({Js(css)}, false); return !!el && !el.disabled && !el.readOnly;", ct);
        return value.ValueKind == JsonValueKind.True;
    }

    public async Task<bool> IsCheckedAsync(UiTarget target, CancellationToken ct)
    {
        var css = Require(target);
        // A missing element and an element without a checked property both read as false.
        var value = await EvaluateAsync($"var el = __find({Js(css)}, false); return !!el && !!el.checked;", ct);
        return value.ValueKind == JsonValueKind.True;
    }

    /// <summary>
    /// 잠깐 기다린 뒤 진행 중인 이동이 없고 loading 문서가 없을 때까지 기다린다. 시간 초과 시 상태만 기록한다.
    /// </summary>
    public async Task WaitIdleAsync(CancellationToken ct)
    {
        // The fixed 400 ms pause gives a just-triggered navigation time to start and be tracked
        // before idleness is judged.
        await Task.Delay(400, ct);
        var started = System.Diagnostics.Stopwatch.StartNew();
        // Checked every 100 ms for up to 10 s; a timeout only logs, and the caller carries on.
        var deadline = DateTime.UtcNow + IdleTimeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (await IsIdleAsync(ct))
            {
                LogSlowSettle("화면 대기", started.ElapsedMilliseconds);
                return;
            }

            await Task.Delay(IdlePollInterval, ct);
        }

        await LogSettleTimeoutAsync("화면 대기", started.ElapsedMilliseconds, ct);
    }

    /// <summary>
    /// WaitIdle과 달리 처음 지연 없이, 유휴 상태가 두 번 연속 확인될 때만 완료로 본다.
    /// </summary>
    private async Task WaitSettledAsync(CancellationToken ct)
    {
        var started = System.Diagnostics.Stopwatch.StartNew();
        var deadline = DateTime.UtcNow + IdleTimeout;
        // Counts consecutive idle samples and resets to 0 on any busy sample; for example, idle,
        // busy, idle, idle completes on the fourth sample.
        int stable = 0;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var idle = await IsIdleAsync(ct);
            stable = idle ? stable + 1 : 0;
            if (stable >= 2)
            {
                LogSlowSettle("화면 안정화", started.ElapsedMilliseconds);
                return;
            }
            await Task.Delay(IdlePollInterval, ct);
        }

        await LogSettleTimeoutAsync("화면 안정화", started.ElapsedMilliseconds, ct);
    }

    /// <summary>
    /// True only when no top-level or frame navigation is pending and the count of loading
    /// documents is exactly 0.
    /// </summary>
    private async Task<bool> IsIdleAsync(CancellationToken ct)
    {
        // 진행 중인 이동이 있으면 문서 상태를 보기 전에 바쁨으로 본다.
        if (_pendingNavigations.Count != 0 || _pendingFrameNavigations.Count != 0) return false;

        // A failed count returns -1, which is not 0, so an error is treated as busy.
        return await CountIncompleteDocumentsAsync(ct) == 0;
    }

    private async Task<int> CountIncompleteDocumentsAsync(CancellationToken ct)
    {
        try
        {
            // Only 'loading' counts as incomplete; 'interactive' documents pass, matching the
            // helper rule that already searches them.
            var value = await EvaluateAsync(
                "return __docs(window, []).filter(function (d) { return d.readyState === 'loading'; }).length;", ct);
            return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : -1;
        }
        catch (CanonAutomationException)
        {
            return -1; // 문서가 방금 바뀌며 실행 컨텍스트가 사라진 경우를 포함한다.
        }
    }

    /// <summary>안정화에 1초 이상 걸렸을 때만 소요 시간을 기록한다.</summary>
    private void LogSlowSettle(string what, long ms)
    {
        // Fast settles are not logged, to keep the trace short.
        if (TraceEnabled && ms >= 1000) _log($"[REMOTE] {what} {ms}ms");
    }

    private async Task LogSettleTimeoutAsync(string what, long ms, CancellationToken ct)
    {
        if (!TraceEnabled) return;
        // Counts loading documents before logging so the timeout record shows whether pending
        // navigations or unfinished documents were holding the page.
        var incomplete = await CountIncompleteDocumentsAsync(ct);
        _log($"[TIMEOUT] {what} ({ms}ms)");
        _log($"  진행 중 이동: 최상위 {_pendingNavigations.Count} / frame {_pendingFrameNavigations.Count}, "
             + $"미완료 문서: {(incomplete < 0 ? "확인 불가" : incomplete.ToString())}");
        _log("  URL: " + CurrentUrl);
    }


    /// <summary>
    /// Finds the field in any ready document, rejects missing, disabled or read-only fields and
    /// values longer than a positive maxLength, then sets the value and dispatches bubbling input
    /// and change events so page scripts react. It reads the value back, and any difference is
    /// reported as a mismatch.
    /// </summary>
    public async Task FillAsync(UiTarget target, string value, CancellationToken ct)
    {
        var css = Require(target);
        var status = await EvaluateAsync($@"
var el = __find({Js(css)}, false);
if (!el) return 'missing';
if (el.disabled || el.readOnly) return 'disabled';
if (el.maxLength > 0 && {Js(value)}.length > el.maxLength) return 'toolong';
el.focus();
el.value = {Js(value)};
__fire(el, 'input');
__fire(el, 'change');
return el.value === {Js(value)} ? 'ok' : 'mismatch';", ct);
        // Each status maps to its own exception; 'mismatch' falls to the default case.
        switch (status.GetString())
        {
            case "ok":
                return;
            case "missing":
                throw new CanonAutomationException("화면에서 " + target.Description + "을(를) 찾지 못했습니다.");
            case "disabled":
                throw new CanonAutomationException(target.Description + "이(가) 비활성 상태라 입력할 수 없습니다.");
            case "toolong":
                throw new CanonAutomationException(target.Description + "의 최대 글자 수를 초과했습니다.");
            default:
                throw new CanonAutomationException(target.Description + "에 값이 정상 입력되지 않았습니다. (길이 제한 등)");
        }
    }

    /// <summary>
    /// Matches an option by value when a value is given, otherwise by trimmed option text compared
    /// exactly with the given text. If the option is already selected, it returns without firing
    /// change.
    /// </summary>
    public async Task SelectAsync(UiTarget target, UiOption option, CancellationToken ct)
    {
        var css = Require(target);
        // At least one of value or text is needed; Js turns a null string into the JS literal
        // null, which the script's null checks depend on.
        if (option.Value is null && option.Text is null)
            throw new CanonAutomationException(option.Description + "의 option value/text가 확인되지 않았습니다.");
        var status = await EvaluateAsync($@"
var el = __find({Js(css)}, false);
if (!el) return 'missing';
if (el.disabled) return 'disabled';
var wantValue = {Js(option.Value)};
var wantText = {Js(option.Text)};
var match = null;
for (var i = 0; i < el.options.length; i++) {{
    var o = el.options[i];
    if (wantValue !== null ? o.value === wantValue : (o.text || '').trim() === wantText) {{ match = o; break; }}
}}
if (!match) return 'nooption';
if (el.value === match.value) return 'ok';
el.value = match.value;
__fire(el, 'change');
return el.value === match.value ? 'ok' : 'mismatch';", ct);
        // Both 'mismatch' and any unexpected status end in the default exception.
        switch (status.GetString())
        {
            case "ok":
                return;
            case "missing":
                throw new CanonAutomationException("화면에서 " + target.Description + "을(를) 찾지 못했습니다.");
            case "nooption":
                throw new CanonAutomationException(target.Description + "에 " + option.Description + "이(가) 없습니다. option 값 확인이 필요합니다.");
            case "disabled":
                throw new CanonAutomationException(target.Description + "이(가) 비활성 상태입니다.");
            default:
                throw new CanonAutomationException(target.Description + "에서 " + option.Description + "을(를) 선택하지 못했습니다.");
        }
    }

    /// <summary>
    /// 체크박스를 원하는 상태로 맞춘다. 클릭으로 바뀌지 않으면 값을 직접 설정하고 이벤트를 보낸다.
    /// </summary>
    public async Task SetCheckedAsync(UiTarget target, bool value, CancellationToken ct)
    {
        // Clicks first so the page's own click handlers run. If the state is still wrong, it sets
        // checked directly and dispatches input, change and click events. An already-matching
        // checkbox is left untouched.
        var css = Require(target);
        var status = await EvaluateAsync($@"
var el = __find({Js(css)}, false);
if (!el) return 'missing';
if (el.disabled) return 'disabled';
var want = {(value ? "true" : "false")};
if (el.checked === want) return 'ok';
el.focus();
el.click();
if (el.checked !== want) {{
    el.checked = want;
    __fire(el, 'input');
    __fire(el, 'change');
    __fire(el, 'click');
}}
return el.checked === want ? 'ok' : 'mismatch';", ct);
        switch (status.GetString())
        {
            case "ok":
                return;
            case "disabled":
                throw new CanonAutomationException(target.Description + "이(가) 비활성 상태라 설정할 수 없습니다.");
            case "missing":
                throw new CanonAutomationException("화면에서 " + target.Description + "을(를) 찾지 못했습니다.");
            default:
                throw new CanonAutomationException(target.Description + "을(를) 설정하지 못했습니다.");
        }
    }

    /// <summary>
    /// 보이는 '비밀번호 변경' 체크 상태를 저장 폼의 hidden 플래그와 맞춘다.
    /// </summary>
    public async Task SyncPasswordChangeHiddenFlagsAsync(CancellationToken ct)
    {
        // The visible checkbox is searched in every frame, but the form is looked up only in the
        // top document. The hidden INPUT_PSWD inside SUBMIT_FORM is set to '1' only when the
        // checkbox is checked.
        var status = await EvaluateAsync(@"
var cb = __find('input[type=""checkbox""]#INPUT_PSWD', false);
if (!cb) return 'missing';
if (!cb.checked) return 'unchecked';
var form = document.forms['SUBMIT_FORM'] || document.querySelector('form[name=""SUBMIT_FORM""]');
if (!form) return 'noform';
var hidden = form.querySelector('input[type=""hidden""][name=""INPUT_PSWD""]');
if (!hidden) return 'nohidden';
hidden.value = '1';
return hidden.value === '1' ? 'ok' : 'mismatch';", ct);
        // 'noform' and 'nohidden' share one message; each failure throws so the caller does not
        // save with mismatched flags.
        switch (status.GetString())
        {
            case "ok":
                return;
            case "unchecked":
                throw new CanonAutomationException("'비밀번호 변경' 체크박스가 선택되지 않아 hidden 플래그를 맞추지 않았습니다.");
            case "noform":
            case "nohidden":
                throw new CanonAutomationException("주소 저장 폼(SUBMIT_FORM)의 비밀번호 변경 표시(hidden INPUT_PSWD)를 찾지 못해 저장하지 않았습니다.");
            case "missing":
                throw new CanonAutomationException("폴더 경로 설정의 '비밀번호 변경' 체크박스를 찾지 못해 저장하지 않았습니다.");
            default:
                throw new CanonAutomationException("비밀번호 변경 hidden 플래그를 설정하지 못해 저장하지 않았습니다.");
        }
    }

    public async Task<string?> GetValueAsync(UiTarget target, CancellationToken ct)
    {
        var css = Require(target);
        // Uses the element's value property, or its whitespace-collapsed text when it has none;
        // null when the element is missing.
        var value = await EvaluateAsync($"var el = __find({Js(css)}, false); return el ? String(el.value === undefined ? __text(el) : el.value) : null;", ct);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    public async Task<IReadOnlyList<string>> GetRowTextsAsync(UiTarget rows, CancellationToken ct)
    {
        var css = Require(rows);
        // __all returns the matches from the first ready document that has any, not a merge across
        // frames, so row indexes refer to that one document.
        var value = await EvaluateAsync($"return __all({Js(css)}).map(__text);", ct);
        if (value.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        return value.EnumerateArray().Select(item => item.GetString() ?? "").ToArray();
    }

    /// <summary>
    /// 행을 TD/TH 셀 텍스트 단위로 읽는다.
    /// </summary>
    public async Task<IReadOnlyList<IReadOnlyList<string>>> GetRowCellsAsync(UiTarget rows, CancellationToken ct)
    {
        var css = Require(rows);
        // Only direct TD/TH children become cells, so cells of tables nested inside a row are
        // skipped.
        var value = await EvaluateAsync($@"return __all({Js(css)}).map(function (row) {{
    var cells = [];
    for (var i = 0; i < row.children.length; i++) {{
        var c = row.children[i];
        if (c.tagName === 'TD' || c.tagName === 'TH') cells.push(__text(c));
    }}
    return cells;
}});", ct);
        if (value.ValueKind != JsonValueKind.Array) return Array.Empty<IReadOnlyList<string>>();
        return value.EnumerateArray().Select(row =>
            row.ValueKind == JsonValueKind.Array
                ? (IReadOnlyList<string>)row.EnumerateArray().Select(c => c.GetString() ?? "").ToArray()
                : Array.Empty<string>()).ToArray();
    }

    /// <summary>원터치 행 인식 규칙이 사용하는 관찰값(텍스트, 셀, 라디오 상태, Submit·select_adrs 링크 번호).</summary>
    public async Task<IReadOnlyList<RemoteUiSlotRow>> GetSlotRowsAsync(
        UiTarget rows, UiTarget radio, CancellationToken ct)
    {
        var rowsCss = Require(rows);
        var radioCss = Require(radio);
        // For each row, gathers its text, cells, the first radio matching the radio selector, and
        // the numbers from links whose href is exactly of the Submit(n) or select_adrs(n) form;
        // for example, "javascript:void(Submit(12))" adds 12. A row without a radio reports radio
        // null, disabled true and checked false.
        var value = await EvaluateAsync($@"return __all({Js(rowsCss)}).map(function (row) {{
    var cells = [];
    for (var i = 0; i < row.children.length; i++) {{
        var c = row.children[i];
        if (c.tagName === 'TD' || c.tagName === 'TH') cells.push(__text(c));
    }}
    var r = row.querySelector({Js(radioCss)});
    var sub = [], sel = [];
    var links = row.querySelectorAll('a[href]');
    for (var j = 0; j < links.length; j++) {{
        var h = links[j].getAttribute('href') || '';
        var m = /^javascript:void\(Submit\((\d+)\)\)$/.exec(h);
        if (m) sub.push(parseInt(m[1], 10));
        m = /^javascript:void\(select_adrs\((\d+)\)\)$/.exec(h);
        if (m) sel.push(parseInt(m[1], 10));
    }}
    return {{ text: __text(row), cells: cells, radio: r ? String(r.value) : null,
             radioDisabled: r ? !!r.disabled : true, radioChecked: r ? !!r.checked : false, sub: sub, sel: sel }};
}});", ct);
        if (value.ValueKind != JsonValueKind.Array) return [];
        var result = new List<RemoteUiSlotRow>();
        // The index is the row's position in the __all result, which is the rowIndex
        // SelectRowRadioAsync and ClickRowAsync expect.
        int index = 0;
        foreach (var item in value.EnumerateArray())
        {
            result.Add(new RemoteUiSlotRow(
                index++,
                item.GetProperty("text").GetString() ?? "",
                item.GetProperty("cells").EnumerateArray().Select(c => c.GetString() ?? "").ToArray(),
                item.GetProperty("radio").ValueKind == JsonValueKind.String ? item.GetProperty("radio").GetString() : null,
                item.GetProperty("radioDisabled").GetBoolean(),
                item.GetProperty("radioChecked").GetBoolean(),
                item.GetProperty("sub").EnumerateArray().Select(n => n.GetInt32()).Distinct().ToArray(),
                item.GetProperty("sel").EnumerateArray().Select(n => n.GetInt32()).Distinct().ToArray()));
        }
        return result;
    }

    /// <summary>
    /// 확인된 행에 속한 라디오만 선택한다(행 텍스트와 라디오 값이 기대와 같을 때만).
    /// </summary>
    public async Task SelectRowRadioAsync(
        UiTarget rows, UiTarget radio, int rowIndex, string expectedText, string expectedValue,
        CancellationToken ct)
    {
        var rowsCss = Require(rows);
        var radioCss = Require(radio);
        // Finds the row again by index, requires its exact current text and radio value to match
        // what the caller saw, then clicks. Afterwards exactly one radio matching the radio
        // selector may be checked, and it must be the one just clicked.
        var status = (await EvaluateAsync($@"
var row = __all({Js(rowsCss)})[{rowIndex}];
if (!row) return 'norow';
if (__text(row) !== {Js(expectedText)}) return 'changed';
var r = row.querySelector({Js(radioCss)});
if (!r) return 'noradio';
if (String(r.value) !== {Js(expectedValue)}) return 'value';
if (r.disabled) return 'disabled';
r.click();
var checkedRadios = __all({Js(radioCss)}).filter(function (x) {{ return x.checked; }});
if (checkedRadios.length !== 1 || checkedRadios[0] !== r) return 'notsingle';
return 'ok';", ct)).GetString();
        // 'norow' and 'noradio' fall to the default message.
        switch (status)
        {
            case "ok": return;
            case "changed": throw new CanonAutomationException("원터치 목록이 확인 이후 변경되어 라디오를 선택하지 않고 중단합니다.");
            case "value": throw new CanonAutomationException("원터치 행의 선택 라디오 값이 " + expectedValue + "이(가) 아니어서 선택하지 않습니다.");
            case "disabled": throw new CanonAutomationException("원터치 행의 선택 라디오가 비활성 상태입니다.");
            case "notsingle": throw new CanonAutomationException("라디오 선택 후 선택된 행이 정확히 하나가 아닙니다.");
            default: throw new CanonAutomationException("원터치 행 또는 선택 라디오를 찾지 못했습니다.");
        }
    }

    /// <summary>드롭다운 옵션 목록과 현재 선택. 대상이 없거나 select가 아니면 null.</summary>
    public async Task<IReadOnlyList<UiOptionState>?> GetOptionsAsync(
        UiTarget target, CancellationToken ct)
    {
        var css = Require(target);
        // Returns null when the element is missing or has no options collection, so non-select
        // targets give null rather than an empty list.
        var value = await EvaluateAsync($@"var el = __find({Js(css)}, false);
if (!el || !el.options) return null;
var out = [];
for (var i = 0; i < el.options.length; i++) {{
    var o = el.options[i];
    out.push({{ value: String(o.value), text: (o.text || '').trim(), selected: !!o.selected }});
}}
return out;", ct);
        if (value.ValueKind != JsonValueKind.Array) return null;
        return value.EnumerateArray().Select(o => new UiOptionState(
            o.GetProperty("value").GetString() ?? "",
            o.GetProperty("text").GetString() ?? "",
            o.GetProperty("selected").GetBoolean())).ToArray();
    }

    // ── 조작+대기 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 수동 구조 저장이 끝난 뒤 (저장 경로, 사유)로 호출된다.
    /// </summary>
    public Func<string, string, Task>? DiagnosticsSaved { get; set; }

    /// <summary>
    /// 클릭 후 새 문서에서 기대 대상이 나타나기를 기다린다. 나타나지 않으면 같은 문서 안에 대상이 있는지 확인한다.
    /// </summary>
    public async Task<bool> ClickAndWaitAsync(UiTarget click, UiTarget expect, TimeSpan timeout, CancellationToken ct)
    {
        // Both selectors are validated before the page is touched, so a missing selector throws
        // before anything is marked or clicked.
        Require(click);
        Require(expect);
        // 조작 전의 문서를 먼저 오래됨으로 표시해 새 문서와 구분한다.
        await MarkStaleAsync(ct);
        // The click searches with fresh false, so it can act on an element in a document that was
        // just marked stale.
        await ClickCoreAsync(click, ct);
        return await WaitAfterActionAsync(click, expect, timeout, ct);
    }

    /// <summary>
    /// 클릭 후 새 문서에서 대상 중 하나를 기다린다.
    /// </summary>
    /// <returns>선언 순서대로 먼저 찾은 대상의 index, 시간 초과면 -1.</returns>
    public async Task<int> ClickAndWaitAnyAsync(
        UiTarget click, IReadOnlyList<UiTarget> targets, TimeSpan timeout, CancellationToken ct)
    {
        // Validates every target first; a missing click selector is reported later, from
        // ClickCoreAsync.
        foreach (var target in targets) Require(target);
        await MarkStaleAsync(ct);
        await ClickCoreAsync(click, ct);
        // Waits only in documents not marked stale, and settles only after a match. A timeout
        // returns -1 without WaitAfterActionAsync's same-document fallback.
        var index = await WaitForAnyAsync(targets, true, timeout, ct);
        if (index >= 0) await WaitSettledAsync(ct);
        return index;
    }

    /// <summary>
    /// 마지막으로 기록된 최상위 이동 실패.
    /// </summary>
    public NavigationFailure? LastNavigationFailure { get; private set; }

    /// <summary>
    /// 클릭 후 기대 대상을 기다리되, 대상 주소에 대한 이동 실패나 오류 문서도 함께 감지한다.
    /// </summary>
    public async Task<NavigationWaitOutcome> ClickAndWaitOrNavigationFailureAsync(
        UiTarget click, UiTarget expect, Func<string, bool> isTarget, TimeSpan timeout, CancellationToken ct)
    {
        Require(click);
        Require(expect);
        // Snapshot taken before marking and clicking, so any failure caused by the click is
        // numbered higher.
        var since = _navigationFailureSequence;
        await MarkStaleAsync(ct);
        await ClickCoreAsync(click, ct);
        return await WaitForPageOrNavigationFailureAsync(click, expect, isTarget, since, timeout, ct);
    }

    /// <summary>
    /// 현재 문서를 새로 고치고 기대 대상을 기다리되, 이동 실패나 오류 문서도 함께 감지한다.
    /// </summary>
    public async Task<NavigationWaitOutcome> ReloadAndWaitAsync(
        UiTarget expect, Func<string, bool> isTarget, TimeSpan timeout, CancellationToken ct)
    {
        Require(expect);
        EnsureReady(ct);
        // Snapshot before reload for the same reason as in the click variant.
        var since = _navigationFailureSequence;
        var marked = true;
        try { await MarkStaleAsync(ct); }
        // 오래됨 표시를 못 했으면 오류 문서 판정은 쓰지 않는다(이전 오류 문서와 구분할 수 없음).
        catch (CanonAutomationException) { marked = false; }
        // Reload is issued even when marking failed; only the error-document check is disabled in
        // that case.
        _web.CoreWebView2.Reload();
        return await WaitForPageOrNavigationFailureAsync(null, expect, isTarget, since, timeout, ct, marked);
    }

    /// <summary>
    /// 기대 대상 도착(Found), 대상 주소의 이동 실패·오류 문서(NavigationFailed), 시간 초과(Timeout)를 구분한다.
    /// </summary>
    private async Task<NavigationWaitOutcome> WaitForPageOrNavigationFailureAsync(
        UiTarget? click, UiTarget expect, Func<string, bool> isTarget, long since,
        TimeSpan timeout, CancellationToken ct, bool useErrorDocument = true)
    {
        // The probe returns 1 for a new failure recorded by the navigation handler, 0 when the
        // target appears in an unmarked document, 2 for a new error page, and -1 to keep polling.
        var css = Require(expect);
        var started = System.Diagnostics.Stopwatch.StartNew();
        var result = await UiPolling.WaitAsync(async () =>
        {
            var failure = LastNavigationFailure;
            // 조작 이후에 기록된, HTTP 응답 없는 대상 주소의 이동 실패만 실패로 본다.
            if (failure is not null && failure.Sequence > since && failure.HttpStatus == 0 && isTarget(failure.Url)) return 1;
            // 조작 이전 문서의 요소는 fresh:true 판별에서 무시된다.
            var value = await EvaluateAsync(
                "if (__find(" + Js(css) + ", true)) return 0; return location.protocol === 'chrome-error:' && !document.__dccStale ? 2 : -1;", ct);
            var outcome = value.ValueKind == JsonValueKind.Number ? value.GetInt32() : -1;
            if (outcome == 0) return 0;
            // 새로 뜬 오류 문서(chrome-error)가 대상 주소이고 진행 중인 이동이 없으면 실패로 본다.
            if (outcome == 2 && useErrorDocument && _pendingNavigations.Count == 0 && isTarget(_web.CoreWebView2.Source)) return 2;
            return -1;
        }, timeout, PollInterval, ct);
        switch (result)
        {
            // 대상 도착 후에도 초기화가 이어질 수 있으므로 안정화를 기다린다.
            case 0:
                if (TraceEnabled) _log($"[REMOTE] {expect.Description} 확인 ({started.ElapsedMilliseconds}ms)");
                await WaitSettledAsync(ct);
                return NavigationWaitOutcome.Found;
            case 1:
                return NavigationWaitOutcome.NavigationFailed;
            case 2:
                if (TraceEnabled)
                    _log($"[REMOTE] 오류 문서(chrome-error) 감지 ({started.ElapsedMilliseconds}ms), URL: {CurrentUrl}");
                return NavigationWaitOutcome.NavigationFailed;
            default:
                if (TraceEnabled)
                    await LogTimeoutAsync(new[] { expect }, started.ElapsedMilliseconds, ct);
                // 클릭한 요소가 아직 있으면 화면이 바뀌지 않은 것이다. 없으면 같은 문서 안에서 대상을 다시 찾는다.
                if (click is not null && await ExistsAsync(click, ct)) return NavigationWaitOutcome.Timeout;
                // Without a click target (reload) this check runs straight away; a target already
                // present in a marked document counts as found.
                if (!await ExistsAsync(expect, ct)) return NavigationWaitOutcome.Timeout;
                if (TraceEnabled)
                    _log("[REMOTE] 같은 문서 안에서 " + expect.Description + " 확인");
                return NavigationWaitOutcome.Found;
        }
    }

    /// <summary>
    /// 대상 요소를 찾아 클릭한다. 없거나 비활성이면 예외.
    /// </summary>
    private async Task ClickCoreAsync(UiTarget target, CancellationToken ct)
    {
        // Searches with fresh false and clicks the first match; 'missing' and any other status
        // share the default message.
        var css = Require(target);
        var status = (await EvaluateAsync(
            $"var el = __find({Js(css)}, false); if (!el) return 'missing'; if (el.disabled) return 'disabled'; el.click(); return 'ok';", ct))
            .GetString();
        switch (status)
        {
            case "ok":
                return;
            case "disabled":
                throw new CanonAutomationException(target.Description + "이(가) 비활성 상태입니다.");
            default:
                throw new CanonAutomationException("화면에서 " + target.Description + "을(를) 찾지 못했습니다.");
        }
    }

    /// <summary>
    /// 행 텍스트가 기대와 같을 때만 그 행의 링크를 클릭하고 기대 대상을 기다린다.
    /// </summary>
    public async Task<bool> ClickRowAsync(
        UiTarget rows, UiTarget link, int rowIndex, string expectedText, UiTarget expect,
        TimeSpan timeout, CancellationToken ct)
    {
        // All three selectors are validated first; marking happens before the script so the
        // document containing the clicked link is already stale.
        var rowCss = Require(rows);
        var linkCss = Require(link);
        Require(expect);
        await MarkStaleAsync(ct);
        // Verifies the row by index and exact text before clicking, so a list that changed since
        // it was read is never clicked.
        var status = (await EvaluateAsync($@"
var row = __all({Js(rowCss)})[{rowIndex}];
if (!row) return 'norow';
if (__text(row) !== {Js(expectedText)}) return 'changed';
var target = row.querySelector({Js(linkCss)});
if (!target) return 'nolink';
target.click();
return 'ok';", ct)).GetString();
        switch (status)
        {
            case "changed":
                throw new CanonAutomationException("원터치 목록이 검색 이후 변경되어 클릭하지 않고 중단합니다.");
            case "nolink":
                throw new CanonAutomationException("원터치 행에서 " + link.Description + "을(를) 찾지 못했습니다.");
            case "ok":
                // Only a successful click waits; 'norow' and any other status fall to the default
                // exception.
                return await WaitAfterActionAsync(null, expect, timeout, ct);
            default:
                throw new CanonAutomationException("원터치 행을 다시 찾지 못했습니다.");
        }
    }

    /// <summary>
    /// 실패 메시지에 마지막 대화상자 메시지와 차단된 새 창 요청을 덧붙인다.
    /// </summary>
    public string DescribeFailure(string message)
    {
        // Both the dialog message and the popup URL are cleared once used, so the next failure
        // description does not repeat them.
        var dialog = TakeDialogMessage();
        if (dialog is not null) message += " (Canon 메시지: " + dialog + ")";
        if (_blockedPopup is not null)
        {
            message += " (새 창 요청 차단됨: " + _blockedPopup + " — 새 창 구조 확인 필요)";
            _blockedPopup = null;
        }

        return message;
    }

    /// <summary>
    /// 다음 confirm() 1회만 승인하도록 허가한다. 같은 내용이고 허가 기간 안에 뜬 대화상자만 승인된다.
    /// </summary>
    public void AllowNextConfirm(string message, TimeSpan lifetime)
    {
        // Clears the accepted flag first, so RevokeConfirmPermit reports only an acceptance made
        // under this permit; a new permit replaces any earlier one.
        _confirmAccepted = false;
        _confirmPermit = (message, DateTime.UtcNow + lifetime);
    }

    /// <summary>승인 허가를 지우고, 그 사이 승인이 실행됐는지 돌려준다.</summary>
    public bool RevokeConfirmPermit()
    {
        // Clears the permit even when it was never used, so a later dialog cannot be approved by
        // accident.
        _confirmPermit = null;
        var approved = _confirmAccepted;
        _confirmAccepted = false;
        return approved;
    }

    /// <summary>마지막으로 관측된 JavaScript 대화상자 메시지를 꺼내고 지운다.</summary>
    public string? TakeDialogMessage()
    {
        // Read-and-clear: a second call returns null until another dialog appears.
        var message = _lastDialog;
        _lastDialog = null;
        return message;
    }

    // ── 내부 ─────────────────────────────────────────────────────────────────

    internal async Task<JsonElement> EvaluateAsync(string body, CancellationToken ct)
    {
        // The body runs inside a function so its return statements work and the helper names stay
        // local to each call. A thrown error is returned as an object with a __dccError property,
        // and this method rethrows it as CanonAutomationException.
        EnsureReady(ct);
        var script = "(function () {\n" + Helpers + "\ntry {\n" + body + "\n} catch (e) { return { __dccError: String((e && e.message) || e) }; }\n})();";
        var raw = await _web.CoreWebView2.ExecuteScriptAsync(script);
        // ExecuteScriptAsync returns the result as JSON text; an empty string is parsed as null.
        using var document = JsonDocument.Parse(string.IsNullOrEmpty(raw) ? "null" : raw);
        // Cloned because the JsonDocument is disposed when this method returns.
        var result = document.RootElement.Clone();
        if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("__dccError", out var error))
        {
            throw new CanonAutomationException("Remote UI 스크립트 오류: " + error.GetString());
        }

        return result;
    }

    /// <summary>
    /// 조작 후 새 문서에서 기대 대상을 기다린다. 나타나지 않았고 클릭한 요소도 사라졌으면 같은 문서 안에서 대상을 다시 찾는다.
    /// </summary>
    /// <returns>기대 대상이 확인됐으면 참.</returns>
    private async Task<bool> WaitAfterActionAsync(UiTarget? click, UiTarget expect, TimeSpan timeout, CancellationToken ct)
    {
        // Looks only in unmarked documents first, then settles so page initialization after the
        // target appears has finished before returning.
        if (await WaitForAsync(expect, freshOnly: true, timeout, ct))
        {
            // 대상 도착 직후 이어지는 초기화가 끝날 때까지 기다린 뒤 돌아간다.
            await WaitSettledAsync(ct);
            return true;
        }

        // If the clicked element still exists, the page did not change and the wait is a failure.
        if (click is not null && await ExistsAsync(click, ct)) return false;
        // Otherwise the action may have updated the same document, so the target is searched again
        // in every document, including marked ones.
        var stayed = await ExistsAsync(expect, ct);
        if (stayed && TraceEnabled) _log("[REMOTE] 같은 문서 안에서 " + expect.Description + " 확인");
        return stayed;
    }

    /// <summary>
    /// 조작 직전에 현재 문서들을 fresh:true 판별에서 제외한다. 문서 속성이라 JS 문맥이 바뀌어도 남는다.
    /// </summary>
    private Task MarkStaleAsync(CancellationToken ct) =>
        EvaluateAsync("__docs(window, []).forEach(function (d) { d.__dccStale = true; }); return true;", ct);

    /// <summary>WebView가 준비되었고 창이 닫히지 않았는지.</summary>
    private bool IsReady => !IsDisposed && _web.CoreWebView2 is not null;

    /// <summary>
    /// Cancellation is checked before readiness, so a cancelled token wins over a closed window.
    /// </summary>
    private void EnsureReady(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!IsReady) throw new OperationCanceledException("Remote UI 창이 닫혔습니다.");
    }

    /// <summary>
    /// A target without CSS cannot be located, so every lookup fails fast with the target attached
    /// to the exception.
    /// </summary>
    private static string Require(UiTarget target) => target.Css
        ?? throw new CanonDomRequiredException(target);

    /// <summary>
    /// Produces a quoted JSON string literal, or the literal null for a null string, ready to paste
    /// into the scripts.
    /// </summary>
    private static string Js(string value) => JsonSerializer.Serialize(value);

    /// <summary>로그·표시에는 쿼리 문자열을 가린 주소만 남긴다.</summary>
    private static string DisplayUrl(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "";
        return uri.GetLeftPart(UriPartial.Path) + (string.IsNullOrEmpty(uri.Query) ? "" : "?…");
    }

    /// <summary>
    /// Async void event handler, so every exception is caught and logged here. The button stays
    /// disabled until the save and the optional DiagnosticsSaved callback finish, which blocks
    /// overlapping saves.
    /// </summary>
    private async void OnSaveStructureClick(object? sender, EventArgs e)
    {
        _saveButton.Enabled = false;
        try
        {
            var path = await CanonDomDiagnostics.SaveAsync(this, _secrets, "수동 저장", CancellationToken.None);
            _log("진단 저장: " + path);
            if (DiagnosticsSaved is not null) await DiagnosticsSaved(path, "수동 저장");
        }
        catch (Exception ex)
        {
            _log("진단 저장 실패: " + ex.Message);
        }
        finally
        {
            // The window may have been closed while the save ran, so the button is only re-enabled
            // on a live form.
            if (!IsDisposed) _saveButton.Enabled = true;
        }
    }

    /// <summary>
    /// Runs on FormClosing. The null-conditional skips windows whose WebView2 never initialized,
    /// and any error during shutdown is swallowed.
    /// </summary>
    private void ClearSession()
    {
        try
        {
            _web.CoreWebView2?.CookieManager.DeleteAllCookies();
        }
        catch
        {
            // 닫히는 중에는 쿠키를 정리하지 못할 수 있다.
        }
    }
}
