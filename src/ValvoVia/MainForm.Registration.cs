/*
 * Runs Canon address-book registration through a Remote UI browser window and controls how the
 * main window closes. RegisterAddressBookCoreAsync validates the inputs, builds a WebDAV entry,
 * and opens a browser. It then hands that browser to CanonAddressBookService and maps the
 * service's outcome to a short result text, returned as a StepOutcome. OnFormClosingAsync hides
 * the window to the tray on a user close and lets a Windows shutdown through. For any other close
 * it cancels the close, stops the server, sets _allowClose and calls Close again, so the
 * re-entered handler returns at once.
 */
using System.Windows.Forms;
using ValvoVia.Automation;
using ValvoVia.Models;
using ValvoVia.Services;
using Microsoft.Web.WebView2.Core;

namespace ValvoVia;

/// <summary>대성OA Canon Connect 메인 창. Canon 백그라운드 등록·진단 흐름을 조율한다.</summary>
public sealed partial class MainForm : Form
{
    /// <summary>일괄 설치의 장비 1대 결과. AllOk = 프린터와 스캔 중 실패한 항목이 없음.</summary>
    private sealed record BatchDeviceResult(string Ip, string Model, string PrinterName,
        bool? PrinterOk, string PrinterText, bool? ScanOk, string ScanText)
    {
        /// <summary>
        /// A null flag means that step was not attempted; only an explicit false counts as a
        /// failure, so a device with both flags null is AllOk.
        /// </summary>
        public bool AllOk => PrinterOk is not false && ScanOk is not false;
        /// <summary>
        /// Joins only the texts of attempted steps and drops empty ones, e.g. printer "A" with scan
        /// null gives "A".
        /// </summary>
        public string Summary => string.Join(" · ",
            new[] { PrinterOk is null ? null : PrinterText, ScanOk is null ? null : ScanText }
                .Where(s => !string.IsNullOrEmpty(s)));
    }

    /// <summary>Remote UI 주소록에 WebDAV 스캔 대상을 등록한다.</summary>
    private async Task<StepOutcome> RegisterAddressBookCoreAsync(string? copierIp = null)
    {
        // Settings are read only when the Canon inputs are valid; either failure logs the shared
        // error and returns without opening a browser.
        if (!TryReadCanonInputs(requireRegistration: true, out var remote, out var error, copierIp)
            || !TryReadSettings(out var settings, out error))
        {
            AppendLog("오류: " + error);
            return new StepOutcome(false, "주소록 입력 오류");
        }
        var entry = CanonAddressBookEntry.ForWebDav(_canonNameBox.Text.Trim(), settings, SelectedIp(), "");
        if (!_server.IsRunning)
        {
            AppendLog("참고: 스캔 서버가 실행 중이 아닙니다. 스캔을 받으려면 서버를 시작해야 합니다.");
        }
        if (!settings.UseHttps)
        {
            AppendLog("참고: 테스트용 HTTP 주소로 등록됩니다.");
        }
        AppendLog($"등록 정보: {entry.Name} / {entry.HostUrl} / 폴더 경로 {(entry.FolderPath.Length == 0 ? "공란" : entry.FolderPath)} / 사용자 {entry.User}");
        var unconfirmed = CanonRemoteUiSelectors.Unconfirmed();
        if (unconfirmed.Count > 0)
        {
            AppendLog($"Remote UI DOM 미확인 항목 {unconfirmed.Count}개 - 첫 미확인 단계에서 저장 없이 중단합니다.");
        }
        SetCanonBusy(true);

        using var cts = new CancellationTokenSource();
        CanonRemoteUiBrowser? browser = null;
        CanonAddressBookService? addressBook = null;
        var perf = new PerfTracker(AppendLog);
        // Both start as failure values, so any exception path reports failure unless its catch
        // overwrites the text.
        var doneOk = false;
        var resultText = "주소록 실패";
        try
        {
            browser = await perf.MeasureAsync("WebView2 준비", () => OpenCanonBrowserAsync(remote, settings.Password));
            // Closing the Remote UI window cancels the token, which ends registration as an
            // OperationCanceledException; ObjectDisposedException is ignored because the window
            // can close after cts has been disposed.
            browser.FormClosed += (_, _) => { try { cts.Cancel(); } catch (ObjectDisposedException) { } };
            addressBook = new CanonAddressBookService(browser, AppendLog, perf);
            var serverWarning = !_server.IsRunning || !_serverReady ? "스캔 서버가 실행 중이 아닙니다." : null;
            var result = await addressBook.RegisterWebDavAsync(remote, entry, cts.Token, serverWarning);
            doneOk = HandleRegistrationResult(result, remote, entry, addressBook.Generation);
            resultText = result.Outcome switch
            {
                CanonRegistrationOutcome.Registered => $"원터치 {result.Number} 신규 등록",
                CanonRegistrationOutcome.Updated => $"원터치 {result.Number} WebDAV 갱신",
                CanonRegistrationOutcome.Replaced => $"원터치 {result.Number} 삭제 후 WebDAV 재등록",
                CanonRegistrationOutcome.AlreadyRegistered => $"원터치 {result.Number} 기존 등록 확인",
                CanonRegistrationOutcome.NeedsReview => "주소록 같은 이름·다른 주소 (추가 진단 필요)",
                _ => "주소록 같은 이름 중복 (자동 수정 안 함)"
            };
        }
        catch (OperationCanceledException)
        {
            resultText = "주소록 등록 취소";
            if (!_isClosing) AppendLog("주소록 자동 등록이 취소되었습니다.");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            resultText = "주소록 실패 (WebView2 런타임 없음)";
            AppendLog("오류: Microsoft Edge WebView2 런타임이 필요합니다.");
        }
        catch (Exception ex)
        {
            // CurrentStep names the step running when the exception was thrown, so the result text
            // and the diagnostics label both point at that step.
            resultText = perf.CurrentStep is null ? "주소록 실패" : $"주소록 {perf.CurrentStep} 실패";
            AppendLog((ex is CanonAutomationException ? "중단: " : "오류: ") + ex.Message);
            await SaveCanonDiagnosticsAsync(browser, remote, settings, ex.Message,
                perf.CurrentStep is null ? "주소록 자동등록" : $"주소록 자동등록 - {perf.CurrentStep}",
                (addressBook?.Generation ?? CanonRemoteUiGeneration.Unknown).ToString());
        }
        finally
        {
            perf.LogTotal("총 등록시간");
            SetCanonBusy(false);
            // On failure the browser stays open for inspection, and the log warns that closing it
            // drops the login session.
            if (doneOk) CloseCanonBrowser();
            else if (browser is not null && !browser.IsDisposed) AppendLog("Remote UI 창을 닫으면 로그인 세션이 삭제됩니다.");
        }
        return new StepOutcome(doneOk, resultText);
    }

    /// <summary>사용자 닫기는 트레이로 숨기고, 그 밖의 종료는 서버를 멈추고 정리한 뒤 창을 닫는다.</summary>
    private async void OnFormClosingAsync(object? sender, FormClosingEventArgs e)
    {
        // Set just before the final Close() below, so that re-entered call closes the form for
        // real.
        if (_allowClose) return;

        // 작업 표시줄의 Windows 표준 창 닫기는 트레이로만 숨긴다.
        // 설치 중에는 모달 메시지로 표준 닫기를 막는다.
        if (!_exitRequested && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            if (IsInstallBusy)
            {
                MessageBox.Show(
                    this,
                    "설치가 진행 중입니다.\n완료될 때까지 창을 닫을 수 없습니다.",
                    "대성OA Canon Connect",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            HideToTray();
            return;
        }

        // OS 종료·로그오프는 트레이에 가두지 않는다.
        if (e.CloseReason == CloseReason.WindowsShutDown)
        {
            _tray.Dispose();
            return;
        }

        // The close is cancelled because the async server stop must finish first; as async void,
        // the handler returns to WinForms at the first await.
        e.Cancel = true;
        // Guards against repeated close requests while the stop is still awaiting.
        if (_isClosing) return;
        _isClosing = true;

        _healthTimer.Stop();
        _ipMonitor?.Dispose();
        try { _ipVerifyCts?.Cancel(); } catch (ObjectDisposedException) { }
        _serverButton.Enabled = false;
        try { _startCts?.Cancel(); } catch { }
        if (_server.IsRunning || _busy) AppendLog("프로그램을 종료하는 중...");

        try
        {
            // ConfigureAwait(true) resumes on the UI thread for the control, event and Close calls
            // that follow.
            await _server.StopAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            AppendLog("종료 중 오류: " + ex.Message);
        }

        // Unhooks server events so they cannot reach a form that is being disposed.
        _server.FileSaved -= OnFileSaved;
        _server.ErrorOccurred -= OnServerError;
        CloseCanonBrowser();
        _tray.Dispose();
        _allowClose = true;
        Close();
        if (!IsDisposed) Dispose();
    }
}
