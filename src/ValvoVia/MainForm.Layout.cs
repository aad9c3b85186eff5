/*
 * Builds the main window's layout and holds the helpers that restart the HTTPS scan server, read
 * copier admin credentials and write back address-book results. BuildUi stacks a header, a bottom
 * log panel and a scrolling body, then calls BuildBasicSection. BuildBasicSection fills the
 * single-column _formTable row by row and collapses rows the loaded edition does not support.
 * RefreshHttpsCertificateForCurrentIpAsync holds the shared _busy flag while it prepares a
 * certificate and stops and restarts the server. It returns null on success and a user-facing
 * message otherwise. ApplyPendingAddressBookResult swaps one pending entry in the saved settings
 * and may move the matching registration to the new PC IP.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using ValvoVia.Services;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns null only after the server has been restarted and the status refreshed; every other
    /// outcome returns a message for the caller to log or show. The certificate is prepared for all
    /// local IPv4 addresses that NetworkHelper reports, not only for newIp.
    /// </summary>
    private async Task<string?> RefreshHttpsCertificateForCurrentIpAsync(
        string newIp,
        CancellationToken ct)
    {
        // These early exits run before _busy is set, so a refusal here never touches the button or
        // the lock state.
        if (_isClosing) return "프로그램이 종료되는 중입니다.";
        // Refusing while another server or install operation holds the lock keeps two stop/start
        // sequences from overlapping on the same server.
        if (_busy || IsInstallBusy) return "다른 스캔 서버 작업이 진행 중이라 인증서 갱신을 미뤘습니다.";

        // Reuses the settings the running server was started with, so the restart keeps the same
        // port and protocol. An HTTP server, a stopped server or one not yet marked ready gets a
        // message instead of a restart.
        var settings = _runningSettings;
        if (settings is null
            || !settings.UseHttps
            || !_server.IsRunning
            || !_serverReady)
        {
            return "스캔 서버가 HTTPS로 실행 중이 아닙니다.";
        }

        // The flag is raised and the button disabled before the first await; the finally block is
        // the single place that clears them.
        _busy = true;
        _serverButton.Enabled = false;
        UpdateActionLock();

        // Declared outside the try so the finally block can dispose a certificate that was
        // prepared but never handed to the server.
        X509Certificate2? certificate = null;

        try
        {
            try
            {
                // Preparation runs on the thread pool. ConfigureAwait(true) resumes on the UI
                // thread, which the later control updates need. The token only keeps Task.Run from
                // starting work that has not begun yet.
                certificate = (await Task.Run(() =>
                    CertificateManager.Prepare(NetworkHelper.GetLocalIPv4Addresses()), ct)
                        .ConfigureAwait(true)).Certificate;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded by the filter here and again by the outer catch, so it
                // propagates to the caller; the finally block still runs.
                return "HTTPS 인증서를 새 PC IP에 맞게 준비하지 못했습니다. " + ex.Message;
            }

            AppendLog("[NETWORK] HTTPS 인증서 새 IP 적용 완료");

            // Checked again after the slow preparation step because closing or cancellation may
            // have begun meanwhile. Returning here leaves the old server running, and the unused
            // certificate is disposed in finally.
            if (_isClosing || ct.IsCancellationRequested)
            {
                return "인증서 갱신이 취소되었습니다.";
            }

            AppendLog("[NETWORK] " + ServerProtocolName() + " 서버 안전 재시작");
            // The old instance is stopped before starting so the port is free for the new start.
            await _server.StopAsync().ConfigureAwait(true);

            // Ownership moves to the server here: with the local set to null, the finally block no
            // longer disposes a certificate the server is using.
            var certificateToUse = certificate;
            certificate = null;

            try
            {
                // CancellationToken.None keeps a late cancel request from leaving the server
                // stopped halfway through the restart.
                await _server.StartAsync(settings, CancellationToken.None, certificateToUse)
                             .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failed start with the new certificate gets one more attempt that passes no
                // certificate. Only if that attempt also fails is the server treated as stopped.
                AppendLog("[NETWORK] 스캔 서버 재시작 실패 - 한 번 더 시작합니다. "
                          + DescribeStartError(ex, settings.Port));
                try
                {
                    await _server.StartAsync(settings, CancellationToken.None, null).ConfigureAwait(true);
                }
                catch (Exception ex2)
                {
                    // Both attempts failed: the UI shows the stopped state, and the log and tray
                    // balloon point the user to the tray menu's restart item.
                    ApplyStoppedUi();
                    AppendLog("✕ 스캔 서버가 중지되었습니다. 트레이 메뉴의 [스캔 서버 다시 시작]을 눌러주세요.");
                    _tray.ShowBalloon("스캔 서버가 중지되었습니다. 트레이 메뉴의 [스캔 서버 다시 시작]을 눌러주세요.", ToolTipIcon.Warning);
                    return ServerProtocolName() + " 서버 재시작에 실패했습니다. " + DescribeStartError(ex2, settings.Port);
                }
            }

            // Closing may have begun during the restart, so the freshly started server is stopped
            // again rather than left running.
            if (_isClosing)
            {
                await SafeStopAsync().ConfigureAwait(true);
                return "프로그램이 종료되는 중입니다.";
            }

            // The failure counter starts from zero because the server has just been restarted.
            _healthFailures = 0;
            UpdateStatus();

            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only switches the UI to stopped when the server really is not running, for example
            // when StopAsync itself threw.
            if (!_server.IsRunning && !_isClosing)
            {
                ApplyStoppedUi();
            }

            return "HTTPS 인증서 갱신 중 오류가 발생했습니다. " + ex.Message;
        }
        finally
        {
            // Non-null only if the certificate was prepared but never passed to StartAsync.
            certificate?.Dispose();

            _busy = false;

            // Controls are touched only while the form still exists and is not closing.
            if (!IsDisposed && !_isClosing)
            {
                _serverButton.Enabled = true;
                UpdateActionLock();
            }
        }
    }

    /// <summary>
    /// Returns null when either the trimmed login or the password is empty. The password is not
    /// trimmed, so surrounding spaces are kept. The verifier and updater receive this method as a
    /// callback, so the boxes are read at the moment each copier is contacted.
    /// </summary>
    private CanonAdminCredentials? CurrentCanonAdminCredentials()
    {
        var login = _canonAdminBox.Text.Trim();
        var password = _canonAdminPasswordBox.Text;
        if (login.Length <= 0 || password.Length <= 0)
        {
            return null;
        }

        return new CanonAdminCredentials(login, password);
    }

    /// <summary>
    /// The verifier and updater call this for each entry they change. The saved list is searched
    /// for `before` by equality; if the entry is no longer there because the list was replaced
    /// meanwhile, the result is dropped.
    /// </summary>
    private void ApplyPendingAddressBookResult(
        PendingAddressBookUpdate before,
        PendingAddressBookUpdate after,
        string syncLog)
    {
        // ??= stores the new empty list in _saved, so later saves see the same list instance.
        var pending = _saved.PendingAddressBookUpdates ??= new List<PendingAddressBookUpdate>();
        var index = pending.IndexOf(before);
        if (index < 0)
        {
            return;
        }

        pending[index] = after;

        // Only a transition into Updated moves the registration. Repeat reports for an entry that
        // was already Updated just save and refresh the notice.
        if (after.Status == PendingAddressBookUpdateStatus.Updated
            && before.Status != PendingAddressBookUpdateStatus.Updated)
        {
            var registration = _saved.FindRegistration(after.CopierIp, after.AddressBookName);
            // The registration is rewritten only if it still points at the old PC IP. One already
            // moved to another IP is left alone, and the code falls through to the plain save.
            if (registration is not null && registration.RegisteredPcIp == after.OldPcIp)
            {
                var updated = registration with
                {
                    RegisteredPcIp = after.NewPcIp,
                    RegisteredUrl = string.IsNullOrEmpty(after.CurrentUrl) ? after.NewUrl : after.CurrentUrl,
                    LastSuccessAt = DateTimeOffset.Now
                };
                RecordAddressBookRegistration(updated);
                AppendLog(syncLog);
                return;
            }
        }

        TrySaveSettings();
        UpdateIpChangeNotice();
    }

    /// <summary>
    /// Keeps the auto-sizing table as wide as the visible body. The 56 pixels are the table's
    /// 28-pixel left offset plus an equal right margin: a body 760 wide gives a 704-pixel table.
    /// </summary>
    private void FitFormTable()
    {
        var width = _body.ClientSize.Width - 56;
        // Widths of 200 or less are ignored, so a tiny or minimised body leaves the last good
        // width in place.
        if (width <= 200)
        {
            return;
        }

        // Minimum and maximum widths are set equal with height 0, so the GrowAndShrink table can
        // change only its height.
        _formTable.MinimumSize = new Size(width, 0);
        _formTable.MaximumSize = new Size(width, 0);
        _formTable.Width = width;
    }

    /// <summary>
    /// Safe to call from any thread: off the UI thread the log write is queued with BeginInvoke,
    /// otherwise it happens directly. A blank exception message falls back to the exception type
    /// name.
    /// </summary>
    public void ReportError(Exception ex)
    {
        var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AppendLog("오류: " + message)));
            return;
        }

        AppendLog("오류: " + message);
    }

    /// <summary>
    /// Builds the three docked regions, wires the body resize, fills the sections, then populates
    /// network, preview and status.
    /// </summary>
    private void BuildUi(ScanSettings initial)
    {
        // ── 헤더 (최상단 네이비 배너) ──
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 88,
            BackColor = Color.FromArgb(18, 58, 112)
        };
        header.Controls.Add(new Label
        {
            Text = "Print & Scan Connect",
            UseMnemonic = false,
            ForeColor = Color.White,
            Font = new Font("Malgun Gothic", 18F, FontStyle.Bold),
            AutoSize = true,
            Location = new Point(28, 18),
            BackColor = Color.Transparent
        });
        header.Controls.Add(new Label
        {
            Text = "Canon Printer & Scan Setup",
            UseMnemonic = false,
            ForeColor = Color.FromArgb(198, 216, 240),
            Font = new Font("Malgun Gothic", 10.5F),
            AutoSize = true,
            Location = new Point(30, 56),
            BackColor = Color.Transparent
        });

        // ── 로그 패널 (하단) ──
        var logPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 156,
            Padding = new Padding(28, 0, 28, 16),
            BackColor = Color.FromArgb(244, 247, 251)
        };
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        _logBox.BorderStyle = BorderStyle.FixedSingle;
        _logBox.BackColor = Color.White;
        _logBox.Dock = DockStyle.Fill;
        _logBox.Font = new Font("Malgun Gothic", 9F);
        _logBox.Margin = new Padding(0, 4, 0, 0);
        logPanel.Controls.Add(_logBox);
        // The caption is added after the Fill-docked text box, so WinForms docks it first at the
        // top and the log box fills what remains.
        logPanel.Controls.Add(new Label
        {
            Text = "로그",
            Dock = DockStyle.Top,
            Height = 26,
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.FromArgb(35, 48, 66)
        });

        // ── 본문 (핵심 UI만) ──
        _body.Dock = DockStyle.Fill;
        // AutoScroll lets the body scroll when the table grows taller than the window, for example
        // when the advanced section opens.
        _body.AutoScroll = true;
        _body.BackColor = Color.FromArgb(244, 247, 251);
        _formTable.AutoSize = true;
        _formTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _formTable.ColumnCount = 1;
        _formTable.Margin = new Padding(0);
        _formTable.Location = new Point(28, 8);
        _formTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _body.Controls.Add(_formTable);
        // Every body resize re-fits the table width.
        _body.Resize += (_, _) => FitFormTable();

        // The basic section ends by placing _advancedTable as the last row of _formTable;
        // BuildAdvancedSection receives the initial settings.
        BuildBasicSection();
        BuildAdvancedSection(initial);

        // WinForms docks controls in reverse order of addition, so header and log panel claim
        // their edges before the Fill body takes the rest.
        Controls.Add(_body);
        Controls.Add(logPanel);
        Controls.Add(header);

        FitFormTable();

        // These run after layout because they fill the IP combo and derive names, preview and
        // status from the controls just built.
        LoadNetwork();
        SuggestAddressBookName();
        RefreshPreview();
        UpdateStatus();
        ApplyInputLock(false);
    }

    // ── 기본 설정 ────────────────────────────────
    private void BuildBasicSection()
    {
        // A change of PC IP recomputes everything that depends on it: preview, status, the
        // suggested address-book name and the IP-change notice.
        ConfigureCombo(_ipCombo);
        _ipCombo.SelectedIndexChanged += (_, _) =>
        {
            RefreshPreview();
            UpdateStatus();
            SuggestAddressBookName();
            UpdateIpChangeNotice();
        };

        _ipChangeNotice.AutoSize = false;
        _ipChangeNotice.TextAlign = ContentAlignment.MiddleLeft;
        _ipChangeNotice.BackColor = Color.FromArgb(255, 244, 222);
        _ipChangeNotice.ForeColor = Color.FromArgb(150, 90, 10);
        _ipChangeNotice.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
        _ipChangeNotice.Padding = new Padding(10, 0, 6, 0);
        _ipChangeNotice.Margin = new Padding(0, 6, 0, 2);
        _ipChangeNotice.Visible = false;
        // The notice row starts with height 0; the returned RowStyle is kept in _ipChangeRow so it
        // can be expanded when a notice needs to be shown.
        _ipChangeRow = AddControl(_formTable, _ipChangeNotice, 0);

        _canonIpBox.PlaceholderText = "예: 192.168.0.35";
        _canonIpBox.TextChanged += OnCanonIpTextChanged;
        _ipProbeTimer.Tick += OnIpProbeTimerTick;
        _discoverButton.Text = "자동 검색";

        var card = BuildDeviceCard();
        card.Margin = new Padding(0, 8, 0, 6);
        _cardRow = AddControl(_formTable, card, CardHeight(0));
        SetDeviceCard(null, "", "복합기 IP를 자동으로 찾거나 아래에 직접 입력하세요.", CardGray);

        // The first row index is recorded so HideRows can collapse both the caption and the box
        // when the printer-driver feature is off.
        var printerNameRowStart = _formTable.RowCount;
        AddEmphasisCaption(_formTable, "프린터 이름", "이 컴퓨터에 설치될 프린터 이름을 지정합니다.", 8);
        _printerNameBox.PlaceholderText = DefaultPrinterName;
        SetSuggestedPrinterName(DefaultPrinterName);
        // _settingPrinterName tells programmatic fills apart from typing. Only user edits set the
        // edited flag, and clearing the box counts as not edited.
        _printerNameBox.TextChanged += (_, _) =>
        {
            if (!_settingPrinterName)
            {
                _printerNameEdited = _printerNameBox.Text.Trim().Length > 0;
            }
        };
        AddControl(_formTable, _printerNameBox, DeviceRowHeight);
        if (!_features.DriverEnabled)
        {
            HideRows(_formTable, printerNameRowStart, _formTable.RowCount);
        }

        var addressBookRowStart = _formTable.RowCount;
        AddEmphasisCaption(_formTable, "주소록 명칭", "복합기 스캔 주소록에 표시될 이름을 지정합니다.", 4);
        _canonNameBox.PlaceholderText = "예: 교무실 PC";
        _canonNameBox.MaxLength = 16; // 주소록 명칭 최대 16자
        // Same pattern as the printer name, guarded by _settingAddressBookName.
        _canonNameBox.TextChanged += (_, _) =>
        {
            if (!_settingAddressBookName)
            {
                _addressBookNameEdited = _canonNameBox.Text.Trim().Length > 0;
            }
        };
        AddControl(_formTable, _canonNameBox, DeviceRowHeight);
        if (!_features.ScanEnabled)
        {
            HideRows(_formTable, addressBookRowStart, _formTable.RowCount);
        }

        // ── 설치 항목 체크박스 ──
        var installRowStart = _formTable.RowCount;
        AddCaption(_formTable, "설치 항목");
        _installPrinterCheck.Text = "프린터 설치";
        _setDefaultPrinterCheck.Text = "기본 프린터로 설정";
        _installScanCheck.Text = "스캔 설정 (스캔 서버 + 복합기 주소록 등록)";
        // All three options start checked.
        foreach (var check in new[] { _installPrinterCheck, _setDefaultPrinterCheck, _installScanCheck })
        {
            check.Checked = true; // 기본은 모두 체크
            check.AutoSize = true;
            check.Margin = new Padding(0, 4, 20, 0);
        }
        // Of the three checkboxes, only the printer-install one triggers a lock update here.
        _installPrinterCheck.CheckedChanged += (_, _) => UpdateActionLock();
        var printerChecks = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 0)
        };
        printerChecks.Controls.Add(_installPrinterCheck);
        printerChecks.Controls.Add(_setDefaultPrinterCheck);
        AddControl(_formTable, printerChecks, 30);

        var scanCheckPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 2)
        };
        scanCheckPanel.Controls.Add(_installScanCheck);
        AddControl(_formTable, scanCheckPanel, 30);
        // The install-option rows appear only in the full edition.
        if (!_features.IsFull)
        {
            HideRows(_formTable, installRowStart, _formTable.RowCount);
        }

        // ── 개별 실행 버튼 (버튼 간 여백을 동일하게, 에디션에 맞는 것만 노출) ──
        var actionButtons = new TableLayoutPanel
        {
            ColumnCount = 5,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 10, 0, 4)
        };
        // Five columns: three equal percent columns for buttons, separated by two fixed 10-pixel
        // gaps, so spacing stays equal at any width.
        actionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        actionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10));
        actionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        actionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10));
        actionButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        actionButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        StyleSecondary(_printerOnlyButton, OnPrinterOnlyClick);
        _printerOnlyButton.Text = "프린터만 설치";
        StyleSecondary(_scanOnlyButton, OnScanOnlyClick);
        _scanOnlyButton.Text = "스캔 설정만";
        StyleSecondary(_oneClickButton, OnOneClickClick);
        _oneClickButton.Text = OneClickButtonText;
        // Buttons are added in a fixed order and only when the edition enables them. They land in
        // columns 0, 2 and 4; with two buttons, the third slot stays empty.
        var visibleButtons = new List<Button>();
        if (_features.DriverEnabled) visibleButtons.Add(_printerOnlyButton);
        if (_features.ScanEnabled) visibleButtons.Add(_scanOnlyButton);
        if (_features.IsFull) visibleButtons.Add(_oneClickButton);
        var buttonColumn = 0;
        foreach (var button in visibleButtons)
        {
            button.Dock = DockStyle.Fill;
            button.Margin = Padding.Empty;
            button.Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold);
            actionButtons.Controls.Add(button, buttonColumn, 0);
            // A single visible button spans all five columns. For example, a driver-only edition
            // shows just the printer button across the full row.
            if (visibleButtons.Count == 1)
            {
                actionButtons.SetColumnSpan(button, actionButtons.ColumnCount);
            }
            buttonColumn += 2;
        }
        AddControl(_formTable, actionButtons, 52);

        // "진행 중" 표시 (배치·단건 설치 모두 — 끝나면 초기화)
        _batchProgress.AutoSize = false;
        _batchProgress.UseMnemonic = false;
        _batchProgress.BackColor = Color.White;
        _batchProgress.ForeColor = Color.FromArgb(35, 48, 66);
        _batchProgress.Font = new Font("Malgun Gothic", 9.5F);
        _batchProgress.Padding = new Padding(12, 8, 8, 6);
        _batchProgress.Margin = new Padding(0, 2, 0, 4);
        _batchProgress.Visible = false;
        // Hidden with a zero-height row; _batchProgressRow keeps the style so the row can be sized
        // when progress is shown.
        _batchProgressRow = AddControl(_formTable, _batchProgress, 0);

        // ── 하단 상태 라인: 설치 상태(좌) + 서버 주소(좌) + 보조 서버 버튼(우) ──
        var basicStatusRow = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 2,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 0, 2)
        };
        // The left column takes the remaining width, and the right column is a fixed 150 pixels
        // for the server button, which spans both rows.
        basicStatusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        basicStatusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        basicStatusRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        basicStatusRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

        ConfigureStatus(_basicStatus);
        _basicStatus.Font = new Font("Malgun Gothic", 10F, FontStyle.Bold);
        _basicStatus.Dock = DockStyle.Fill;
        _serverAddressLabel.AutoSize = false;
        _serverAddressLabel.AutoEllipsis = true;
        _serverAddressLabel.UseMnemonic = false;
        _serverAddressLabel.Dock = DockStyle.Fill;
        _serverAddressLabel.Margin = new Padding(0);
        _serverAddressLabel.TextAlign = ContentAlignment.MiddleLeft;
        _serverAddressLabel.Font = new Font("Malgun Gothic", 9F);
        _serverAddressLabel.ForeColor = Color.FromArgb(100, 110, 124);
        StyleSecondary(_serverOnlyButton, OnServerOnlyClick);
        _serverOnlyButton.Text = "스캔 서버만 실행";
        _serverOnlyButton.Dock = DockStyle.Fill;
        _serverOnlyButton.Margin = new Padding(0, 7, 0, 7);

        basicStatusRow.Controls.Add(_basicStatus, 0, 0);
        basicStatusRow.Controls.Add(_serverAddressLabel, 0, 1);
        basicStatusRow.Controls.Add(_serverOnlyButton, 1, 0);
        basicStatusRow.SetRowSpan(_serverOnlyButton, 2);
        var basicStatusRowStyle = AddControl(_formTable, basicStatusRow, 48);
        // Without the scan feature the whole status row collapses: it is hidden and its height is
        // set to 0.
        if (!_features.ScanEnabled)
        {
            basicStatusRow.Visible = false;
            basicStatusRowStyle.Height = 0;
        }

        _pcInfoLabel.AutoSize = false;
        _pcInfoLabel.TextAlign = ContentAlignment.MiddleLeft;
        _pcInfoLabel.ForeColor = Color.FromArgb(130, 136, 146);
        _pcInfoLabel.Font = new Font("Malgun Gothic", 8.75F);
        _pcInfoLabel.Margin = new Padding(0);
        AddControl(_formTable, _pcInfoLabel, 20);

        // ── 고급 설정 (기본 숨김) ──
        _advancedToggle.FlatStyle = FlatStyle.Flat;
        _advancedToggle.FlatAppearance.BorderSize = 0;
        _advancedToggle.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 238, 246);
        _advancedToggle.BackColor = Color.Transparent;
        _advancedToggle.ForeColor = Color.FromArgb(18, 58, 112);
        _advancedToggle.Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold);
        _advancedToggle.TextAlign = ContentAlignment.MiddleLeft;
        _advancedToggle.Cursor = Cursors.Hand;
        _advancedToggle.Text = "고급 설정 ▼";
        _advancedToggle.Margin = new Padding(0, 10, 0, 0);
        // One click flips both the table's visibility and the arrow in the toggle's text.
        _advancedToggle.Click += (_, _) =>
        {
            _advancedTable.Visible = !_advancedTable.Visible;
            _advancedToggle.Text = _advancedTable.Visible ? "고급 설정 ▲" : "고급 설정 ▼";
        };
        AddControl(_formTable, _advancedToggle, 30);

        _advancedTable.AutoSize = true;
        _advancedTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _advancedTable.ColumnCount = 1;
        _advancedTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _advancedTable.Margin = new Padding(0, 0, 0, 8);
        _advancedTable.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _advancedTable.Visible = false;
        // RowCount++ yields the old count as the new row's index. The AutoSize row lets _formTable
        // grow with the advanced content, unlike the fixed-height rows that AddControl creates.
        var advancedRowIndex = _formTable.RowCount++;
        _formTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _formTable.Controls.Add(_advancedTable, 0, advancedRowIndex);
    }
}
