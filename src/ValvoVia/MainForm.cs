/*
 * Declares the form's state and constructor, and keeps copier address-book scan entries pointing
 * at this PC when its IP changes. PcIpChangeMonitor raises ConfirmedChanged, and OnScanIpConfirmed
 * asks AddressBookIpChangePlanner for a plan, logs it and persists changed pending entries.
 * VerifyPendingAddressBookUpdatesAsync waits for other work, verifies entries, then updates them;
 * each result is written back through ApplyPendingAddressBookResult. AfterAddressBookAutoUpdate
 * reports through the tray and either replans or schedules a retry. During updates,
 * CheckScanServerForAutoUpdateAsync may regenerate the HTTPS certificate and restart the server.
 * Flags such as _ipVerifyQueued and _ipRetryScheduled keep runs from overlapping.
 */
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.Win32;
using ValvoVia.Automation;
using ValvoVia.Services;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    private CanonRemoteUiBrowser _canonBrowser = null!;
    private bool _canonBusy;
    private bool _printerBusy;
    private const string DefaultCanonAdminPassword = "7654321";
    private const string DefaultPrinterName = "캐논 컬러복사기";
    private bool _updatingChecks;
    private bool _multiSelectMode;
    private string _printerNameBeforeMulti = null!;
    private string _activeCopierModel = null!;
    private RowStyle _batchProgressRow = null!;
    private const bool ShowDevelopmentModes = false;
    private bool _discovering;
    private bool _oneClickBusy;
    private bool _applyingDevice;
    private bool _settingPrinterName;
    private bool _printerNameEdited;
    private bool _settingAddressBookName;
    private bool _addressBookNameEdited;
    private int _probeVersion;
    private CancellationTokenSource? _startCts;
    private bool _isClosing;
    private bool _allowClose;
    private bool _busy;
    private bool _suspendModeEvents;
    private bool _folderReady;
    private bool _firewallReady;
    private bool _serverReady;
    private int _autoHideGeneration;
    private int _warningLogCount;
    private readonly AppSettings _saved;
    private readonly bool _startedInBackground;
    private readonly TrayController _tray;
    private readonly WebDavServer _server = new();
    private bool _individualBusy;
    private RowStyle _ipChangeRow = null!;
    private RowStyle _cardRow = null!;
    private int _healthFailures;
    private bool _healthChecking;
    private bool _exitRequested;
    private bool _exitConfirmOpen;
    private bool _shownOnce;
    private string _previousPcIp = null!;
    private PcIpChangeMonitor? _ipMonitor;
    /// <summary>
    /// Read-only view of the most recent plan from OnScanIpConfirmed, for other code in the
    /// assembly.
    /// </summary>
    internal AddressBookIpChangePlan? LastIpChangePlan => _lastIpChangePlan;
    private AddressBookIpChangePlan? _lastIpChangePlan;
    private PendingAddressBookVerifier? _ipVerifier;
    private PendingAddressBookUpdater? _ipUpdater;
    private bool _ipRetryScheduled;
    private bool _ipVerifyQueued;
    private bool _ipVerifyBusy;
    private CancellationTokenSource? _ipVerifyCts;
    private ScanServerCertificateRefresher? _certificateRefresher;
    private bool _certificateIpChanged;
    /// <summary>
    /// Settings of the server that is running now; the certificate refresh restarts the server with
    /// exactly these.
    /// </summary>
    private ScanSettings? _runningSettings;

    private const string OneClickButtonText = "원클릭 설치\n프린터·스캔 한번에";
    private const string CopyrightSuffix = "   |   © 2026 예시오피스. All rights reserved.";
    private const int DeviceRowHeight = 32;
    private const int MaxVisibleDeviceRows = 2;
    private const int CardSelectedCaptionHeight = 26;
    private const string MultiPrinterNameText = "장비별 자동 지정 (모델명 기준)";

    private readonly ComboBox _ipCombo = new();
    private readonly TextBox _folderBox = new();
    private readonly TextBox _portBox = new();
    private readonly TextBox _userBox = new();
    private readonly TextBox _passwordBox = new();
    private readonly TextBox _logBox = new();
    private readonly Button _serverButton = new();
    private readonly Button _passwordButton = new();
    private readonly Button _browseButton = new();
    private readonly RadioButton _httpsRadio = new();
    private readonly RadioButton _httpRadio = new();
    private readonly Label _folderStatus = new();
    private readonly Label _firewallStatus = new();
    private readonly Label _serverStatus = new();
    private readonly Label _readyStatus = new();
    private readonly Label _protocolValue = new();
    private readonly Label _hostValue = new();
    private readonly Label _portValue = new();
    private readonly Label _pathValue = new();
    private readonly Label _userValue = new();
    private readonly Label _passwordValue = new();
    private readonly TextBox _canonIpBox = new();
    private readonly TextBox _canonAdminBox = new();
    private readonly TextBox _canonAdminPasswordBox = new();
    private readonly Button _canonAdminPasswordButton = new();
    private readonly TextBox _canonNameBox = new();
    private readonly TextBox _canonSlotBox = new();
    private readonly Button _canonRegisterButton = new();
    private readonly Button _canonDiagnosticsButton = new();
    private readonly Button _diagnosticsUploadButton = new();
    private readonly TextBox _printerNameBox = new();
    private readonly TextBox _printerDriverBox = new();
    private readonly Button _discoverButton = new();
    private readonly List<DeviceRow> _deviceRows = new();
    private readonly Panel _deviceListPanel = new();
    private readonly CheckBox _selectAllCheck = new();
    private readonly Label _selectedCountLabel = new();
    private readonly Label _batchProgress = new();
    private IReadOnlyList<BatchDeviceResult> _lastBatchResults = Array.Empty<BatchDeviceResult>();
    private readonly Label _deviceStatus = new();
    private readonly CheckBox _installPrinterCheck = new();
    private readonly CheckBox _setDefaultPrinterCheck = new();
    private readonly CheckBox _installScanCheck = new();
    private readonly Button _oneClickButton = new();
    private readonly Label _basicStatus = new();
    private readonly Button _advancedToggle = new();
    private readonly TableLayoutPanel _advancedTable = new();
    private readonly RadioButton _scanWebDavRadio = new();
    private readonly RadioButton _scanFtpRadio = new();
    private readonly System.Windows.Forms.Timer _ipProbeTimer = new() { Interval = 700 };
    private string _printerNameAutoBase = DefaultPrinterName;
    private readonly Panel _body = new();
    private readonly TableLayoutPanel _formTable = new();
    private readonly Icon _appIcon = TrayController.CreateAppIcon();
    private readonly CheckBox _desktopShortcutCheck = new();
    private readonly CheckBox _autoStartCheck = new();
    private readonly CheckBox _autoIpUpdateCheck = new();
    private readonly Label _ipChangeNotice = new();
    private PcIpChangeNotice _ipNotice = PcIpChangeNotice.None;
    private readonly Label _pcInfoLabel = new();
    private readonly Label _cardTitle = new();
    private readonly Label _cardModel = new();
    private readonly Label _cardDetail = new();
    private readonly TableLayoutPanel _cardTable = new();
    private readonly Label _cardCount = new();
    private readonly Label _selectGuide = new();
    private readonly TableLayoutPanel _selectPanel = new();
    private readonly Label _selectedCaption = new();
    private readonly Label _serverAddressLabel = new();
    private readonly Button _serverOnlyButton = new();
    private readonly Button _printerOnlyButton = new();
    private readonly Button _scanOnlyButton = new();
    private readonly System.Windows.Forms.Timer _healthTimer = new() { Interval = 15000 };
    private readonly Label _versionLabel = new();
    /// <summary>
    /// Edition flags are loaded once at construction and decide which rows and buttons
    /// BuildBasicSection shows.
    /// </summary>
    private readonly InstallFeatures _features = InstallFeatures.Load();

    /// <summary>
    /// Order matters: the tray exists before BuildUi, and ApplySavedNetworkSelection runs after
    /// BuildUi has filled the IP combo. The IP monitor starts last, so its events find a finished
    /// UI.
    /// </summary>
    public MainForm(
        ScanSettings initial,
        AppSettings saved,
        bool startedInBackground,
        IReadOnlyList<string> startupNotes)
    {
        _saved = saved;
        _startedInBackground = startedInBackground;
        Font = new Font("Malgun Gothic", 9.75f);
        AutoScaleMode = AutoScaleMode.Font;
        Text = "Print & Scan Connect";
        Icon = _appIcon;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 900);
        MinimumSize = new Size(720, 700);
        BackColor = Color.FromArgb(244, 247, 251);

        _tray = new TrayController(_appIcon);
        _tray.OpenRequested += (_, _) => ShowMainWindow();
        _tray.OpenFolderRequested += (_, _) => OpenScanFolder();
        // Restart requests from the tray run the async restart with notification enabled.
        _tray.RestartRequested += async (_, _) => await RestartServerAsync(notify: true);
        _tray.ExitRequested += (_, _) => RequestExit();

        BuildUi(initial);
        ApplySavedNetworkSelection();

        // 서버 상태는 전용 스레드가 아니라 UI 타이머로 확인합니다.
        _healthTimer.Tick += OnHealthTimerTick;
        _healthTimer.Start();

        _server.FileSaved += OnFileSaved;
        _server.ErrorOccurred += OnServerError;

        FormClosing += OnFormClosingAsync;
        // The table width is re-fitted on every show. Device discovery runs only on the first
        // show, and only if at least one IPv4 address was found.
        Shown += (_, _) =>
        {
            FitFormTable();
            if (_shownOnce) return;
            _shownOnce = true;
            if (_ipCombo.Items.Count == 0)
            {
                AppendLog("사용 가능한 IPv4를 찾지 못했습니다.");
                return;
            }

            DiscoverDevicesAsync(false);
        };
        // A background start skips the startup log line and the PC IP change log; startup notes
        // are always logged.
        if (!startedInBackground)
        {
            AppendLog("프로그램이 시작되었습니다.");
        }

        foreach (var note in startupNotes)
        {
            AppendLog("참고: " + note);
        }

        if (!startedInBackground)
        {
            LogPcIpChange();
        }

        UpdateIpChangeNotice();
        UpdateStatus();

        // IP가 바뀌면 복합기 주소록의 스캔 주소도 따라가도록 감시합니다(켜져 있을 때).
        StartPcIpMonitor();
    }

    /// <summary>
    /// The callback reads the saved PC IP and adapter on each call, so later changes to the
    /// selection are seen. A failure to start is only logged, and the form still opens.
    /// </summary>
    private void StartPcIpMonitor()
    {
        try
        {
            // 사전 네트워크 선택(자동 시작의 마지막 선택 유지)이 있으면 그 어댑터로 추적합니다.
            _ipMonitor = new PcIpChangeMonitor(() => (_saved.PcIp, _saved.AdapterId), AppendLog);
            _ipMonitor.ConfirmedChanged += OnScanIpConfirmed;
            _ipMonitor.Start();
        }
        catch (Exception ex)
        {
            AppendLog("[NETWORK] PC IP 변경 감시를 시작하지 못했습니다: " + ex.Message);
        }
    }

    private void OnScanIpConfirmed(ScanNetworkInfo current, string? previousIp)
    {
        // The handler can fire after closing has begun, so it returns early then.
        if (_isClosing || IsDisposed) return;

        // 시작하자마다(등록 기록이 없을 때) "변경 감지"라고 보지 않습니다.
        var registrations = _saved.AddressBookRegistrations ?? [];
        // Without any recorded registrations there is nothing to update; a note is logged only
        // when a previous IP is known.
        if (registrations.Count == 0)
        {
            if (previousIp != null)
            {
                AppendLog($"[NETWORK] PC IP 변경 확인 ({previousIp} → {current.Ip}) - 등록된 주소록 기록 없음");
            }
            return;
        }

        var pending = _saved.PendingAddressBookUpdates ?? [];
        // The plan combines the registrations, the existing pending list and the current network.
        // It is kept so LastIpChangePlan can expose it.
        var plan = AddressBookIpChangePlanner.Plan(registrations, pending, current, DateTimeOffset.Now);
        _lastIpChangePlan = plan;

        if (plan.ChangedRecords == 0)
        {
            if (plan.Removed > 0)
            {
                // IP 변경 감지 이후 사용자가 기존 IP로 되돌린 경우입니다.
                // 아직 복합기에 적용 가능한 새 IP로 오판하지 않도록 대기 목록을 정리합니다.
                AppendLog($"[NETWORK] PC IP가 등록 당시({current.Ip})와 같아 대기 중이던 자동수정 후보 {plan.Removed}건을 정리했습니다.");
            }
            else if (previousIp != null)
            {
                AppendLog("[NETWORK] PC IP 변경 확인 - 수정할 주소록 없음");
            }
        }
        else
        {
            // A prefix length of 0 is shown as an unknown subnet instead of "/0".
            var subnet = current.PrefixLength > 0 ? $"/{current.PrefixLength}" : "서브넷 확인 불가";
            AppendLog($"[NETWORK] PC IP 변경 감지: {string.Join(", ", plan.OldPcIps)} → {current.Ip} (주소록 등록 당시 대비, {subnet}, 어댑터: {current.AdapterName})");

            if (plan.Pending.Count > 0)
            {
                AppendLog($"[NETWORK] 주소록 자동수정 후보 {plan.Pending.Count}대 발견");
                foreach (var p in plan.Pending)
                {
                    AppendLog($"[NETWORK] {p.Model ?? "Canon (모델 미확인)"} / {p.CopierIp} / {p.Slot} / {p.AddressBookName}  ({p.OldUrl} → {p.NewUrl})");
                }
            }
            else
            {
                AppendLog("[NETWORK] PC IP 변경 확인 - 수정할 주소록 없음");
            }

            if (plan.Held.Count > 0)
            {
                AppendLog("[NETWORK] 네트워크 환경 변경 - 기존 복합기 자동수정 보류");
                foreach (var held in plan.Held)
                {
                    AppendLog($"[NETWORK] {held.Model ?? "Canon (모델 미확인)"} / {held.CopierIp} / {held.Slot} / {held.AddressBookName} - {held.Reason}");
                }
            }

            foreach (var review in plan.NeedsReview)
            {
                AppendLog($"[NETWORK] {review.Model ?? "Canon (모델 미확인)"} / {review.CopierIp} / {review.Slot} / {review.AddressBookName} - 이전 자동수정 실패로 확인 필요 (자동으로 다시 시도하지 않음): {review.Reason}");
            }

            // Added of 0 with changed records means every candidate was already pending from an
            // earlier detection.
            if (plan.Added == 0)
            {
                AppendLog("[NETWORK] 이미 감지된 변경입니다 - 같은 후보를 다시 추가하지 않았습니다.");
            }
        }

        // Settings are written only when the planner actually added or removed pending entries.
        if (plan.Added > 0 || plan.Removed > 0)
        {
            _saved.PendingAddressBookUpdates = plan.Updates;
            TrySaveSettings();
        }

        // 검증 대기(Unverified) 후보도 자동수정 대상이므로 어느 쪽이든 검증을 시작합니다.
        if (plan.Pending.Any(i => PendingAddressBookVerifier.NeedsVerification(i) || PendingAddressBookUpdater.WhyNotEligible(i) == null))
        {
            // Fire-and-forget: the discard drops the Task, and the method handles its own errors
            // and logging.
            _ = VerifyPendingAddressBookUpdatesAsync();
        }
    }

    /// <summary>
    /// At most one run at a time: the queued flag covers the waiting phase, and the IsRunning
    /// checks cover a verifier or updater already working.
    /// </summary>
    private async Task VerifyPendingAddressBookUpdatesAsync()
    {
        if (_ipVerifyQueued || (_ipVerifier?.IsRunning ?? false) || (_ipUpdater?.IsRunning ?? false))
        {
            AppendLog("[NETWORK] 주소록 검증·자동수정이 이미 예정·진행 중입니다 - 중복 실행하지 않습니다.");
            return;
        }
        _ipVerifyQueued = true;

        AddressBookUpdateRunSummary? summary = null;
        try
        {
            var waited = TimeSpan.Zero;
            // Polls every 5 seconds while any other action is busy. The log note is written only
            // on the first wait, and the run is skipped once IpVerifyWaitLimit has elapsed.
            while (AnyActionBusy)
            {
                if (waited == TimeSpan.Zero)
                {
                    AppendLog("[NETWORK] 다른 작업이 진행 중이라 끝난 뒤 주소록 검증을 시작합니다.");
                }

                if (waited >= IpVerifyWaitLimit)
                {
                    AppendLog("[NETWORK] 다른 작업이 오래 진행되어 이번에는 검증하지 않습니다. 다음 PC IP 확인 때 다시 검증합니다.");
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(5));
                waited += TimeSpan.FromSeconds(5);
                // Checked after each delay because the form may have closed while this was
                // waiting.
                if (_isClosing || IsDisposed)
                {
                    return;
                }
            }

            // The verifier and updater are created on first use and reused. Their delegates read
            // credentials, settings and network at call time rather than capturing them now.
            _ipVerifier ??= new PendingAddressBookVerifier(
                (ip, ct) => CanonDeviceDiscovery.IdentifyAsync(ip, ct),
                async (ip, credentials, ct) => await CanonAddressBookReader.ReadOneTouchListAsync(ip, credentials, AppendLog, ct),
                CurrentCanonAdminCredentials,
                AppendLog);

            _ipUpdater ??= new PendingAddressBookUpdater(
                () => _saved.EnableAutomaticAddressBookIpUpdate,
                () => ScanNetworkLocator.Resolve(_saved.PcIp, _saved.AdapterId),
                (ip, ct) => CanonDeviceDiscovery.IdentifyAsync(ip, ct),
                // 스캔 서버 쪽 점검도 취소·종료 요청이 전파되도록 같은 토큰을 넘깁니다.
                CheckScanServerForAutoUpdateAsync,
                CanonAddressBookEditSelectors.IsReady,
                async (ip, credentials, ct) => await CanonAddressBookEditSession.OpenAsync(ip, credentials, AppendLog, ct),
                CurrentCanonAdminCredentials,
                AppendLog);

            _ipVerifyBusy = true;
            UpdateActionLock();
            // Each run gets a fresh token source, and the finally block disposes it.
            _ipVerifyCts = new CancellationTokenSource();
            // 수정하기 전에 검증을 끝냅니다.
            await _ipVerifier.VerifyAllAsync(
                (_saved.PendingAddressBookUpdates ?? []).ToList(),
                (before, after) => ApplyPendingAddressBookResult(before, after, "[NETWORK] 등록 기록을 현재 PC IP 기준으로 갱신했습니다. (복합기 주소록은 이미 새 주소였음)"),
                _ipVerifyCts.Token);

            // Reset before updating; CheckScanServerForAutoUpdateAsync sets it during this run.
            _certificateIpChanged = false;
            summary = await _ipUpdater.UpdateAllAsync(
                // 검증을 거쳐 갱신된 목록을 다시 읽습니다.
                (_saved.PendingAddressBookUpdates ?? []).ToList(),
                (before, after) => ApplyPendingAddressBookResult(before, after, "[NETWORK] 복합기에서 새 주소를 확인한 뒤 등록 기록을 새 PC IP로 갱신했습니다."),
                _ipVerifyCts.Token);

            if (_certificateIpChanged && !summary.IpChanged)
            {
                // 인증서 재생성·재시작은 PC IP가 바뀔 때만 일어나므로 연결을 다시 확인합니다.
                summary = summary with { IpChanged = true, RetryLater = false };
            }
        }
        catch (OperationCanceledException)
        {
            if (!_isClosing)
            {
                AppendLog("[NETWORK] 주소록 검증·자동수정이 취소되었습니다.");
            }
        }
        catch (Exception ex)
        {
            AppendLog("[NETWORK] 주소록 검증·자동수정 중 오류: " + ex.Message);
        }
        finally
        {
            // The flags are cleared in finally, before AfterAddressBookAutoUpdate runs below. That
            // call can start another run through OnScanIpConfirmed, and the still-set queued flag
            // would otherwise reject it.
            _ipVerifyQueued = false;
            _ipVerifyBusy = false;
            _ipVerifyCts?.Dispose();
            _ipVerifyCts = null;
            if (!IsDisposed && !_isClosing)
            {
                UpdateActionLock();
            }
        }

        if (summary != null && !_isClosing && !IsDisposed)
        {
            AfterAddressBookAutoUpdate(summary);
        }
    }

    /// <summary>
    /// Failures take priority in the balloon: one failure is named, several are counted, and
    /// successes become a prefix. For example, 2 updated and 1 failed gives a note of 2 completed,
    /// followed by that copier's name.
    /// </summary>
    private void AfterAddressBookAutoUpdate(AddressBookUpdateRunSummary summary)
    {
        if (summary.Failed.Count > 0)
        {
            var failedTitle = summary.Failed.Count == 1 ? summary.Failed[0] : $"Canon 복합기 {summary.Failed.Count}대";
            var updatedNote = summary.Updated.Count > 0 ? $"(자동 수정 완료 {summary.Updated.Count}대)\n" : "";
            _tray.ShowBalloon(updatedNote + failedTitle + " 스캔 주소 자동수정에 실패했습니다.\nCyvaza Canon Connect에서 확인해주세요.", ToolTipIcon.Warning);
        }
        else if (summary.Updated.Count == 1)
        {
            _tray.ShowBalloon("PC IP 변경으로 " + summary.Updated[0] + "의 스캔 주소를 자동 수정했습니다.", ToolTipIcon.Info);
        }
        else if (summary.Updated.Count > 1)
        {
            _tray.ShowBalloon($"PC IP 변경에 따라 Canon 복합기 {summary.Updated.Count}대의 스캔 주소를 자동 수정했습니다.", ToolTipIcon.Info);
        }

        if (summary.IpChanged)
        {
            // PC IP가 또 바뀌었을 수 있으니, 최신 IP로 복합기 연결을 다시 확인합니다.
            var confirmed = _ipMonitor?.Confirmed;
            // Replans only when the IP resolved now still equals the monitor's confirmed IP.
            // Passing null as the previous IP keeps the "no registrations" note out of the log.
            if (confirmed != null)
            {
                var now = ScanNetworkLocator.Resolve(_saved.PcIp, _saved.AdapterId);
                if (now?.Ip == confirmed.Ip)
                {
                    OnScanIpConfirmed(confirmed, null);
                }
            }
        }
        else if (summary.RetryLater)
        {
            ScheduleAddressBookRetry();
        }
    }

    /// <summary>
    /// async void with a single-timer guard: a second call while a delay is pending returns
    /// immediately. The flag is cleared in finally before the checks, so a later failure can
    /// schedule again.
    /// </summary>
    private async void ScheduleAddressBookRetry()
    {
        if (_ipRetryScheduled) return;

        _ipRetryScheduled = true;
        try
        {
            await Task.Delay(PendingAddressBookUpdater.RetryInterval);
        }
        finally
        {
            _ipRetryScheduled = false;
        }

        if (_isClosing || IsDisposed)
        {
            return;
        }

        // After the delay, a new run starts only if at least one pending entry is eligible now.
        if ((_saved.PendingAddressBookUpdates ?? []).Any(i => PendingAddressBookUpdater.WhyNotEligible(i) == null))
        {
            _ = VerifyPendingAddressBookUpdatesAsync();
        }
    }

    /// <summary>
    /// The updater calls this before touching a copier. It returns null when the server is ready
    /// for newUrl, or a reason to skip. The scheme comes from _saved.UseHttps and the port from the
    /// port box text.
    /// </summary>
    private async Task<string?> CheckScanServerForAutoUpdateAsync(string newIp, string newUrl, CancellationToken ct)
    {
        if (!_server.IsRunning || !_serverReady)
        {
            return "스캔 서버가 실행 중이 아닙니다.";
        }

        // 실행 중인 서버의 실제 설정(포트/HTTPS)과 새 주소를 비교합니다.
        if (!int.TryParse(_portBox.Text.Trim(), out var port))
        {
            return "스캔 서버 포트를 확인할 수 없습니다.";
        }

        if (!Uri.TryCreate(newUrl, UriKind.Absolute, out var newUri))
        {
            return "새 주소를 해석할 수 없습니다.";
        }

        var expectedScheme = _saved.UseHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
        if (newUri.Scheme != expectedScheme || newUri.Port != port)
        {
            return $"주소록 주소({newUri.Scheme}, 포트 {newUri.Port})가 현재 스캔 서버({expectedScheme}, 포트 {port})와 다릅니다.";
        }

        // Created on first use with the probe, a resolver for the current PC IP and the
        // certificate refresh method that restarts the server.
        _certificateRefresher ??= new ScanServerCertificateRefresher(
            ScanServerProbe.ProbeAsync,
            () => ScanNetworkLocator.Resolve(_saved.PcIp, _saved.AdapterId)?.Ip,
            RefreshHttpsCertificateForCurrentIpAsync,
            AppendLog);

        var result = await _certificateRefresher.EnsureReadyAsync(newIp, port, _saved.UseHttps, ct);
        // Copied out after every call; VerifyPendingAddressBookUpdatesAsync reads it once the
        // update run ends.
        _certificateIpChanged = _certificateRefresher.LastIpChanged;
        return result;
    }
}
