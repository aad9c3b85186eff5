/*
 * Builds the advanced settings panel and runs the form's install actions. BuildAdvancedSection
 * appends rows to the shared _advancedTable in a fixed order and wires its controls to the
 * handlers below. Each action handler checks AnyActionBusy, validates input, raises its own busy
 * flag and calls UpdateActionLock so every other action is disabled, then clears the flag in a
 * finally block. Outcomes are judged by comparing _warningLogCount with a mark taken before the
 * work, plus firewall readiness. FinishInstallAsync turns the outcome into status text and, only
 * on success, hides the form to the tray after a delay that _autoHideGeneration can cancel.
 */
using System.Drawing;
using System.Net.Sockets;
using System.Security.Principal;
using ValvoVia.Models;
using ValvoVia.Services;
using ValvoVia.Services.Discovery;
using ValvoVia.Services.Update;
using Timer = System.Windows.Forms.Timer;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Rows are appended top to bottom, and the feature flags hide ranges taken from table.RowCount
    /// before and after each block. Adding a row between a captured start index and its HideRows
    /// call changes which rows get hidden.
    /// </summary>
    private void BuildAdvancedSection(ScanSettings initial)
    {
        var table = _advancedTable;

        AddControl(table, CreateSectionTitle("네트워크"), CardSelectedCaptionHeight);

        AddCaption(table, "현재 PC IP (복합기 주소록에 등록되는 주소)");
        AddControl(table, _ipCombo, 34);

        var scanTitle = CreateSectionTitle("스캔 설정");
        scanTitle.Margin = new Padding(0, 14, 0, 0);
        AddControl(table, scanTitle, CardSelectedCaptionHeight);

        AddCaption(table, "스캔 방식");
        _scanWebDavRadio.Text = "WebDAVs (권장)";
        _scanFtpRadio.Text = "FTP (호환용 - 추후 지원)";
        // The FTP radio is forced off, disabled and hidden, so WebDAV is the only scan type the
        // user can pick.
        _scanWebDavRadio.Checked = true;
        _scanFtpRadio.Enabled = false;
        _scanFtpRadio.Visible = false;
        _scanWebDavRadio.AutoSize = true;
        _scanFtpRadio.AutoSize = true;
        _scanWebDavRadio.Margin = new Padding(0, 6, 16, 0);
        _scanFtpRadio.Margin = new Padding(0, 6, 0, 0);
        var scanRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
        scanRow.Controls.Add(_scanWebDavRadio);
        scanRow.Controls.Add(_scanFtpRadio);
        AddControl(table, scanRow, DeviceRowHeight);

        AddCaption(table, "스캔 저장 폴더");
        _folderBox.Text = initial.Folder;
        Control folderRow = CreateSideBySide(_folderBox, StyleSecondary(_browseButton, BrowseFolder), 104);
        _browseButton.Text = "찾아보기";
        AddControl(table, folderRow, 36);
        _desktopShortcutCheck.Text = "바탕화면에 '스캔폴더' 바로가기 만들기";
        // The checkbox states come from the persisted _saved settings, while folder, mode, port
        // and credentials come from the initial ScanSettings argument.
        _desktopShortcutCheck.Checked = _saved.CreateDesktopShortcut;
        _desktopShortcutCheck.AutoSize = true;
        _desktopShortcutCheck.Margin = new Padding(0, 4, 0, 0);
        AddControl(table, _desktopShortcutCheck, CardSelectedCaptionHeight);
        _autoStartCheck.Text = "Windows 로그인 시 자동 실행 (트레이 상주 + 스캔 서버 자동 시작)";
        _autoStartCheck.Checked = _saved.AutoStart;
        _autoStartCheck.AutoSize = true;
        _autoStartCheck.Margin = new Padding(0, 2, 0, 0);
        AddControl(table, _autoStartCheck, CardSelectedCaptionHeight);

        AddCaption(table, "WebDAV 서버 방식");
        // The flag stays raised while the mode radios are set up. The CheckedChanged handlers are
        // only attached after the initial Checked values are assigned, so those assignments do not
        // reach OnModeChanged.
        _suspendModeEvents = true;
        _httpsRadio.Text = "Canon 권장 WebDAVs (HTTPS)";
        _httpRadio.Text = "테스트용 WebDAV (HTTP)";
        _httpsRadio.AutoSize = true;
        _httpRadio.AutoSize = true;
        _httpsRadio.Checked = initial.UseHttps;
        _httpRadio.Checked = !initial.UseHttps;
        // The HTTP option is only visible when the form starts in HTTP mode. With initial.UseHttps
        // true, only the HTTPS radio is shown, so the user cannot switch to HTTP from here.
        _httpRadio.Visible = !initial.UseHttps;
        _httpsRadio.Margin = new Padding(0, 6, 16, 0);
        _httpRadio.Margin = new Padding(0, 6, 0, 0);
        var modeRow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2) };
        modeRow.Controls.Add(_httpsRadio);
        modeRow.Controls.Add(_httpRadio);
        _httpsRadio.CheckedChanged += OnModeChanged;
        _httpRadio.CheckedChanged += OnModeChanged;
        _suspendModeEvents = false;
        AddControl(table, modeRow, DeviceRowHeight);

        AddCaption(table, "포트");
        _portBox.Text = initial.Port.ToString();
        // Port, user and password edits all call RefreshPreview on every keystroke, so the preview
        // tracks raw text even before it validates.
        _portBox.TextChanged += (_, _) => RefreshPreview();
        AddControl(table, _portBox, DeviceRowHeight);

        AddCaption(table, "WebDAV 사용자 ID");
        _userBox.Text = initial.User;
        _userBox.TextChanged += (_, _) => RefreshPreview();
        AddControl(table, _userBox, DeviceRowHeight);

        AddCaption(table, "WebDAV 비밀번호");
        _passwordBox.Text = initial.Password;
        _passwordBox.UseSystemPasswordChar = true;
        _passwordBox.TextChanged += (_, _) => RefreshPreview();
        _passwordButton.Text = "보기";
        Control passwordRow = CreateSideBySide(_passwordBox, StyleSecondary(_passwordButton, TogglePassword), 84);
        AddControl(table, passwordRow, 36);

        StylePrimary(_serverButton, Color.FromArgb(16, 110, 190));
        _serverButton.Font = new Font("Malgun Gothic", 11F, FontStyle.Bold);
        _serverButton.Text = "스캔 서버 시작";
        _serverButton.Margin = new Padding(0, 8, 0, 4);
        _serverButton.Click += OnServerButtonClick;
        AddControl(table, _serverButton, 44);

        ConfigureStatus(_folderStatus);
        ConfigureStatus(_firewallStatus);
        ConfigureStatus(_serverStatus);
        ConfigureStatus(_readyStatus);
        AddControl(table, CreateSummaryRow(), 214);

        var canonTitle = CreateSectionTitle("Canon 복합기 관리자");
        canonTitle.Margin = new Padding(0, 14, 0, 0);
        AddControl(table, canonTitle, CardSelectedCaptionHeight);

        AddCaption(table, "관리자 ID");
        _canonAdminBox.Text = "Administrator";
        AddControl(table, _canonAdminBox, DeviceRowHeight);

        AddCaption(table, "관리자 비밀번호");
        _canonAdminPasswordBox.UseSystemPasswordChar = true;
        _canonAdminPasswordBox.Text = DefaultCanonAdminPassword;
        _canonAdminPasswordButton.Text = "보기";
        Control passwordEyeRow = CreateSideBySide(_canonAdminPasswordBox, StyleSecondary(_canonAdminPasswordButton, ToggleCanonAdminPassword), 84);
        AddControl(table, passwordEyeRow, 36);

        AddCaption(table, "원터치 번호");
        _canonSlotBox.Text = "자동 - 첫 번째 미등록";
        _canonSlotBox.ReadOnly = true;
        AddControl(table, _canonSlotBox, DeviceRowHeight);
        // When scanning is disabled, every row added so far is hidden: the network, scan, server,
        // summary and device administrator blocks.
        if (!_features.ScanEnabled) HideRows(table, 0, table.RowCount);

        // The driver rows get their own index range so DriverEnabled can hide them independently
        // of ScanEnabled.
        int driverStart = table.RowCount;
        AddCaption(table, "프린터 드라이버");
        _printerDriverBox.Text = "자동 검색 (Canon Generic Plus UFR II)";
        _printerDriverBox.ReadOnly = true;
        AddControl(table, _printerDriverBox, DeviceRowHeight);
        if (!_features.DriverEnabled) HideRows(table, driverStart, table.RowCount);
        // This start index covers both the diagnostics buttons and the automatic IP update
        // checkbox, so ScanEnabled hides both together. The version label is added afterwards and
        // is never hidden.
        int diagnosticsStart = table.RowCount;

        var diagnosticsTitle = CreateSectionTitle("진단 / 테스트");
        diagnosticsTitle.Margin = new Padding(0, 14, 0, 0);
        AddControl(table, diagnosticsTitle, CardSelectedCaptionHeight);
        var diagnosticsRow = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 4) };
        diagnosticsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34F));
        diagnosticsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        diagnosticsRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));
        diagnosticsRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        StyleSecondary(_canonRegisterButton, OnCanonRegisterClick);
        StyleSecondary(_canonDiagnosticsButton, OnCanonDiagnosticsClick);
        _canonRegisterButton.Text = "주소록만 등록";
        _canonDiagnosticsButton.Text = "진단 모드";
        StyleSecondary(_diagnosticsUploadButton, OnDiagnosticsUploadSetupClick);
        _diagnosticsUploadButton.Text = "업로드 설정";
        var actionButtons = new[]
        {
            _canonRegisterButton,
            _canonDiagnosticsButton,
            _diagnosticsUploadButton,
        };
        for (int i = 0; i < actionButtons.Length; i++)
        {
            actionButtons[i].Dock = DockStyle.Fill;
            // Only the first two buttons get an 8-pixel right margin. This gives gaps between the
            // three cells and keeps the last button flush with the row's right edge.
            actionButtons[i].Margin = new Padding(0, 0, i < 2 ? 8 : 0, 0);
            diagnosticsRow.Controls.Add(actionButtons[i], i, 0);
        }
        AddControl(table, diagnosticsRow, 38);
        _autoIpUpdateCheck.Text = "PC IP 변경 시 복합기 주소록 자동 수정 (C55·C33 계열, 시험 기능)";
        _autoIpUpdateCheck.Checked = _saved.EnableAutomaticAddressBookIpUpdate;
        _autoIpUpdateCheck.AutoSize = true;
        _autoIpUpdateCheck.Margin = new Padding(0, 2, 0, 0);
        _autoIpUpdateCheck.CheckedChanged += OnAutoIpUpdateCheckChanged;
        AddControl(table, _autoIpUpdateCheck, CardSelectedCaptionHeight);
        if (!_features.ScanEnabled) HideRows(table, diagnosticsStart, table.RowCount);
        _versionLabel.AutoSize = false;
        _versionLabel.TextAlign = ContentAlignment.MiddleLeft;
        _versionLabel.ForeColor = Color.FromArgb(130, 136, 146);
        _versionLabel.Font = new Font("Malgun Gothic", 8.75F);
        _versionLabel.Margin = new Padding(0, 10, 0, 0);
        // If the assembly has no version, 0.0 is shown instead of failing.
        _versionLabel.Text = "현재 버전: " + UpdateVersions.ToText(typeof(MainForm).Assembly.GetName().Version ?? new Version(0, 0)) + CopyrightSuffix;
        AddControl(table, _versionLabel, 30);
    }

    private void OnAutoIpUpdateCheckChanged(object? sender, EventArgs e)
    {
        // The choice is saved as soon as the box is toggled, with no separate save step, and the
        // notice is refreshed to match.
        _saved.EnableAutomaticAddressBookIpUpdate = _autoIpUpdateCheck.Checked;
        TrySaveSettings();
        UpdateIpChangeNotice();
        AppendLog(
            _autoIpUpdateCheck.Checked
                ? "[NETWORK] 주소록 자동수정 기능을 켰습니다. 다음 PC IP 확인 때부터 검증된 C55·C33 계열 항목만 수정합니다."
                : "[NETWORK] 주소록 자동수정 기능을 껐습니다. IP 변경 감지·후보 기록·읽기 전용 검증만 합니다.");
    }
    /// <summary>
    /// Any one of the seven flags being true counts as busy. Every handler below refuses to start
    /// while this is true, so only one action runs at a time.
    /// </summary>
    private bool AnyActionBusy =>
        _busy || _canonBusy || _printerBusy || _oneClickBusy || _individualBusy || _discovering || _ipVerifyBusy;
    /// <summary>
    /// Must be called after every busy-flag change or after closing begins; otherwise buttons stay
    /// in a stale enabled state.
    /// </summary>
    private void UpdateActionLock()
    {
        bool enabled = !AnyActionBusy && !_isClosing;
        if (!enabled)
        {
            // Bumping the generation invalidates any pending HideAfterInstallAsync, which compares
            // its captured value against this one after its delay.
            _autoHideGeneration++;
        }
        // Focus is cleared only when it sits inside the body, so it is not left on a control that
        // is about to be disabled.
        if (!enabled && _body.ContainsFocus)
        {
            ActiveControl = null;
        }
        _oneClickButton.Enabled = enabled;
        _discoverButton.Enabled = enabled;
        _canonIpBox.Enabled = enabled;
        // Select-all stays disabled when the device list is empty, even when no action is running.
        _selectAllCheck.Enabled = enabled && _deviceRows.Count > 0;
        foreach (DeviceRow row in _deviceRows)
        {
            row.Check.Enabled = enabled;
        }
        _serverOnlyButton.Enabled = enabled;
        // Single-device actions are blocked in multi-select mode, because they act on one device
        // input rather than the checked list.
        bool singleAllowed = enabled && !_multiSelectMode;
        _printerOnlyButton.Enabled = singleAllowed;
        _scanOnlyButton.Enabled = singleAllowed;
        _installPrinterCheck.Enabled = enabled;
        // The default-printer option only makes sense when installing a printer, so it follows
        // that checkbox as well as the lock.
        _setDefaultPrinterCheck.Enabled = enabled && _installPrinterCheck.Checked;
        _installScanCheck.Enabled = enabled;
        _printerNameBox.Enabled = singleAllowed;
        _canonNameBox.Enabled = enabled;
        _canonRegisterButton.Enabled = singleAllowed;
        _canonDiagnosticsButton.Enabled = singleAllowed;
        _diagnosticsUploadButton.Enabled = enabled;
    }

    private void OnDiagnosticsUploadSetupClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _isClosing)
        {
            return;
        }
        using var dialog = new DiagnosticsUploadSetupForm();
        // A message is logged only when the dialog closes with OK and provides text. Cancelling
        // logs nothing.
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.ResultMessage is not null)
        {
            AppendLog(dialog.ResultMessage);
        }
    }

    private async void OnOneClickClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _isClosing)
        {
            return;
        }
        bool printer = _installPrinterCheck.Checked;
        bool scan = _installScanCheck.Checked;
        // With neither printer nor scan selected there is nothing to run, so the handler stops
        // before touching any busy state.
        if (!printer && !scan)
        {
            AppendLog("✕ 설치 항목을 하나 이상 선택하세요.");
            return;
        }

        List<CanonDevice> checkedDevices = CheckedDevices();
        // Two or more checked devices take the batch path, which handles its own progress and
        // outcome.
        if (checkedDevices.Count >= 2)
        {
            await RunBatchInstallAsync(checkedDevices, printer, scan);
            return;
        }
        // With several discovered rows, nothing checked and an empty IP box, there is no target.
        // With a single row, or a typed IP, the flow continues to TryReadPrinterIp.
        if (_deviceRows.Count > 1 && checkedDevices.Count == 0 && _canonIpBox.Text.Trim().Length == 0)
        {
            AppendLog("✕ 설치할 복합기를 하나 이상 선택하세요.");
            return;
        }

        // The readers short-circuit in order, so inputError holds the message from the first
        // failing check. The printer name is checked only for a printer install, and device and
        // server settings only for a scan setup.
        if (!TryReadPrinterIp(out string canonIp, out string inputError)
            || (printer && !TryReadPrinterName(out _, out inputError))
            || (scan && (!TryReadCanonInputs(true, out _, out inputError) || !TryReadSettings(out _, out inputError))))
        {
            AppendLog("✕ " + inputError);
            return;
        }

        ShowBatchProgress([]);
        _oneClickBusy = true;
        _oneClickButton.Text = "설치 진행 중...";
        UpdateActionLock();
        PrinterInstallResult? printerResult = null;
        bool serverOk = false;
        bool addressBookOk = false;
        InstallOutcome outcome = InstallOutcome.Failure;
        // Any warning logged during the run raises _warningLogCount above this mark, which later
        // downgrades a success to a warning.
        int warningMark = _warningLogCount;
        try
        {
            AppendLog("── 원클릭 설치 시작 ──");
            if (printer)
            {
                AppendLog("[프린터 설치]");
                printerResult = await InstallPrinterAsync();
            }

            if (scan)
            {
                AppendLog("[스캔 설정]");
                serverOk = await EnsureServerRunningAsync();
                // Address-book registration is attempted only when the server started. A failed
                // server therefore reports registration as skipped rather than failed.
                addressBookOk = serverOk && await RegisterAddressBookAsync();
            }

            AppendLog("── 원클릭 설치 결과 ──");
            if (printer)
            {
                string text = printerResult is null
                    ? "✕ 프린터 설정 실패"
                    : printerResult.Skipped
                        ? $"✓ 프린터 설정 완료 - 기존 프린터 사용 ({printerResult.PrinterName} / {printerResult.PortName})"
                        : "✓ 프린터 설정 완료";
                AppendLog(text);
            }
            if (scan)
            {
                AppendLog(serverOk ? $"✓ {ServerProtocolName()} 스캔 서버 실행" : "✕ 스캔 서버 시작 실패");
                AppendLog(addressBookOk ? "✓ 복합기 주소록 등록 완료" : serverOk ? "✕ 복합기 주소록 등록 실패" : "✕ 복합기 주소록 등록 건너뜀");
            }
            // The install counts as OK when every selected part succeeded. An unselected part
            // counts as satisfied, so scan-only with a registered address book gives true.
            bool installOk = (!printer || printerResult is not null) && (!scan || addressBookOk);
            bool hasWarnings = _warningLogCount != warningMark || FirewallNeedsAttention;

            // Success needs installOk with no new warnings. For example, with both parts selected,
            // the printer installed and registration failed, installOk is false, but a partial
            // success still gives Warning. Failure is left only when nothing succeeded and there
            // were no warnings.
            outcome = installOk && !hasWarnings
                ? InstallOutcome.Success
                : (printer && printerResult is not null || scan && addressBookOk) || hasWarnings
                    ? InstallOutcome.Warning
                    : InstallOutcome.Failure;
            if (outcome == InstallOutcome.Success)
            {
                AppendLog("✓ 설치 완료");
            }
            else if (installOk)
            {
                AppendLog("확인이 필요한 경고가 있어 창을 그대로 둡니다. 위 로그를 확인해주세요.");
            }
            else
            {
                AppendLog("일부 항목이 완료되지 않았습니다. 위 로그를 확인해주세요.");
            }
        }
        finally
        {
            // The flag is reset in finally, so the lock is released even when a step throws.
            _oneClickBusy = false;
            _oneClickButton.Text = OneClickButtonText;
            UpdateActionLock();
        }
        // This runs after the finally block, so the busy flag is already clear.
        // HideAfterInstallAsync would otherwise see AnyActionBusy and skip hiding.
        await FinishInstallAsync(outcome, "✓ 설치 완료", "원클릭 설치 완료");
    }

    private async void OnPrinterOnlyClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _isClosing)
        {
            return;
        }
        if (!TryReadPrinterIp(out string canonIp, out string inputError)
            || !TryReadPrinterName(out _, out inputError))
        {
            AppendLog("✕ " + inputError);
            return;
        }
        _individualBusy = true;
        _printerOnlyButton.Text = "설치 진행 중...";
        UpdateActionLock();
        InstallOutcome outcome = InstallOutcome.Failure;
        int warningMark = _warningLogCount;
        try
        {
            AppendLog("✓ 프린터 개별 설치 시작");
            PrinterInstallResult? printerResult = await InstallPrinterAsync();
            if (printerResult is null)
            {
                AppendLog("✕ 프린터 설치 실패 - 위 로그를 확인해주세요.");
            }
            else if (printerResult.Skipped)
            {
                AppendLog($"✓ 기존 프린터 확인 ({printerResult.PrinterName} / {printerResult.PortName})");
                AppendLog("✓ 프린터 설치 건너뜀");
            }
            else
            {
                AppendLog($"✓ {printerResult.PrinterName} 프린터 설치 완료");
            }
            if (printerResult is not null)
            {
                // Only a non-null result can lead to Success or Warning; a null result keeps
                // Failure.
                outcome = _warningLogCount == warningMark && !FirewallNeedsAttention
                    ? InstallOutcome.Success
                    : InstallOutcome.Warning;
            }
        }
        finally
        {
            _individualBusy = false;
            // The form may be disposed while the install is awaited, so its controls are touched
            // only if it still exists.
            if (!IsDisposed)
            {
                _printerOnlyButton.Text = "프린터만 설치";
                UpdateActionLock();
            }
        }
        await FinishInstallAsync(outcome, "✓ 설치 완료", "프린터 설치 완료");
    }

    private async void OnScanOnlyClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _isClosing)
        {
            return;
        }
        if (!TryReadCanonInputs(true, out _, out string inputError)
            || !TryReadSettings(out _, out inputError))
        {
            AppendLog("✕ " + inputError);
            return;
        }
        _individualBusy = true;
        _scanOnlyButton.Text = "설정 진행 중...";
        UpdateActionLock();
        InstallOutcome outcome = InstallOutcome.Failure;
        int warningMark = _warningLogCount;
        try
        {
            AppendLog("✓ 스캔 설정 시작");
            bool serverOk = await EnsureServerRunningAsync();
            bool registerOk = serverOk && await RegisterAddressBookAsync();

            AppendLog("── 스캔 설정 결과 ──");
            AppendLog(serverOk ? $"✓ {ServerProtocolName()} 서버 실행" : "✕ 스캔 서버 시작 실패");
            AppendLog(registerOk ? "✓ 원터치 주소록 등록 완료" : serverOk ? "✕ 원터치 주소록 등록 실패" : "✕ 원터치 주소록 등록 건너뜀");
            AppendLog(registerOk ? "✓ 스캔 설정 완료" : "일부 항목이 완료되지 않았습니다. 위 로그를 확인해주세요.");
            bool hasWarnings = _warningLogCount != warningMark || FirewallNeedsAttention;
            // Registration alone decides success, because it already requires the server. A failed
            // run that logged warnings is still reported as Warning rather than Failure.
            outcome = registerOk && !hasWarnings
                ? InstallOutcome.Success
                : registerOk || hasWarnings
                    ? InstallOutcome.Warning
                    : InstallOutcome.Failure;
        }
        finally
        {
            _individualBusy = false;
            if (!IsDisposed)
            {
                _scanOnlyButton.Text = "스캔 설정만";
                UpdateActionLock();
            }
        }
        await FinishInstallAsync(outcome, "✓ 스캔 설정 완료", "스캔 설정 완료");
    }

    private async void OnServerOnlyClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _isClosing)
        {
            return;
        }
        // A running server is restarted instead of started again, and that path does not set _busy
        // here.
        if (_server.IsRunning)
        {
            await RestartServerAsync(false);
            return;
        }
        AppendLog("── 스캔 서버만 실행 (프린터 설치·주소록 등록 없음) ──");
        _busy = true;
        // The server button is not covered by UpdateActionLock, so it is disabled and re-enabled
        // by hand around the start.
        _serverButton.Enabled = false;
        UpdateActionLock();
        try
        {
            await StartServerAsync(interactive: true);
        }
        catch (Exception ex)
        {
            // Errors raised while the form is closing are swallowed rather than logged.
            if (!_isClosing)
            {
                AppendLog("오류: " + ex.Message);
            }
        }
        finally
        {
            _busy = false;
            if (!IsDisposed && !_isClosing)
            {
                _serverButton.Enabled = true;
                UpdateActionLock();
            }
        }
    }
    private bool FirewallNeedsAttention => ScanReadiness.NeedsFirewallAttention(_firewallReady, _serverReady);

    private async Task FinishInstallAsync(InstallOutcome outcome, string successText, string doneLog)
    {
        // A closed or closing form gets no status update and no auto-hide.
        if (IsDisposed || _isClosing)
        {
            return;
        }
        switch (outcome)
        {
            case InstallOutcome.Success:
                _basicStatus.Text = successText + " - 2초 후 창이 자동으로 숨겨집니다.";
                _basicStatus.ForeColor = CardGreen;
                _serverAddressLabel.Text = _server.IsRunning
                    ? "잠시 후 트레이로 이동합니다. 스캔 서버는 계속 실행됩니다."
                    : "잠시 후 트레이로 이동합니다.";
                await HideAfterInstallAsync(doneLog);
                break;
            case InstallOutcome.Warning:
                _basicStatus.Text = "⚠ 일부 설정이 완료되지 않았습니다. 아래 로그를 확인해주세요.";
                _basicStatus.ForeColor = WarningStatusColor;
                break;
            default:
                _basicStatus.Text = "✕ 설치를 완료하지 못했습니다. 아래 로그를 확인해주세요.";
                _basicStatus.ForeColor = CardRed;
                break;
        }
    }

    private async Task HideAfterInstallAsync(string doneLog)
    {
        // The pre-incremented value identifies this hide request. Any later UpdateActionLock that
        // disables actions, or a newer request, changes the counter and cancels this one.
        int generation = ++_autoHideGeneration;
        await Task.Delay(AutoHideDelay);
        // After the delay, hiding is skipped when the request was superseded, the form is gone or
        // closing, a new action has started, or the window is already hidden.
        if (generation != _autoHideGeneration || IsDisposed || _isClosing || AnyActionBusy || !Visible)
        {
            return;
        }
        AppendLog(doneLog);
        AppendLog("프로그램을 백그라운드로 전환합니다.");
        if (_server.IsRunning)
        {
            AppendLog($"{ServerProtocolName()} 서버 백그라운드 실행 중");
        }
        AppendLog("트레이 상주 시작");
        // The status is refreshed before hiding, so the tray state reflects the finished install.
        UpdateStatus();
        HideToTray();
    }
}
