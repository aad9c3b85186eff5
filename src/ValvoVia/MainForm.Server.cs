/*
 * Backs the scan-server side of the main window: device selection and the device card, the status
 * and address-book summary row, starting, stopping and restarting the WebDAV server, silent
 * startup at Windows login, periodic health checks, tray hide and exit, and saving settings. The
 * shared _busy flag keeps a start, stop or restart from overlapping another one, and the button is
 * disabled for the same span. _isClosing is checked after every await so the code does not touch a
 * window that is closing. Callbacks from the server go through PostToUi, and all persistent state
 * lives in _saved and is written by TrySaveSettings.
 */
using System.Diagnostics;
using ValvoVia.Services;

namespace ValvoVia
{
    public sealed partial class MainForm : Form
    {
        private void UpdateSelectionSummary()
        {
            // The select-all box has three states: with 0 rows the first test wins and it is
            // Unchecked, 3 of 3 checked gives Checked, and 2 of 3 gives Indeterminate.
            int selected = _deviceRows.Count(r => r.Check.Checked);
            _selectAllCheck.CheckState = selected == 0 ? CheckState.Unchecked
                : selected == _deviceRows.Count ? CheckState.Checked : CheckState.Indeterminate;
            _selectedCountLabel.Text = $"선택 {selected}대";
        }

        /// <summary>체크된 행의 복합기(여러 대 설치 대상)</summary>
        private List<CanonDevice> CheckedDevices() =>
            _deviceRows.Where(r => r.Check.Checked).Select(r => r.Device).ToList();

        /// <summary>
        /// Entering multi-select stores the typed printer name and shows MultiPrinterNameText in
        /// its place. Leaving restores the stored name, or an empty string if none was stored.
        /// </summary>
        private void SetMultiSelectMode(bool on)
        {
            // Without this early return, a second call with true would store MultiPrinterNameText
            // as the earlier name, and the user's own name would be lost.
            if (_multiSelectMode == on) { return; }
            _multiSelectMode = on;
            if (on)
            {
                _printerNameBeforeMulti = _printerNameBox.Text;
                SetSuggestedPrinterName(MultiPrinterNameText);
            }
            else
            {
                SetSuggestedPrinterName(_printerNameBeforeMulti ?? "");
                _printerNameBeforeMulti = null;
            }

            UpdateActionLock();
        }

        /// <summary>
        /// _activeCopierModel takes priority. Otherwise the card text counts only when it is not
        /// the gray placeholder set by SetDeviceCard and multi-select is off. In every other case
        /// the result is null.
        /// </summary>
        private string? CurrentCopierModel()
        {
            if (_activeCopierModel is not null) { return _activeCopierModel; }
            if (_cardModel.ForeColor != CardGray && !_multiSelectMode) { return _cardModel.Text; }
            return null;
        }

        private void SetDeviceCard(string? model, string detail, string status, Color statusColor)
        {
            _cardModel.Text = model ?? "복합기를 선택하세요";
            // The gray color also serves as the "no model" marker that CurrentCopierModel tests.
            _cardModel.ForeColor = model is null ? CardGray : CardNavy;
            _cardDetail.Text = detail;
            SetDeviceStatus(status, statusColor);
        }

        private void SetDeviceStatus(string text, Color color)
        {
            _deviceStatus.Text = text;
            _deviceStatus.ForeColor = color;
        }

        private void UpdateDeviceCardLayout()
        {
            int count = _deviceRows.Count;
            bool multiple = count > 1;
            // The selection list appears only with two or more devices, and its height is capped
            // at MaxVisibleDeviceRows. With one device, visibleRows is 0 and both extra table rows
            // collapse to height 0.
            int visibleRows = multiple ? Math.Min(count, MaxVisibleDeviceRows) : 0;

            _selectPanel.Visible = multiple;
            _selectedCaption.Visible = multiple;

            _cardTable.RowStyles[1].Height = multiple ? CardSelectPanelHeight(visibleRows) : 0;
            _cardTable.RowStyles[2].Height = multiple ? CardSelectedCaptionHeight : 0;
            // _cardRow can be null, and then only the inner table rows change height.
            if (_cardRow is not null)
            {
                _cardRow.Height = CardHeight(visibleRows) + 14;
            }

            _cardTitle.Text = count <= 0 ? "Canon 복합기" : "발견된 Canon 복합기";
            _cardCount.Text = $"{count}대";
            _cardCount.Visible = count > 0;
        }

        private void LoadNetwork()
        {
            // The list is rebuilt from scratch. If no IPv4 address exists, the combo stays empty
            // with no selection.
            _ipCombo.Items.Clear();
            foreach (string ip in NetworkHelper.GetLocalIPv4Addresses())
            {
                _ipCombo.Items.Add(ip);
            }

            if (_ipCombo.Items.Count > 0) { _ipCombo.SelectedIndex = 0; }
        }

        private Control CreateSummaryRow()
        {
            var table = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 0)
            };
            // Status lines take 44% of the width and the address book takes 56%.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var statusHolder = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 14, 0)
            };

            var statusList = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0)
            };
            statusList.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddStatusLine(statusList, 0, _folderStatus);
            AddStatusLine(statusList, 1, _firewallStatus);
            AddStatusLine(statusList, 2, _serverStatus);
            AddStatusLine(statusList, 3, _readyStatus);

            statusHolder.Controls.Add(statusList);
            statusHolder.Controls.Add(CreateSectionTitle("상태"));

            var bookHolder = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            var addressBook = CreateAddressBook();
            addressBook.Dock = DockStyle.Fill;
            var copyButton = CreateSecondaryButton("정보 복사", CopyAddressBook);
            copyButton.Dock = DockStyle.Bottom;
            copyButton.Height = DeviceRowHeight;
            // WinForms docks the most recently added control first. The Bottom-docked copy button
            // is added after the Fill address book, so the button claims its strip and the book
            // fills the rest.
            bookHolder.Controls.Add(addressBook);
            bookHolder.Controls.Add(copyButton);
            bookHolder.Controls.Add(CreateSectionTitle("Canon 복합기 주소록 설정"));

            table.Controls.Add(statusHolder, 0, 0);
            table.Controls.Add(bookHolder, 1, 0);
            return table;
        }

        private Panel CreateAddressBook()
        {
            var card = new Panel
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(12, 6, 12, 6),
                Margin = new Padding(0)
            };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6,
                BackColor = Color.White
            };
            // Field labels sit in a fixed 108-pixel column, and the values take the remaining
            // width.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            card.Controls.Add(grid);
            AddPair(grid, 0, "프로토콜", _protocolValue);
            AddPair(grid, 1, "호스트명", _hostValue);
            AddPair(grid, 2, "포트", _portValue);
            AddPair(grid, 3, "폴더 경로", _pathValue);
            AddPair(grid, 4, "사용자명", _userValue);
            AddPair(grid, 5, "비밀번호", _passwordValue);

            // These two values are set once when the card is built. Only the other four fields are
            // left blank here.
            _protocolValue.Text = "WebDAV";
            _pathValue.Text = "/scan";
            return card;
        }

        /// <summary>
        /// Clearing _busy and disabling the button block a second click while the await is running.
        /// Exceptions are caught here because an exception escaping an async void handler would be
        /// raised on the UI context.
        /// </summary>
        private async void OnServerButtonClick(object? sender, EventArgs e)
        {
            if (_busy || _isClosing) { return; }
            _busy = true;
            _serverButton.Enabled = false;

            try
            {
                // The button toggles the server based on its current state: a running server is
                // stopped and a stopped one is started with prompts allowed.
                if (_server.IsRunning)
                {
                    // ConfigureAwait(true) resumes on the UI thread, so the control updates that
                    // follow stay on the thread that owns them.
                    await StopServerAsync().ConfigureAwait(true);
                }
                else
                {
                    await StartServerAsync(interactive: true).ConfigureAwait(true);
                }
            }
            catch (Exception ex)
            {
                if (!_isClosing) { AppendLog($"오류: {ex.Message}"); }
            }
            finally
            {
                _busy = false;
                // The button is re-enabled only while the form is still alive, so a closing window
                // is never touched.
                if (!IsDisposed && !_isClosing) { _serverButton.Enabled = true; }
            }
        }

        private async Task StopServerAsync()
        {
            SetServerButton("중지하는 중...", Color.FromArgb(176, 58, 58));
            AppendLog("WebDAV 서버 중지");
            await SafeStopAsync().ConfigureAwait(true);
            // If the app started closing during the stop, the UI reset is skipped.
            if (_isClosing) { return; }

            _serverReady = false;
            UpdateStatus();
            ApplyStoppedUi(); // 설정 입력 잠금 해제
        }

        /// <summary>
        /// A failed stop is logged and not rethrown, so StopServerAsync still goes on to reset the
        /// UI to the stopped state.
        /// </summary>
        private async Task SafeStopAsync()
        {
            try { await _server.StopAsync().ConfigureAwait(true); }
            catch (Exception ex) { if (!_isClosing) { AppendLog($"오류: {ex.Message}"); } }
        }

        private void ApplyStoppedUi()
        {
            _serverReady = false;
            UpdateStatus();
            ApplyInputLock(false);
            SetServerButton("스캔 서버 시작", Color.FromArgb(16, 110, 190));
        }

        /// <summary>
        /// Checks run in this order: folder, port, user. The first failure sets the message and
        /// returns false, with settings left at ScanSettings.Default. A whitespace-only user passes
        /// because only an empty string is rejected, and the user and password are used untrimmed.
        /// </summary>
        private bool TryReadSettings(out ScanSettings settings, out string error)
        {
            settings = ScanSettings.Default;
            string folder = _folderBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder))
            {
                error = "스캔 저장 폴더를 입력하세요.";
                return false;
            }

            // "8080" passes, while "0", "70000" and "abc" all fail. Leading and trailing spaces
            // are trimmed before parsing.
            if (!int.TryParse(_portBox.Text.Trim(), out int port) || port < 1 || port > 65535)
            {
                error = "포트는 1부터 65535 사이의 숫자여야 합니다.";
                return false;
            }

            if (string.IsNullOrEmpty(_userBox.Text))
            {
                error = "사용자 ID를 입력하세요.";
                return false;
            }

            settings = new ScanSettings(port, folder, _userBox.Text, _passwordBox.Text, _httpsRadio.Checked);
            error = "";
            return true;
        }

        private void BrowseFolder(object? sender, EventArgs e)
        {
            try
            {
                // The dialog opens at the current folder only if that folder exists. Otherwise it
                // starts with no preset path.
                using var dialog = new FolderBrowserDialog
                {
                    Description = "스캔 파일을 저장할 폴더",
                    UseDescriptionForTitle = true,
                    SelectedPath = Directory.Exists(_folderBox.Text.Trim()) ? _folderBox.Text.Trim() : ""
                };
                // A cancelled dialog or a blank path leaves the folder box unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                {
                    _folderBox.Text = dialog.SelectedPath;
                }
            }
            catch (Exception ex) { AppendLog($"오류: 폴더를 선택하지 못했습니다. {ex.Message}"); }
        }

        private void CopyAddressBook(object? sender, EventArgs e)
        {
            try
            {
                string text = BuildAddressBookText(maskPassword: true);   // 클립보드에는 비밀번호 제외
                // Clipboard.SetText throws if the clipboard is busy or the text is empty. Such
                // errors are logged below.
                Clipboard.SetText(text);
                AppendLog("주소록 정보를 복사했습니다.");
            }
            catch (Exception ex)
            {
                AppendLog($"오류: 주소록 정보를 복사하지 못했습니다. {ex.Message}");
            }
        }

        private void OnModeChanged(object? sender, EventArgs e)
        {
            // Switching radios raises CheckedChanged on both buttons, and only the one that became
            // checked gets past this point. Updates are also ignored while _suspendModeEvents is
            // set.
            if (_suspendModeEvents) { return; }
            if (sender is not RadioButton button || !button.Checked) { return; }

            // Any custom port is replaced: 443 for HTTPS, 8080 otherwise.
            _portBox.Text = _httpsRadio.Checked
                ? "443"
                : "8080";
            RefreshPreview();
            UpdateStatus();
        }

        private void TogglePassword(object? sender, EventArgs e)
        {
            // The password box toggles between masked and plain text, and the button label shows
            // the action the next click will take.
            _passwordBox.UseSystemPasswordChar = !_passwordBox.UseSystemPasswordChar;
            _passwordButton.Text = _passwordBox.UseSystemPasswordChar ? "보기" : "숨기기";
        }

        private void OnFileSaved(string savedPath)
        {
            PostToUi(() =>
            {
                AppendLog($"파일 수신: {Path.GetFileName(savedPath)}");
                AppendLog($"저장 완료: {savedPath}");
            });
        }

        private void OnServerError(string message)
        {
            if (_isClosing) { return; }
            PostToUi(() => AppendLog($"오류: {message}"));
        }

        /// <summary>백그라운드 스레드 안전하게 UI 스레드에서 실행</summary>
        private void PostToUi(Action action)
        {
            // BeginInvoke needs a window handle, so actions posted before the handle exists or
            // after disposal are dropped. The inner IsDisposed check covers disposal between
            // posting and running. An InvalidOperationException from a handle destroyed in between
            // is ignored, and that action is lost.
            if (IsDisposed || !IsHandleCreated) { return; }
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed) { action(); }
                }));
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// True while any of the four install operations is still running. Exit and restart are
        /// refused during that time.
        /// </summary>
        private bool IsInstallBusy =>
            _oneClickBusy || _individualBusy || _canonBusy || _printerBusy;

        private string ServerProtocolName() => _httpsRadio.Checked ? "WebDAVs" : "WebDAV";

        private string ServerAddress()
        {
            int defaultPort = _httpsRadio.Checked ? 443 : 80;
            string port = _portBox.Text.Trim();
            if (port != defaultPort.ToString())
            {
                return $"{Scheme()}://{SelectedIp()}:{port}";
            }

            return $"{Scheme()}://{SelectedIp()}";
        }

        private void HideToTray()
        {
            Hide();
            // The tray balloon is shown once. The flag is saved, so later runs also skip it.
            if (_saved.TrayNoticeShown) { return; }
            _tray.ShowBalloon(
                "Cyvaza Canon Connect는 스캔 기능을 위해 백그라운드에서 계속 실행됩니다.\n트레이 아이콘을 더블클릭하면 다시 열 수 있습니다.",
                ToolTipIcon.Info);
            _saved.TrayNoticeShown = true;
            TrySaveSettings();
        }

        public void ShowMainWindow()
        {
            if (IsDisposed || _isClosing) { return; }
            _autoHideGeneration++;
            if (!Visible) { Show(); }
            if (WindowState == FormWindowState.Minimized) { WindowState = FormWindowState.Normal; }
            // Setting TopMost on and then off raises the window above others without leaving it
            // permanently on top.
            TopMost = true;
            TopMost = false;
            Activate();
            BringToFront();
        }

        private void RequestExit()
        {
            if (IsDisposed || _isClosing) { return; }
            _autoHideGeneration++;

            // An exit is refused while an install runs. The window is brought up so the message
            // box is seen.
            if (IsInstallBusy)
            {
                ShowMainWindow();
                MessageBox.Show(
                    this,
                    "설치가 진행 중입니다.\n완료된 뒤 프로그램을 종료해주세요.",
                    TrayController.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_features.ScanEnabled)
            {
                // This guard stops a second exit request from opening another confirmation while
                // the first one is still showing.
                if (_exitConfirmOpen) { return; }

                _exitConfirmOpen = true;
                bool confirmed;
                try
                {
                    confirmed = ConfirmExitStopsScan();
                }
                finally
                {
                    _exitConfirmOpen = false;
                }

                // Cancelling returns here. State is checked again because the form may have
                // started closing, or an install may have begun, while the modal dialog was open.
                if (!confirmed || IsDisposed || _isClosing) { return; }

                if (IsInstallBusy)
                {
                    ShowMainWindow();
                    MessageBox.Show(
                        this,
                        "설치가 진행 중입니다.\n완료된 뒤 프로그램을 종료해주세요.",
                        TrayController.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            // The exit flag is set before Close() is called.
            _exitRequested = true;
            AppendLog("프로그램 종료 요청");
            Close();
        }

        private static bool ConfirmExitStopsScan()
        {
            // Both buttons close the dialog. Cancel is the default, and AllowCancel makes Escape
            // or the close box return a result other than stopButton, so only an explicit Exit
            // gives true.
            var stopButton = new TaskDialogButton("종료", true);
            var cancelButton = new TaskDialogButton("취소", true);
            var page = new TaskDialogPage
            {
                Caption = "Print & Scan Connect 종료",
                Text = "프로그램을 종료하면 이 PC로 설정된\nCanon 복합기의 스캔이 작동하지 않습니다.\n\n정말 프로그램을 종료하시겠습니까?",
                Icon = TaskDialogIcon.Warning,
                Buttons = { stopButton, cancelButton },
                DefaultButton = cancelButton,
                AllowCancel = true
            };
            return TaskDialog.ShowDialog(page) == stopButton;
        }

        private void OpenScanFolder()
        {
            string folder = _folderBox.Text.Trim();
            try
            {
                // The folder is created if it is missing, and the call does nothing if it already
                // exists. An empty folder text makes it throw, and that error is logged below.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch (Exception ex) { AppendLog($"오류: 스캔 폴더를 열지 못했습니다. {ex.Message}"); }
        }

        /// <summary>트레이 메뉴에서 호출: 서버를 완전히 중지했다가 다시 시작</summary>
        private async Task RestartServerAsync(bool notify = true)
        {
            // The restart is refused while a start or stop is in progress, the app is closing, or
            // an install is running. The tray warning appears only when notify is true.
            if (_busy || _isClosing || IsInstallBusy)
            {
                AppendLog("다른 작업이 진행 중이라 스캔 서버를 다시 시작하지 않았습니다.");
                if (notify) { _tray.ShowBalloon("다른 작업이 진행 중입니다. 잠시 후 다시 시도해주세요.", ToolTipIcon.Warning); }
                return;
            }

            _busy = true;
            _serverButton.Enabled = false;
            // The action lock is refreshed so other actions see the busy state during the restart.
            UpdateActionLock();
            try
            {
                AppendLog("스캔 서버 다시 시작");
                // A stop happens only if the server is running. The start runs either way, without
                // prompts.
                if (_server.IsRunning) { await StopServerAsync().ConfigureAwait(true); }
                await StartServerAsync(interactive: false).ConfigureAwait(true);
            }
            catch (Exception ex) { if (!_isClosing) { AppendLog($"오류: {ex.Message}"); } }
            finally
            {
                _busy = false;
                if (!IsDisposed && !_isClosing)
                {
                    _serverButton.Enabled = true;
                    UpdateActionLock();
                }
            }

            // The outcome is shown only when notify is true. Success requires the server to be
            // running and marked ready, and its address is included in the balloon.
            if (_isClosing || !notify) { return; }
            if (_server.IsRunning && _serverReady)
            {
                _tray.ShowBalloon($"스캔 서버를 다시 시작했습니다.\n{ServerAddress()}", ToolTipIcon.Info);
            }
            else
            {
                _tray.ShowBalloon("스캔 서버를 시작하지 못했습니다. 프로그램을 열어 로그를 확인해주세요.", ToolTipIcon.Warning);
            }
        }

        /// <summary>Windows 자동 시작 시: 창을 띄우지 않고 트레이에서 조용히 서버만 시작한다.</summary>
        public void StartInBackground() => _ = RunBackgroundStartupAsync();

        private async Task RunBackgroundStartupAsync()
        {
            AppendLog("Windows 자동 시작");

            // Without a saved configuration nothing starts. The user is pointed to the tray icon
            // to finish setup.
            if (!_saved.ServerConfigured)
            {
                AppendLog("저장된 스캔 서버 설정이 없어 서버를 시작하지 않습니다. 프로그램을 열어 원클릭 설치를 진행해주세요.");
                _tray.ShowBalloon("스캔 서버 설정이 없습니다. 트레이 아이콘을 더블클릭해 설치를 진행해주세요.", ToolTipIcon.Warning);
                return;
            }

            // The saved password must decrypt before any start is tried. The decrypted value
            // itself is thrown away here.
            if (!AppSettingsStore.TryUnprotect(_saved.ProtectedPassword, out _))
            {
                AppendLog("저장된 WebDAV 비밀번호를 복호화하지 못해 서버를 시작하지 않습니다. 프로그램을 열어 스캔 서버를 다시 시작해주세요.");
                _tray.ShowBalloon("스캔 서버를 시작하지 못했습니다. 프로그램을 열어 설정을 확인해주세요.", ToolTipIcon.Warning);
                return;
            }

            bool waiting = false;
            // This polls every 5 seconds until any local IPv4 address exists, such as after a slow
            // network connection at login. The wait message is logged only once, and the loop ends
            // if the form is disposed or closing.
            while (NetworkHelper.GetLocalIPv4Addresses().Count == 0)
            {
                if (!waiting) { AppendLog("네트워크 연결 대기 중..."); }
                waiting = true;
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (IsDisposed || _isClosing) { return; }
            }

            // Addresses are loaded first because the saved IP choice and the IP-change notice both
            // depend on the refilled combo.
            LoadNetwork();
            ApplySavedNetworkSelection();
            AppendLog($"PC IP 확인: {SelectedIp()}");
            LogPcIpChange();
            UpdateIpChangeNotice();

            // If another operation already holds _busy, the automatic start is skipped without a
            // message.
            if (_busy) { return; }
            AppendLog($"{ServerProtocolName()} 서버 자동 시작");
            _busy = true;
            _serverButton.Enabled = false;
            try
            {
                await StartServerAsync(interactive: false).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                if (!_isClosing) { AppendLog($"오류: {ex.Message}"); }
            }
            finally
            {
                _busy = false;
                if (!IsDisposed && !_isClosing) { _serverButton.Enabled = true; }
            }

            if (_isClosing) { return; }
            if (_server.IsRunning && _serverReady)
            {
                // A running, ready server still gets a warning when the firewall step did not
                // complete.
                AppendLog(_firewallReady
                    ? "스캔 서버 준비 완료"
                    : "⚠ 스캔 서버는 실행 중이지만 Windows 방화벽 준비가 완료되지 않았습니다. 복합기에서 이 PC로 연결되지 않을 수 있습니다.");
            }
            else
            {
                _tray.ShowBalloon("스캔 서버를 시작하지 못했습니다. 프로그램을 열어 로그를 확인해주세요.", ToolTipIcon.Warning);
            }

            // The IP-change balloon follows the server result. It is shown as information only for
            // AutoUpdateChecking and as a warning for every other kind.
            string? balloon = _ipNotice.Balloon;
            if (balloon is not null)
            {
                _tray.ShowBalloon(
                    balloon,
                    _ipNotice.Kind == PcIpChangeNoticeKind.AutoUpdateChecking ? ToolTipIcon.Info : ToolTipIcon.Warning);
            }
        }

        /// <summary>주기적 서버 상태 확인: 실행 중으로 기록된 서버가 응답하지 않을 때 자동 재시작 안내(알림)</summary>
        private async void OnHealthTimerTick(object? sender, EventArgs e)
        {
            // Checks run only after the server has been marked ready, never overlap each other,
            // and pause during start, stop or closing.
            if (_healthChecking || _busy || _isClosing || !_serverReady) { return; }
            _healthChecking = true;
            try
            {
                bool healthy = _server.IsRunning
                               && int.TryParse(_portBox.Text.Trim(), out int port)
                               && await TcpPrinterPortService.CanConnectAsync("127.0.0.1", port, TimeSpan.FromSeconds(2), CancellationToken.None);
                if (healthy) { _healthFailures = 0; return; }
                // It takes two failures in a row to mark the server down: the first failure sets
                // the count to 1 and returns, and the second reaches 2. State is checked again
                // because it can change during the awaited connection attempt. Once _serverReady
                // is false, the first check above stops further ticks.
                if (++_healthFailures < 2 || !_serverReady || _busy || _isClosing) { return; }
                _serverReady = false;
                AppendLog("✕ 스캔 서버가 응답하지 않습니다. 트레이 메뉴의 [스캔 서버 다시 시작]을 눌러주세요.");
                UpdateStatus();
                _tray.ShowBalloon("스캔 서버가 중지되었습니다. 트레이 메뉴의 [스캔 서버 다시 시작]을 눌러주세요.", ToolTipIcon.Warning);
            }
            catch (Exception ex) { AppendLog($"참고: 스캔 서버 상태 확인 실패 - {ex.Message}"); }
            finally { _healthChecking = false; }
        }

        /// <summary>바탕화면 스캔 폴더 바로가기 보장 (서버가 시작될 때마다 확인)</summary>
        private void EnsureDesktopShortcut(string folder)
        {
            try
            {
                // A result of Created or AlreadyExists is logged as success. Any other result is
                // taken to mean a shortcut already exists pointing elsewhere, and it is left as it
                // is.
                switch (DesktopShortcutService.Ensure(folder, out string? existingTarget))
                {
                    case DesktopShortcutResult.Created:
                        AppendLog("✓ 바탕화면 스캔폴더 바로가기 생성");
                        break;
                    case DesktopShortcutResult.AlreadyExists:
                        AppendLog("✓ 바탕화면 스캔폴더 바로가기 확인 (이미 있음)");
                        break;
                    default:
                        AppendLog($"참고: 바탕화면에 '스캔폴더' 바로가기가 이미 있으며 다른 위치({existingTarget})를 가리킵니다. 기존 바로가기는 변경하지 않았습니다.");
                        break;
                }
            }
            catch (Exception ex)
            {
                AppendLog($"참고: 바탕화면 바로가기를 만들지 못했습니다. {ex.Message}");
            }
        }

        /// <summary>서버 설정을 로컬 저장. 비밀번호는 DPAPI로 암호화하여 저장.</summary>
        private void SaveServerSettings(ScanSettings settings)
        {
            try
            {
                // Fields are written into _saved one at a time. If encryption or adapter lookup
                // throws, the earlier fields are already changed in memory but nothing is written
                // to disk, because of the return.
                _saved.ServerConfigured = true;
                _saved.Folder = settings.Folder;
                _saved.UseHttps = settings.UseHttps;
                _saved.Port = settings.Port;
                _saved.User = settings.User;
                _saved.ProtectedPassword = AppSettingsStore.Protect(settings.Password);
                _saved.PcIp = SelectedIp();
                // A failed adapter lookup keeps the adapter ID stored earlier and does not clear
                // it.
                _saved.AdapterId = NetworkAdapterLocator.FindAdapterId(_saved.PcIp) ?? _saved.AdapterId;
                _saved.CreateDesktopShortcut = _desktopShortcutCheck.Checked;
                _saved.AutoStart = _autoStartCheck.Checked;
            }
            catch (Exception ex) { AppendLog($"참고: 스캔 서버 설정을 저장하지 못했습니다. {ex.Message}"); return; }
            TrySaveSettings();
        }

        private void TrySaveSettings()
        {
            try
            {
                // Save errors are logged and never passed to the caller.
                AppSettingsStore.Save(_saved);
            }
            catch (Exception ex) { AppendLog($"참고: 설정 파일을 저장하지 못했습니다. {ex.Message}"); }
        }

        /// <summary>Windows 로그인 시 자동 시작 등록/삭제 (작업 스케줄러)</summary>
        private async Task ApplyAutoStartAsync()
        {
            string? exePath = Environment.ProcessPath;
            // With no known process path, auto-start is left unchanged and nothing is logged.
            if (string.IsNullOrEmpty(exePath)) { return; }
            try
            {
                if (_autoStartCheck.Checked)
                {
                    // The result of ensuring the task picks the log line. Any value other than
                    // Created or Updated is reported as no change.
                    var result = await AutoStartService.EnsureAsync(exePath, CancellationToken.None);
                    string text = result switch
                    {
                        AutoStartChange.Created => "✓ Windows 로그인 시 자동 실행 등록 (작업 스케줄러: ValvoVia)",
                        AutoStartChange.Updated => "✓ Windows 자동 실행 작업 갱신 (작업 스케줄러: ValvoVia)",
                        _ => "✓ Windows 자동 실행 확인 (변경 없음)"
                    };
                    AppendLog(text);
                }
                else
                {
                    var result = await AutoStartService.RemoveAsync(CancellationToken.None);
                    // Removing the task logs only when a task was actually deleted.
                    if (result == AutoStartChange.Removed) { AppendLog("Windows 자동 실행 작업을 삭제했습니다."); }
                }
            }
            catch (Exception ex) { AppendLog($"참고: {ex.Message}"); }
        }

        /// <summary>
        /// 주소록 등록 결과를 로컬 설정에 기록하고, 등록 시점의 PC IP를 별도 보관한다.
        /// </summary>
        private void RecordAddressBookRegistration(AddressBookRegistrationRecord record)
        {
            // The registered IP and the record are stored before saving, so UpdateIpChangeNotice
            // works from the new values.
            _saved.RegisteredPcIp = record.RegisteredPcIp;
            _saved.UpsertRegistration(record);
            TrySaveSettings();
            UpdateIpChangeNotice();
        }
    }
}
