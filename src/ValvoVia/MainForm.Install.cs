/*
 * Installs Canon copiers as Windows printers and registers this PC's scan address in their address
 * books, either for one device read from the form or for a batch of devices. It also opens an
 * embedded Remote UI browser for diagnostics and saves or uploads the captured files. A batch
 * validates the shared inputs once and starts the shared scan server once through
 * EnsureServerRunningAsync. It then runs InstallOneOfBatchAsync for each device in order,
 * redrawing a progress line per device, applies the default printer once, and classifies the
 * overall outcome. The busy flags (_oneClickBusy, _printerBusy, _canonBusy, _busy) are each
 * followed by UpdateActionLock. _activeCopierModel holds the model of the device being worked on,
 * and _canonBrowser refers to at most one open Remote UI window.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text.Json;
using ValvoVia.Automation;
using ValvoVia.Models;
using ValvoVia.Services;
using ValvoVia.Utilities;
using Microsoft.Web.WebView2.Core;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Devices are processed one at a time in list order. When scan is selected, the admin ID,
    /// password and entry name are checked once against the first device's IP. Settings are also
    /// checked up front, so a bad input only logs a line and returns before any busy state or
    /// progress display is set.
    /// </summary>
    private async Task RunBatchInstallAsync(IReadOnlyList<CanonDevice> devices, bool printer, bool scan)
    {
        // Common inputs are read once. Per-device values (IP, model, generated printer name) differ
        // per device, so they are read/derived inside the loop.
        if (scan && !TryReadCanonInputs(true, out _, out var inputError, copierIp: devices[0].Ip))
        {
            AppendLog("✕ " + inputError);
            return;
        }

        if (scan && !TryReadSettings(out _, out var settingsError))
        {
            AppendLog("✕ " + settingsError);
            return;
        }

        // The default printer is only considered when printer installation is selected too, and it
        // is applied once after the loop rather than per device.
        var setDefault = printer && DefaultPrinterRequested;
        int total = devices.Count;

        // Whole-batch progress: one line per device, every line updated as work proceeds.
        var lines = devices.Select((d, i) => BatchLine(i, total, d, "대기")).ToList();
        ShowBatchProgress(lines);

        // The busy flag is set before the try so the finally always clears it, even if a device
        // step throws.
        _oneClickBusy = true;
        _oneClickButton.Text = $"설치 진행 중... (0 / {total})";
        UpdateActionLock();

        var results = new List<BatchDeviceResult>();
        var outcome = InstallOutcome.Failure;
        // Warnings are counted by difference. For example, a count of 3 before the batch and 5
        // after gives warningDelta 2, and the outcome can then no longer be Success.
        int warningMark = _warningLogCount;
        try
        {
            AppendLog("================");
            AppendLog($"── 다중 원클릭 설치 시작: {total}대 (한 대씩 순서대로) ──");
            for (int n = 0; n < total; n++)
            {
                AppendLog($"  {n + 1}. {DeviceLabel(devices[n])}");
            }

            // serverOk stays false when scan is not selected, and InstallOneOfBatchAsync only
            // reads it when scan is true.
            var serverOk = false;
            if (scan)
            {
                // One web server serves every device — share a single startup across the batch.
                AppendLog("[공통] 스캔 서버 준비 (모든 장비 공통, 1회)");
                // This also returns false when another server operation holds _busy, which makes
                // every device skip its registration.
                serverOk = await EnsureServerRunningAsync();
                if (serverOk && !_firewallReady)
                {
                    AppendLog("⚠ [공통] 스캔 서버는 실행 중이지만 Windows 방화벽 확인이 필요합니다. 복합기에서 이 PC로 연결되지 않을 수 있습니다. 주소록 등록은 계속 진행합니다.");
                }
                else if (serverOk)
                {
                    AppendLog("✓ [공통] 스캔 서버 준비 완료 - 모든 장비에 같은 PC 주소로 등록합니다.");
                }
                else
                {
                    AppendLog(printer
                        ? "✕ [공통 사전조건 실패] 스캔 서버를 시작하지 못해 모든 장비의 주소록 등록을 건너뜁니다. 프린터 설치는 계속 진행합니다."
                        : "✕ [공통 사전조건 실패] 스캔 서버를 시작하지 못해 모든 장비의 주소록 등록을 건너뜁니다.");
                }
            }

            // Base printer name per device is its display model. Two devices reporting the same
            // model get IP-suffixed names so they can never collide; an individual already-used
            // name is then cleared per device by ResolveAvailablePrinterNameAsync.
            var modelCounts = devices
                .GroupBy(d => d.DisplayModel ?? DefaultPrinterName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < total; i++)
            {
                var device = devices[i];
                // Checked before each device so closing the form stops new work. Each remaining
                // device still gets a result, so results.Count stays equal to total and the
                // summary arithmetic holds.
                if (_isClosing || IsDisposed)
                {
                    // Mark the device as skipped for every selected feature only: an unselected
                    // feature must stay "not attempted" (null) rather than report a false failure.
                    results.Add(new BatchDeviceResult(device.Ip, device.DisplayModel,
                        null, printer ? false : null, "중단",
                        scan ? false : null, "중단"));
                    continue;
                }

                _oneClickButton.Text = $"설치 진행 중... ({i + 1} / {total})";
                lines[i] = BatchLine(i, total, device, "⏳ 진행 중");
                ShowBatchProgress(lines);

                // Awaited in sequence, so only one device sets _activeCopierModel at a time.
                var result = await InstallOneOfBatchAsync(
                    i, total, device, printer, scan, serverOk, modelCounts);
                results.Add(result);

                lines[i] = BatchLine(i, total, device, (result.AllOk ? "✓ " : "⚠ ") + result.Summary);
                ShowBatchProgress(lines);
            }

            _lastBatchResults = results;

            // Overall result log + on-screen summary.
            int warningDelta = _warningLogCount - warningMark;
            // A device counts as succeeded only when AllOk is true. Total minus that count is
            // reported as partly failed.
            var succeeded = results.Count(r => r.AllOk);
            AppendLog("================");
            AppendLog("── 다중 원클릭 설치 결과 ──");
            foreach (var r in results)
            {
                AppendLog($"{(r.AllOk ? "✓" : "⚠")} {r.Model ?? "Canon"} · {r.Ip}  {r.Summary}");
            }
            var summary = $"전체 {total}대 / 완료 {succeeded}대 / 일부 실패 {total - succeeded}대";
            AppendLog(summary);
            lines.Add(summary);
            ShowBatchProgress(lines);

            // Apply the default printer ONCE for the whole batch to the last successfully
            // installed printer (the most recently added one), never per device.
            var defaultPrinterWarningMark = _warningLogCount;
            if (setDefault && !_isClosing)
            {
                // LastOrDefault takes the last device in list order whose printer succeeded. If
                // devices 1 and 3 succeed, device 3's name is used. Because of the reassignment in
                // InstallOneOfBatchAsync, that name may be an existing printer that was reused.
                var defaultTarget = results.LastOrDefault(r => r.PrinterOk == true);
                if (defaultTarget?.PrinterName is { } defaultPrinterName)
                {
                    ApplyDefaultPrinter(defaultPrinterName);
                }
            }

            var allSucceeded = succeeded == total;
            // warningDelta was taken before the default-printer step. The second comparison
            // therefore catches warnings logged by that step, and a pending firewall issue also
            // demands attention.
            bool attention = warningDelta > 0 || _warningLogCount != defaultPrinterWarningMark || FirewallNeedsAttention;
            // Success requires every device to succeed with nothing needing attention. Otherwise
            // the result is Warning if any device got any feature working or attention is raised,
            // else Failure. For example, with 3 devices, none fully OK, but one printer installed,
            // the result is Warning.
            outcome = allSucceeded && !attention
                ? InstallOutcome.Success
                : results.Any(r => r.PrinterOk == true || r.ScanOk == true) || attention
                    ? InstallOutcome.Warning
                    : InstallOutcome.Failure;
            if (outcome == InstallOutcome.Success)
            {
                AppendLog("✓ 설치 완료");
            }
            else if (allSucceeded)
            {
                AppendLog("확인이 필요한 경고가 있어 창을 그대로 둡니다. 위 로그를 확인해주세요.");
            }
            else
            {
                AppendLog("완료되지 않은 장비가 있어 창을 그대로 둡니다. 위 로그를 확인해주세요.");
            }
        }
        finally
        {
            // Runs even when a device step throws. The button is only touched while the form still
            // exists.
            _activeCopierModel = null;
            _oneClickBusy = false;
            if (!IsDisposed)
            {
                _oneClickButton.Text = OneClickButtonText;
                UpdateActionLock();
            }
        }

        // Reached only when no exception escaped the try, because the finally does not swallow
        // errors.
        await FinishInstallAsync(outcome, "✓ 설치 완료", "원클릭 설치 완료");
    }

    /// <summary>
    /// Runs the printer step and then the scan step for one device, catching any exception so the
    /// batch continues. A feature that was not selected keeps null for its ok flag and an empty
    /// text.
    /// </summary>
    private async Task<BatchDeviceResult> InstallOneOfBatchAsync(
        int index, int total, CanonDevice device, bool printer, bool scan, bool serverOk,
        IReadOnlyDictionary<string, int> modelCounts)
    {
        var tag = $"[BATCH {index + 1}/{total}]";
        // Separator between this device's output block and the previous one.
        AppendLog("================");
        AppendLog($"{tag} {device.DisplayModel ?? "Canon (모델 확인 불가)"} / {device.Ip} 시작");
        // Diagnostics saved while this device runs are tagged with its model.
        _activeCopierModel = device.DisplayModel;

        string? printerName = null;
        bool? printerOk = null;
        string printerText = "";
        bool? scanOk = null;
        string scanText = "";

        try
        {
            if (printer)
            {
                AppendLog("[프린터 설치]");
                // Null means the derived name failed validation. The printer step is then recorded
                // as a name error without attempting an install.
                printerName = await BatchPrinterNameAsync(device, modelCounts);

                if (printerName is null)
                {
                    printerOk = false; printerText = "프린터 이름 오류";
                }
                else
                {
                    AppendLog("프린터 이름: " + printerName);

                    // setDefault is false because the batch applies the default printer once after
                    // all devices.
                    var installed = await InstallPrinterAsync(device.Ip, printerName, setDefault: false);
                    printerOk = installed is not null;
                    printerText = installed is null
                        ? "프린터 설치 실패"
                        : installed.Skipped
                            ? "프린터 완료 (기존 " + installed.PrinterName + " 사용)"
                            : "프린터 완료 (" + installed.PrinterName + ")";
                    // Takes the name actually installed, which differs from the requested name
                    // when the install was skipped in favour of an existing printer.
                    if (installed is not null)
                        printerName = installed.PrinterName;
                }
            }

            if (scan)
            {
                AppendLog("[스캔 설정]");
                // The device is not contacted at all when the shared server failed to start.
                if (!serverOk)
                {
                    scanOk = false;
                    scanText = "스캔 서버 시작 실패로 건너뜀";
                }
                else
                {
                    // Passes this device's IP, whereas the single-device path passes null.
                    var register = await RegisterAddressBookCoreAsync(device.Ip);
                    scanOk = register.Ok;
                    scanText = register.Ok ? "스캔 완료 (" + register.Text + ")" : register.Text;
                }
            }
        }
        catch (Exception ex)
        {
            AppendLog("✕ 예기치 못한 오류: " + (string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message));
            // A device might die before the per-feature step ran; never report a feature as
            // "not requested" when it was actually selected — mark it failed instead.
            if (printer && printerOk is null) { printerOk = false; printerText = "프린터 설치 오류"; }
            if (scan && scanOk is null) { scanOk = false; scanText = "스캔 설정 오류"; }
        }
        finally
        {
            // Cleared in the finally so diagnostics saved after this device are not tagged with
            // its model.
            _activeCopierModel = null;
        }

        var result = new BatchDeviceResult(device.Ip, device.DisplayModel,
            printerName, printerOk, printerText, scanOk, scanText);
        AppendLog($"{tag} 완료 - {(result.AllOk ? "✓" : "⚠")} {result.Summary}");
        return result;
    }

    /// <summary>
    /// Derives the printer name for one batch device from its display model only (the manual IP
    /// box is never used here). Returns null when the name is invalid.
    /// </summary>
    private async Task<string?> BatchPrinterNameAsync(CanonDevice device, IReadOnlyDictionary<string, int> modelCounts)
    {
        // Two devices sharing a model get IP-suffixed names so they can never collide, and an
        // individual already-used name is then cleared by ResolveAvailablePrinterNameAsync.
        var baseName = device.DisplayModel ?? DefaultPrinterName;
        // modelCounts is keyed the same way (DisplayModel or DefaultPrinterName,
        // case-insensitive), so this lookup finds the group for this device. A count above 1 means
        // another selected device shares the base name.
        if (modelCounts.TryGetValue(baseName, out var modelCount) && modelCount > 1)
        {
            var lastOctet = device.Ip[(device.Ip.LastIndexOf('.') + 1)..];
            baseName += $" ({lastOctet})";
        }

        // Validation happens before duplicate resolution. An invalid name returns null, and the
        // caller records a name error.
        if (!CanonPrinterInstallSettings.IsValidPrinterName(baseName, out var nameError))
        {
            AppendLog("✕ " + nameError);
            return null;
        }

        var printerName = baseName;
        try
        {
            // If the Windows printer list cannot be read, the unchecked base name is kept and
            // installation still proceeds.
            printerName = await ResolveAvailablePrinterNameAsync(baseName);
        }
        catch (Exception ex)
        {
            AppendLog("참고: Windows 프린터 목록을 읽지 못해 이름 중복을 확인하지 못했습니다. " + ex.Message);
        }
        // Logged only when resolution had to pick a different name.
        if (printerName != baseName)
        {
            AppendLog($"참고: '{baseName}' 이름의 프린터가 이미 있어 '{printerName}'(으)로 설치합니다.");
        }
        return printerName;
    }

    private static string DeviceLabel(CanonDevice device)
    {
        return (device.DisplayModel ?? "Canon (모델 확인 불가)") + " · " + device.Ip;
    }

    private static string BatchLine(int index, int total, CanonDevice device, string state)
    {
        return $"{index + 1} / {total}   {DeviceLabel(device)}   {state}";
    }

    /// <summary>
    /// Shows one progress line per device (hidden when the list is empty). Does nothing once the
    /// form is disposed.
    /// </summary>
    private void ShowBatchProgress(IReadOnlyList<string> lines)
    {
        if (IsDisposed)
        {
            return;
        }

        // The pattern is also false for a null list, so both null and empty hide the panel.
        var visible = lines is { Count: > 0 };
        _batchProgress.Text = visible ? string.Join(Environment.NewLine, lines) : "";
        _batchProgress.Visible = visible;
        if (_batchProgressRow is not null)
        {
            // The row is 22 pixels plus 20 per line. For example, 3 device lines plus the summary
            // line give 22 + 4 × 20 = 102. A hidden panel gets height 0.
            _batchProgressRow.Height = visible ? 22 + lines.Count * 20 : 0;
        }
    }

    /// <summary>
    /// Starts the single shared scan web server once for a whole batch. Returns false when the
    /// server cannot be started; the caller then skips every device's address book registration
    /// instead of registering N addresses that could never open.
    /// </summary>
    private async Task<bool> EnsureServerRunningAsync()
    {
        // An already running server returns true without touching _busy or the server button.
        if (_server.IsRunning)
        {
            AppendLog("✓ 스캔 서버 실행 중");
            return true;
        }

        // _busy means another server operation is in progress. The method returns false without
        // logging, and the caller skips registration.
        if (_busy)
        {
            return false;
        }

        _busy = true;
        _serverButton.Enabled = false;
        try
        {
            // The result is judged by _server.IsRunning afterwards, not by whether this call
            // threw.
            await StartServerAsync(true);
        }
        catch (Exception ex)
        {
            if (!_isClosing)
            {
                AppendLog("오류: " + ex.Message);
            }
        }
        finally
        {
            _busy = false;
            // The button is re-enabled only while the form is alive and not closing.
            if (!IsDisposed && !_isClosing)
            {
                _serverButton.Enabled = true;
            }
        }

        if (!_server.IsRunning)
        {
            AppendLog("✕ 스캔 서버를 시작하지 못해 주소록 등록을 건너뜁니다.");
        }
        return _server.IsRunning;
    }

    private bool TryReadPrinterIp(out string ip, out string error)
    {
        ip = _canonIpBox.Text.Trim();
        // TryParse accepts shorthand such as "192.168.35", which becomes 192.168.0.35. The
        // round-trip comparison rejects anything not written in dotted four-part form, and the
        // family check rejects IPv6.
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || addr.ToString() != ip)
        {
            error = "복합기 IP를 IPv4 형식으로 입력하세요. (예: 192.168.0.35)";
            return false;
        }
        error = "";
        return true;
    }

    private bool TryReadPrinterName(out string name, out string error)
    {
        name = _printerNameBox.Text.Trim();
        // An empty box falls back to the model/IP-derived auto name.
        if (name.Length == 0)
            name = _printerNameAutoBase;
        // Validation runs after the fallback, so the auto name is checked too.
        return CanonPrinterInstallSettings.IsValidPrinterName(name, out error);
    }

    private async Task<PrinterInstallResult?> InstallPrinterAsync()
    {
        // The IP is checked first, and error holds the message from whichever check failed.
        if (!TryReadPrinterIp(out var ip, out var error) || !TryReadPrinterName(out var name, out error))
        {
            AppendLog("✕ " + error);
            return null;
        }

        // Single installs take the default-printer choice from the two checkboxes.
        return await InstallPrinterAsync(ip, name, DefaultPrinterRequested);
    }

    /// <summary>
    /// The default printer is requested only when both printer installation and set-default are
    /// checked.
    /// </summary>
    private bool DefaultPrinterRequested => _installPrinterCheck.Checked && _setDefaultPrinterCheck.Checked;

    private async Task<PrinterInstallResult?> InstallPrinterAsync(string ip, string name, bool setDefault)
    {
        SetPrinterBusy(true);
        try
        {
            var printerSettings = new CanonPrinterInstallSettings(ip, name);
            var installer = new CanonPrinterInstallService(AppendLog);
            var result = await installer.InstallAsync(printerSettings, CancellationToken.None);
            // A skipped install, meaning the printer already exists, is still returned as a
            // non-null success, but it neither updates the driver box nor sets the default
            // printer.
            if (!result.Skipped)
            {
                _printerDriverBox.Text = result.DriverName;
                AppendLog($"✓ Windows 프린터 설치 완료: {result.PrinterName} ({result.DriverName} / {result.PortName})");

                // Per-install default printer: apply only when this install itself completed
                // successfully — never when the action fails or is skipped earlier.
                if (setDefault)
                {
                    ApplyDefaultPrinter(result.PrinterName);
                }
            }
            return result;
        }
        catch (PrinterInstallException ex)
        {
            AppendLog("✕ " + ex.Message);
        }
        catch (Exception ex)
        {
            AppendLog("✕ " + (string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message));
        }
        finally
        {
            SetPrinterBusy(false);
        }

        // Null is returned after any exception, and callers treat null as failure.
        return null;
    }

    private void ApplyDefaultPrinter(string printerName)
    {
        try
        {
            DefaultPrinterService.SetDefault(printerName);

            // Confirm what Windows now reports rather than trusting the call alone.
            var current = DefaultPrinterService.GetDefault();
            // A mismatch is reported only when Windows returns a name that differs from the one
            // set. When GetDefault returns null, success is logged.
            if (current is not null && !string.Equals(current, printerName, StringComparison.OrdinalIgnoreCase))
            {
                AppendLog("⚠ 기본 프린터 설정 확인 실패: 현재 기본 프린터는 " + current + "입니다.");
            }
            else
            {
                AppendLog("✓ 기본 프린터로 설정 완료: " + printerName);
            }
        }
        catch (Exception ex)
        {
            AppendLog("⚠ 기본 프린터 설정 실패: " + (string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message));
        }
    }

    private void SetPrinterBusy(bool busy)
    {
        // The flag is stored before UpdateActionLock so the lock sees the new state.
        _printerBusy = busy;
        UpdateActionLock();
    }

    private async void OnCanonRegisterClick(object? sender, EventArgs e)
    {
        // async void handler: reentry is ignored while any action is busy or the form is closing.
        if (AnyActionBusy || _isClosing)
        {
            return;
        }

        await RegisterAddressBookAsync();
    }

    /// <summary>
    /// Passes no copier IP and reduces the result to its Ok flag.
    /// </summary>
    private async Task<bool> RegisterAddressBookAsync() => (await RegisterAddressBookCoreAsync(null)).Ok;

    private async void OnCanonDiagnosticsClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _isClosing)
        {
            return;
        }

        // requireRegistration false means only the IP is checked, so empty admin fields are
        // accepted for diagnostics.
        if (!TryReadCanonInputs(requireRegistration: false, out var remote, out var error))
        {
            AppendLog("오류: " + error);
            return;
        }

        SetCanonBusy(true);
        try
        {
            // The scan password from _passwordBox is passed alongside the admin password as a
            // secret for the browser.
            var browser = await OpenCanonBrowserAsync(remote, _passwordBox.Text);
            AppendLog("진단 모드: Remote UI 창에서 직접 로그인·이동한 뒤 화면마다 [현재 화면 구조 저장]을 누르세요.");
            AppendLog("진단 파일 위치: " + CanonDomDiagnostics.DiagnosticsFolder);

            var navigation = await browser.NavigateAsync(remote.RemoteUiUri, CanonRemoteUiService.PageTimeout, CancellationToken.None);
            AppendLog(navigation.Success ? "Remote UI 확인" : "Remote UI 접속 실패: " + navigation.Error);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            AppendLog("오류: Microsoft Edge WebView2 런타임이 필요합니다.");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppendLog("오류: " + ex.Message);
        }
        finally
        {
            SetCanonBusy(false);
        }
    }

    private bool TryReadCanonInputs(bool requireRegistration, [NotNullWhen(true)] out CanonRemoteUiSettings? remote, out string error, string? copierIp = null)
    {
        remote = null;
        // copierIp overrides the text box; the batch passes its first device's IP.
        var ip = copierIp ?? _canonIpBox.Text.Trim();
        if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || addr.ToString() != ip)
        {
            error = "복합기 IP를 IPv4 형식으로 입력하세요. (예: 192.168.0.35)";
            return false;
        }

        var admin = _canonAdminBox.Text.Trim();
        if (requireRegistration)
        {
            if (admin.Length == 0)
            {
                error = "관리자 ID를 입력하세요.";
                return false;
            }

            if (_canonAdminPasswordBox.Text.Length == 0)
            {
                error = "관리자 비밀번호를 입력하세요.";
                return false;
            }

            var entryName = _canonNameBox.Text.Trim();
            if (entryName.Length == 0)
            {
                error = "주소록 명칭을 입력하세요.";
                return false;
            }

            // The limit counts string Length, so each UTF-16 character counts as one.
            if (entryName.Length > 16)
            {
                error = "주소록 명칭은 16자 이하로 입력하세요. (원터치 버튼 명칭 제한)";
                return false;
            }
        }

        // The admin ID is trimmed but the password is used exactly as typed.
        remote = new CanonRemoteUiSettings(ip, admin, _canonAdminPasswordBox.Text);
        error = "";
        return true;
    }

    /// <summary>
    /// Opens a fresh embedded Remote UI browser, closing any previously opened one.
    /// </summary>
    private async Task<CanonRemoteUiBrowser> OpenCanonBrowserAsync(CanonRemoteUiSettings remote, string webDavPassword)
    {
        // Any previous browser is closed first, so _canonBrowser only ever refers to the newest
        // window.
        CloseCanonBrowser();
        // Empty passwords are dropped from the secrets list.
        var secrets = new[] { remote.AdminPassword, webDavPassword }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
        var browser = await CanonRemoteUiBrowser.OpenAsync(this, "Canon Remote UI - " + remote.PrinterIp, secrets, AppendLog);

        // Manual saves made in the browser window are uploaded with the "수동 저장" stage and an
        // "Unknown" profile.
        browser.DiagnosticsSaved = (path, reason) => UploadDiagnosticsAsync(path, reason, browser.CurrentUrl,
            remote.PrinterIp, secrets, "수동 저장", "Unknown");
        _canonBrowser = browser;
        // The field is cleared only if it still refers to this browser, so closing an older window
        // after a newer one opened does not drop the newer reference.
        browser.FormClosed += (_, _) =>
        {
            if (ReferenceEquals(_canonBrowser, browser))
            {
                _canonBrowser = null;
            }
        };
        return browser;
    }

    private void CloseCanonBrowser()
    {
        // The field is cleared before Close, so the FormClosed handler's ReferenceEquals check
        // fails and leaves it alone.
        var browser = _canonBrowser;
        _canonBrowser = null;
        if (browser is not null && !browser.IsDisposed)
        {
            browser.Close();
        }
    }

    private async Task SaveCanonDiagnosticsAsync(CanonRemoteUiBrowser? browser, CanonRemoteUiSettings remote, ScanSettings settings, string reason, string failureStage, string profile)
    {
        if (browser is null || browser.IsDisposed)
        {
            return;
        }

        var secrets = new[] { remote.AdminPassword, settings.Password };
        string path;
        try
        {
            // If saving fails, the method logs and returns without attempting an upload.
            path = await CanonDomDiagnostics.SaveAsync(browser, secrets, reason, CancellationToken.None);
            AppendLog("진단 저장: " + path);
        }
        catch (Exception ex)
        {
            AppendLog("진단 저장 실패: " + ex.Message);
            return;
        }

        // The URL is null when the browser was disposed while saving.
        await UploadDiagnosticsAsync(path, reason, browser.IsDisposed ? null : browser.CurrentUrl, remote.PrinterIp, secrets, failureStage, profile);
    }

    private async Task UploadDiagnosticsAsync(string path, string reason, string? remoteUiUrl, string copierIp, IReadOnlyList<string> secrets, string failureStage = "수동 저장", string profile = "Unknown")
    {
        // The local save is confirmed first; the server upload is optional and its failure does
        // not affect the local file.
        AppendLog("✓ 진단 자료 PC 저장 완료");
        var config = DiagnosticsUploadService.LoadConfig(out var configError);
        // A null config with no error means upload is simply not configured. A non-null error
        // means the configuration could not be used.
        if (config is null)
        {
            AppendLog(configError is null
                ? "참고: 진단 업로드 설정이 없어 PC에만 저장했습니다. (고급 설정 > 업로드 설정)"
                : "⚠ 진단 자료 서버 전송 안 함 - " + configError);
            return;
        }

        // The using disposes the uploader when the method returns.
        using var uploader = DiagnosticsUploadService.TryCreate(config, out var createError);
        DiagnosticsUploadResult result;
        if (uploader is null)
        {
            // A creation failure becomes a Failed result so it goes through the same reporting as
            // a failed upload.
            result = new DiagnosticsUploadResult(DiagnosticsUploadOutcome.Failed, null, createError);
        }
        else
        {
            var meta = new DiagnosticsUploadMeta(copierIp, CurrentCopierModel(), profile, remoteUiUrl, failureStage, reason, SelectedIp());
            result = await uploader.UploadAsync(path, meta, secrets, CancellationToken.None);
        }

        if (result.Outcome == DiagnosticsUploadOutcome.Uploaded)
        {
            AppendLog("✓ 진단 자료 서버 전송 완료" + (result.ServerId is null ? "" : " (" + result.ServerId + ")"));
            return;
        }

        AppendLog("⚠ 진단 자료 서버 전송 실패" + (result.Error is null ? "" : " - " + result.Error));
        AppendLog("  로컬 파일은 정상 저장되었습니다.");
    }

    private void SetCanonBusy(bool busy)
    {
        // While busy, the admin ID and password boxes are locked and the register button shows
        // progress text.
        _canonBusy = busy;
        UpdateActionLock();
        _canonAdminBox.Enabled = !busy;
        _canonAdminPasswordBox.Enabled = !busy;
        _canonRegisterButton.Text = busy ? "등록 진행 중..." : "주소록만 등록";
    }

    private void ToggleCanonAdminPassword(object? sender, EventArgs e)
    {
        // Each click flips between masked and plain text, and the button label follows the new
        // state.
        _canonAdminPasswordBox.UseSystemPasswordChar = !_canonAdminPasswordBox.UseSystemPasswordChar;
        _canonAdminPasswordButton.Text = _canonAdminPasswordBox.UseSystemPasswordChar ? "보기" : "숨기기";
    }

    private async void OnDiscoverClick(object? sender, EventArgs e) => await DiscoverDevicesAsync(true);
}
