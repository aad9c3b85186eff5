/*
 * UI helper members of the main form. They turn address-book registration outcomes into log lines
 * and a saved record, and restore and track the PC IP selection. They also refresh the status
 * labels, preview and tray from shared form state such as _serverReady, _firewallReady, _saved and
 * _ipNotice. Status and notice refreshes end in UpdateTray, so the tray follows the same readiness
 * flags as the labels. The static builders grow TableLayoutPanel grids one row at a time and apply
 * the shared label and button styling, and AppendLog lets background work log by marshalling onto
 * the UI thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Windows.Forms;
using ValvoVia.Models;
using ValvoVia.Services;
using ValvoVia.Automation;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    private static readonly TimeSpan AutoHideDelay = TimeSpan.FromMilliseconds(2000);

    /// <summary>
    /// Idle colour for the basic status line when the server is not ready.
    /// </summary>
    private static readonly Color CardGray = Color.FromArgb(100, 110, 124);

    /// <summary>
    /// Used both for satisfied check lines and for the running-server status text.
    /// </summary>
    private static readonly Color CardGreen = Color.FromArgb(16, 140, 72);

    private static readonly TimeSpan IpVerifyWaitLimit = TimeSpan.FromMinutes(10);
    private static readonly Color CardRed = Color.FromArgb(176, 58, 58);
    private static readonly Color CardOrange = Color.FromArgb(176, 110, 20);
    private static readonly Color CardBlue = Color.FromArgb(16, 110, 190);

    private static readonly Color CardNavy = Color.FromArgb(18, 58, 112);

    private static readonly Color SelectBorder = Color.FromArgb(70, 140, 215);

    /// <summary>
    /// Holds the same RGB values as CardOrange, and all warning labels and the firewall-attention
    /// status text use it.
    /// </summary>
    private static readonly Color WarningStatusColor = Color.FromArgb(176, 110, 20);

    /// <summary>
    /// Returns false only for NeedsReview and DuplicateNames, which log guidance and leave the
    /// address book record untouched. Every other outcome, including any value with no case here,
    /// falls through and is recorded before returning true.
    /// </summary>
    private bool HandleRegistrationResult(CanonRegistrationResult result, CanonRemoteUiSettings remote, CanonAddressBookEntry entry, CanonRemoteUiGeneration generation)
    {
        switch (result.Outcome)
        {
            case CanonRegistrationOutcome.Registered:
                AppendLog("✓ 원터치 " + result.Number + " 등록 완료");
                AppendLog("✓ " + result.Name);
                AppendLog("✓ WebDAV 주소록 등록 성공");
                break;
            case CanonRegistrationOutcome.Updated:
                AppendLog($"✓ 원터치 {result.Number} WebDAV 갱신 완료 ({result.Name} / {entry.HostUrl})");
                break;
            case CanonRegistrationOutcome.Replaced:
                AppendLog($"✓ 원터치 {result.Number} 삭제 후 WebDAV 재등록 완료 ({result.Name} / {entry.HostUrl})");
                break;
            case CanonRegistrationOutcome.AlreadyRegistered:
                AppendLog($"✓ 원터치 {result.Number} 기존 등록 확인 ({result.Name} / {entry.HostUrl})");
                AppendLog("✓ 같은 이름·같은 주소가 이미 있어 주소록 등록을 건너뛰었습니다.");
                break;
            case CanonRegistrationOutcome.NeedsReview:
            {
                // NeedsReview relies on SameNameSlots holding at least one slot, and only the
                // first slot is reported.
                var slot = result.SameNameSlots[0];
                AppendLog($"⚠ 같은 명칭 '{result.Name}'이(가) 원터치 {slot.Number}에 다른 주소로 등록되어 있습니다.");
                if (result.Reason != null)
                {
                    AppendLog("  사유: " + result.Reason);
                }
                AppendLog("  기존 주소: " + slot.Host);
                AppendLog("  현재 주소: " + entry.HostUrl);
                var existingHost = AddressBookMatcher.HostOf(slot.Host);
                if (existingHost != null
                    && (existingHost == _saved.RegisteredPcIp || existingHost == _previousPcIp)
                    && existingHost != SelectedIp())
                {
                    AppendLog($"  PC IP 변경({existingHost} → {SelectedIp()})으로 보입니다.");
                }
                AppendLog("  기존 항목 수정에 추가 진단이 필요합니다. 주소록은 변경하지 않았습니다.");
                AppendLog("  복합기에서 기존 항목의 호스트명을 직접 수정하거나, 다른 명칭으로 등록하세요.");
                return false;
            }
            case CanonRegistrationOutcome.DuplicateNames:
                AppendLog($"⚠ 같은 명칭 '{result.Name}'이(가) {result.SameNameSlots.Count}개 있습니다: "
                    + string.Join(", ", result.SameNameSlots.Select(s => $"원터치 {s.Number} ({s.Host})")));
                AppendLog("  어느 항목을 고칠지 자동으로 정할 수 없어 주소록을 변경하지 않았습니다.");
                AppendLog("  복합기에서 중복 항목을 정리한 뒤 다시 시도해주세요.");
                return false;
        }

        // The record keeps the printer IP, model, generation as text, one-touch slot, name, the PC
        // IP at this moment, the host URL written, and local time with offset.
        RecordAddressBookRegistration(new AddressBookRegistrationRecord(
            remote.PrinterIp,
            CurrentCopierModel(),
            generation.ToString(),
            result.Number,
            result.Name,
            SelectedIp(),
            entry.HostUrl,
            DateTimeOffset.Now));
        return true;
    }

    /// <summary>
    /// Restores the saved IP, first by exact text and then through the adapter's current IPv4.
    /// _previousPcIp is set only when the resulting selection differs from what was saved.
    /// </summary>
    private void ApplySavedNetworkSelection()
    {
        // Cleared first so a value from an earlier call cannot survive the early return below.
        _previousPcIp = null;
        var savedIp = _saved.PcIp;
        // With nothing saved or no addresses listed, no change is detected and the current
        // selection stays.
        if (string.IsNullOrEmpty(savedIp) || _ipCombo.Items.Count == 0)
        {
            return;
        }

        var index = _ipCombo.Items.IndexOf(savedIp);
        // The saved IP is gone, so the adapter's current address is looked up by its saved id
        // instead.
        if (index < 0)
        {
            var adapterId = _saved.AdapterId;
            if (!string.IsNullOrEmpty(adapterId))
            {
                var adapterIp = NetworkAdapterLocator.FindIPv4(adapterId);
                if (adapterIp != null)
                {
                    index = _ipCombo.Items.IndexOf(adapterIp);
                }
            }
        }
        if (index >= 0)
        {
            _ipCombo.SelectedIndex = index;
        }
        if (SelectedIp() != savedIp)
        {
            _previousPcIp = savedIp;
        }
    }

    /// <summary>
    /// Logs only when ApplySavedNetworkSelection detected a change, and adds the notice's own log
    /// text when the evaluator supplies one.
    /// </summary>
    private void LogPcIpChange()
    {
        if (_previousPcIp == null)
        {
            return;
        }
        AppendLog("이전 PC IP: " + _previousPcIp);
        AppendLog("현재 PC IP: " + SelectedIp());
        AppendLog("PC IP가 바뀌어 스캔 주소가 변경되었습니다.");
        var log = CurrentIpChangeNotice().Log;
        if (log != null)
        {
            AppendLog(log);
        }
    }

    /// <summary>
    /// Recomputed on every call from saved settings and the current selection; UpdateIpChangeNotice
    /// is what caches the result.
    /// </summary>
    private PcIpChangeNotice CurrentIpChangeNotice()
    {
        return PcIpChangeNotices.Evaluate(
            _saved.RegisteredPcIp,
            SelectedIp(),
            _saved.EnableAutomaticAddressBookIpUpdate,
            _saved.AddressBookRegistrations,
            _saved.PendingAddressBookUpdates);
    }

    private void UpdateIpChangeNotice()
    {
        // _ipNotice must be refreshed before UpdateTray runs, because the tray warning reads its
        // Tray value.
        _ipNotice = CurrentIpChangeNotice();
        var visible = _ipNotice.Visible;
        _ipChangeNotice.Text = _ipNotice.Screen;
        _ipChangeNotice.Visible = visible;
        if (_ipChangeRow != null)
        {
            // A hidden notice collapses its row to zero height; a shown one gets 34 pixels plus
            // the label's vertical margin.
            _ipChangeRow.Height = visible ? 34 + _ipChangeNotice.Margin.Vertical : 0;
        }
        UpdateTray();
    }

    private void UpdateTray()
    {
        // A blank or non-numeric port leaves port at 0, since TryParse sets it to zero on failure.
        int.TryParse(_portBox.Text.Trim(), out var port);
        var states = new[]
        {
            new ScanServerState(ServerProtocolName(), _serverReady && _server.IsRunning, ServerAddress(), port),
        };
        _tray.Update(states, ScanReadiness.TrayWarning(_firewallReady, _serverReady, _ipNotice.Tray));
    }

    /// <summary>
    /// Uses the same scheme, IP, port and fixed /scan path as BuildAddressBookText; changing one
    /// without the other makes the preview disagree with copied text.
    /// </summary>
    private void RefreshPreview()
    {
        var ip = SelectedIp();
        var port = _portBox.Text.Trim();
        _protocolValue.Text = "WebDAV";
        _hostValue.Text = Scheme() + "://" + ip;
        _portValue.Text = port;
        _pathValue.Text = "/scan";
        _userValue.Text = _userBox.Text;
        _passwordValue.Text = MaskPassword(_passwordBox.Text);
    }

    /// <summary>
    /// maskPassword selects the display form; when false the real password ends up in the returned
    /// text.
    /// </summary>
    private string BuildAddressBookText(bool maskPassword)
    {
        var password = maskPassword ? MaskPassword(_passwordBox.Text) : _passwordBox.Text;
        return string.Join(Environment.NewLine, new[]
        {
            "프로토콜 : WebDAV",
            "호스트명 : " + Scheme() + "://" + SelectedIp(),
            "포트 : " + _portBox.Text.Trim(),
            "폴더 경로 : /scan",
            "사용자명 : " + _userBox.Text,
            "비밀번호 : " + password,
        });
    }

    private string Scheme() => _httpsRadio.Checked ? "https" : "http";

    /// <summary>
    /// One asterisk per character, so "abc" becomes "***" and an empty password stays empty.
    /// </summary>
    private static string MaskPassword(string password) =>
        password.Length == 0 ? "" : new string('*', password.Length);

    private string SelectedIp()
    {
        if (_ipCombo.SelectedItem is string ip && IPAddress.TryParse(ip, out _))
        {
            return ip;
        }
        return "127.0.0.1";
    }

    /// <summary>
    /// Firewall attention takes priority over the normal checks on both the firewall line and the
    /// overall ready line, and also over the basic status text and colour.
    /// </summary>
    private void UpdateStatus()
    {
        var firewallAttention = ScanReadiness.NeedsFirewallAttention(_firewallReady, _serverReady);
        SetCheck(_folderStatus, "스캔 폴더 준비", _folderReady);
        if (firewallAttention)
        {
            SetWarning(_firewallStatus, ScanReadiness.FirewallWarning);
        }
        else
        {
            SetCheck(_firewallStatus, "방화벽 설정 완료", _firewallReady);
        }
        SetCheck(_serverStatus, _httpsRadio.Checked ? "WebDAVs 서버 실행" : "WebDAV 서버 실행", _serverReady);
        if (firewallAttention)
        {
            SetWarning(_readyStatus, "외부 연결 준비 미완료");
        }
        else
        {
            SetCheck(_readyStatus, "준비 완료", ScanReadiness.IsCanonScanReady(_folderReady, _firewallReady, _serverReady));
        }

        // Three states in priority order: firewall warning, running, waiting. Text and colour use
        // the same conditions so they never mismatch.
        _basicStatus.Text = firewallAttention
            ? "⚠  스캔 서버 실행 중 · 방화벽 확인 필요"
            : _serverReady ? "●  스캔 서버 실행 중" : "○  스캔 서버 대기";
        _basicStatus.ForeColor = firewallAttention
            ? WarningStatusColor
            : _serverReady ? CardGreen : CardGray;
        _serverAddressLabel.Text = _serverReady ? ServerAddress() : "원클릭 설치 시 자동으로 시작됩니다.";
        _serverOnlyButton.Text = _serverReady ? "스캔 서버 다시 시작" : "스캔 서버만 실행";
        _pcInfoLabel.Text = "이 PC IP: " + SelectedIp() + "   ·   변경은 고급 설정 > 네트워크";
        UpdateTray();
    }

    /// <summary>
    /// Every input feeding the server address, folder, scheme, port or credentials is disabled
    /// while the server runs and enabled again otherwise.
    /// </summary>
    private void ApplyInputLock(bool serverRunning)
    {
        _ipCombo.Enabled = !serverRunning;
        _folderBox.Enabled = !serverRunning;
        _browseButton.Enabled = !serverRunning;
        _httpsRadio.Enabled = !serverRunning;
        _httpRadio.Enabled = !serverRunning;
        _portBox.Enabled = !serverRunning;
        _userBox.Enabled = !serverRunning;
        _passwordBox.Enabled = !serverRunning;
    }

    /// <summary>
    /// Hover and press colours are rederived from each new back colour, 8% and 16% darker, matching
    /// StylePrimary.
    /// </summary>
    private void SetServerButton(string text, Color backColor)
    {
        _serverButton.Text = text;
        _serverButton.BackColor = backColor;
        _serverButton.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(backColor, 0.08f);
        _serverButton.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(backColor, 0.16f);
    }

    public void AppendLog(string message)
    {
        // Messages arriving after the form is disposed are dropped.
        if (IsDisposed)
        {
            return;
        }
        // Calls from other threads are re-posted with BeginInvoke and return at once, so the line
        // is written later on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => AppendLog(message)));
            return;
        }
        // Only messages whose first character is the warning sign are counted in _warningLogCount.
        if (message.StartsWith('⚠'))
        {
            _warningLogCount++;
        }
        // Each line gets a 24-hour local timestamp and its own newline.
        _logBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }

    /// <summary>
    /// Works on the innermost exception's message. A port conflict is recognised by an English or
    /// Korean phrase or the numeric code in the text and reported with the port; any other message
    /// is returned unchanged.
    /// </summary>
    private static string DescribeStartError(Exception ex, int port)
    {
        var message = ex.GetBaseException().Message;
        if (message.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
            || message.Contains("주소가 이미", StringComparison.OrdinalIgnoreCase)
            || message.Contains("10048", StringComparison.Ordinal)
            || message.Contains("충돌", StringComparison.OrdinalIgnoreCase))
        {
            return $"{port} 포트가 이미 사용 중입니다.";
        }
        return message;
    }

    private static void SetCheck(Label label, string text, bool ready)
    {
        // Ready lines get a check mark and green, pending ones a hollow circle and grey.
        label.Text = (ready ? "✓  " : "○  ") + text;
        label.ForeColor = ready ? CardGreen : Color.FromArgb(130, 136, 146);
    }

    private static void SetWarning(Label label, string text)
    {
        label.Text = "⚠  " + text;
        label.ForeColor = WarningStatusColor;
    }

    /// <summary>
    /// Bold caption placed as its own 24-pixel row via AddControl.
    /// </summary>
    private static void AddCaption(TableLayoutPanel table, string text)
    {
        var caption = new Label
        {
            Text = text,
            AutoSize = false,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(0, 4, 0, 0),
            ForeColor = Color.FromArgb(35, 48, 66),
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold),
        };
        AddControl(table, caption, 24);
    }

    /// <summary>
    /// Two-column row: the title sizes to its text and the hint fills the rest, cut off with an
    /// ellipsis and aligned to the bottom so both sit on one baseline.
    /// </summary>
    private static void AddEmphasisCaption(TableLayoutPanel table, string text, string hint, int topMargin)
    {
        var row = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, topMargin, 0, 0),
            BackColor = Color.Transparent,
        };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        row.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Margin = new Padding(0),
            ForeColor = Color.FromArgb(18, 58, 112),
            Font = new Font("Malgun Gothic", 10f, FontStyle.Bold),
        }, 0, 0);
        row.Controls.Add(new Label
        {
            Text = hint,
            AutoSize = false,
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            Margin = new Padding(12, 0, 0, 1),
            ForeColor = Color.FromArgb(100, 110, 124),
            Font = new Font("Malgun Gothic", 8.5f),
        }, 1, 0);
        AddControl(table, row, 24);
    }

    /// <summary>
    /// Hides rows in the half-open range fromRow to toRow, so 3 to 5 hides rows 3 and 4. Both the
    /// controls and the row heights are zeroed, and rows past RowStyles are skipped.
    /// </summary>
    private static void HideRows(TableLayoutPanel table, int fromRow, int toRow)
    {
        foreach (Control control in table.Controls)
        {
            var row = table.GetRow(control);
            if (row >= fromRow && row < toRow)
            {
                control.Visible = false;
            }
        }
        for (var row = fromRow; row < toRow && row < table.RowStyles.Count; row++)
        {
            table.RowStyles[row].SizeType = SizeType.Absolute;
            table.RowStyles[row].Height = 0f;
        }
    }

    /// <summary>
    /// Appends the control on a new row in column 0 by bumping RowCount. The returned style lets
    /// callers resize that row later.
    /// </summary>
    private static RowStyle AddControl(TableLayoutPanel table, Control control, int height)
    {
        var row = table.RowCount++;
        // Text inputs get 1-pixel margins. Other controls get 2 pixels only when their margin is
        // empty; a non-empty margin is kept as is.
        if (control is TextBox or ComboBox)
        {
            control.Margin = new Padding(0, 1, 0, 1);
        }
        else if (control.Margin == Padding.Empty)
        {
            control.Margin = new Padding(0, 2, 0, 2);
        }
        // Row height includes the margin, so a TextBox with height 24 gets a 26-pixel row and an
        // empty-margin label gets 28.
        var style = new RowStyle(SizeType.Absolute, height + control.Margin.Vertical);
        table.RowStyles.Add(style);
        control.Dock = DockStyle.Fill;
        if (control is TextBox textBox)
        {
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }
        table.Controls.Add(control, 0, row);
        return style;
    }

    private static void ConfigureCombo(ComboBox combo)
    {
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FlatStyle = FlatStyle.Flat;
        combo.Margin = new Padding(0, 2, 0, 2);
    }

    private static Label CreateSectionTitle(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Top,
            Height = 24,
            TextAlign = ContentAlignment.BottomLeft,
            ForeColor = Color.FromArgb(35, 48, 66),
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold),
        };
    }

    private static void AddStatusLine(TableLayoutPanel grid, int row, Label label)
    {
        // Each status line takes 25% of the grid, so four lines share it equally.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
        label.Dock = DockStyle.Fill;
        label.Margin = new Padding(0);
        grid.Controls.Add(label, 0, row);
    }

    private static void ConfigureStatus(Label label)
    {
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.Font = new Font("Malgun Gothic", 10.5f);
        label.Margin = new Padding(0, 0, 0, 0);
    }

    /// <summary>
    /// Text box fills the remaining width with an 8-pixel gap before a fixed-width button column.
    /// </summary>
    private static Control CreateSideBySide(TextBox textBox, Button button, int buttonWidth)
    {
        var panel = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 2, 0, 2),
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, buttonWidth));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        textBox.Dock = DockStyle.Fill;
        textBox.Margin = new Padding(0, 0, 8, 0);
        button.Dock = DockStyle.Fill;
        button.Margin = new Padding(0);
        panel.Controls.Add(textBox, 0, 0);
        panel.Controls.Add(button, 1, 0);
        return panel;
    }

    private static Button CreateSecondaryButton(string text, EventHandler onClick)
    {
        return StyleSecondary(new Button { Text = text }, onClick);
    }

    /// <summary>
    /// Adds onClick to the button's Click event and returns the same button, so creation and
    /// styling can be chained.
    /// </summary>
    internal static Button StyleSecondary(Button button, EventHandler onClick)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.White;
        button.ForeColor = Color.FromArgb(18, 58, 112);
        button.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderColor = Color.FromArgb(176, 190, 208);
        button.FlatAppearance.BorderSize = 1;
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Large white-on-colour button whose hover and press shades match SetServerButton.
    /// </summary>
    private static void StylePrimary(Button button, Color backColor)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = backColor;
        button.ForeColor = Color.White;
        button.Font = new Font("Malgun Gothic", 13f, FontStyle.Bold);
        button.Cursor = Cursors.Hand;
        button.UseVisualStyleBackColor = false;
        button.FlatAppearance.BorderSize = 0;
        button.FlatAppearance.MouseOverBackColor = ControlPaint.Dark(backColor, 0.08f);
        button.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(backColor, 0.16f);
    }

    private static void AddPair(TableLayoutPanel grid, int row, string caption, Label value)
    {
        // Each pair takes 20% of the grid height; the caption goes in column 0 and the bold value
        // in column 1.
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        var captionLabel = new Label
        {
            Text = caption + " :",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(80, 92, 108),
            Font = new Font("Malgun Gothic", 9.5f),
        };
        value.Dock = DockStyle.Fill;
        value.TextAlign = ContentAlignment.MiddleLeft;
        value.ForeColor = Color.FromArgb(20, 32, 48);
        value.Font = new Font("Malgun Gothic", 10f, FontStyle.Bold);
        grid.Controls.Add(captionLabel, 0, row);
        grid.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// Links a device to its check box and the panel that shows it.
    /// </summary>
    private sealed record DeviceRow(CanonDevice Device, CheckBox Check, Control Panel);

    /// <summary>
    /// Result of one step: whether it succeeded and the text to show.
    /// </summary>
    private sealed record StepOutcome(bool Ok, string Text);
}
