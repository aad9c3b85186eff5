/*
 * Runs the Canon device part of the main form: automatic discovery on the local network, a
 * checkable list of the devices found, manual IP entry with a delayed connection probe, and a card
 * showing the chosen device's model, address and RAW 9100 status. Discovery rebuilds the list rows
 * and then checks one row, which goes through OnDeviceChecksChanged into ApplyDeviceAsync and the
 * printer-name suggestion. Typing in the IP box restarts _ipProbeTimer, and its tick identifies
 * the device; _probeVersion lets results that arrive late be dropped. The flags _applyingDevice,
 * _updatingChecks, _settingPrinterName and _settingAddressBookName are set while the code itself
 * changes a control, so event handlers can tell these changes apart from user input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValvoVia.Services;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    // ---- Canon 개요 상태 조회 ----

    private async Task DiscoverDevicesAsync(bool userInitiated)
    {
        // Returns at once while another action runs or the form is closing, so a discovery never
        // overlaps other work.
        if (AnyActionBusy || _isClosing)
        {
            return;
        }

        // The loopback value from SelectedIp means there is no usable local address, and the scan
        // range is derived from that address, so there is nothing to scan.
        var localIp = SelectedIp();
        if (localIp == "127.0.0.1")
        {
            AppendLog("현재 PC IP를 확인할 수 없어 자동 검색을 건너뜁니다. 복합기 IP를 직접 입력해주세요.");
            return;
        }

        // Captured before the card text changes so the finally block can put the view back where
        // the user was.
        var scrollBefore = _body.AutoScrollPosition;
        _discovering = true;
        UpdateActionLock();
        _discoverButton.Text = "검색 중...";
        var typedIp = _canonIpBox.Text.Trim();
        // A background search only replaces the card when the box is empty, so a card describing
        // an IP the user typed is not overwritten.
        if (userInitiated || typedIp.Length == 0)
        {
            SetDeviceCard("Canon 복합기 검색 중...", "", "같은 네트워크에서 찾고 있습니다.", CardGray);
        }
        try
        {
            AppendLog($"Canon 복합기 자동 검색: {CanonDeviceDiscovery.GetScanRange(localIp).Description}");
            // No cancellation token is passed, so the form can be closed during this await; the
            // IsDisposed check below covers that.
            var devices = await CanonDeviceDiscovery.DiscoverAsync(localIp, CancellationToken.None);
            if (IsDisposed)
            {
                return;
            }

            RebuildDeviceRows(devices);
            if (devices.Count == 0)
            {
                // The box text is read again because the user may have typed while the scan was
                // running.
                if (userInitiated || _canonIpBox.Text.Trim().Length == 0)
                {
                    SetDeviceCard("복합기를 찾지 못했습니다", "", "✕ 아래 'IP 직접 입력'에 복합기 IP를 입력해주세요.", CardRed);
                }

                AppendLog("Canon 복합기를 자동으로 찾지 못했습니다. 복합기 IP를 직접 입력해주세요.");
                return;
            }

            AppendLog($"Canon 복합기 {devices.Count}대 발견");
            foreach (var d in devices)
            {
                AppendLog($"  {d.DisplayModel ?? "Canon (모델 확인 불가)"}  {d.Ip}");
            }

            var typed = _canonIpBox.Text.Trim();
            var match = devices.ToList().FindIndex(d => d.Ip == typed);
            // In a background search with a typed IP that is not in the results, all rows stay
            // unchecked and the typed IP is kept. Otherwise the matching row is checked, or the
            // first row when nothing matches.
            if (match >= 0 || userInitiated || typed.Length == 0)
            {
                // Checking the row calls OnDeviceChecksChanged, which fills the IP box and the
                // card.
                CheckOnlyDevice(match >= 0 ? match : 0);
            }
            else
            {
                AppendLog($"Canon 복합기 {devices.Count}대 발견 - 입력한 IP는 그대로 둡니다.");
            }

            if (devices.Count > 1)
            {
                AppendLog("여러 대가 발견되었습니다. 복합기 카드의 목록에서 설치할 복합기를 체크하세요. (여러 대 체크 시 순서대로 설치)");
            }
        }
        catch (Exception ex)
        {
            // On failure the card is replaced whatever the user typed, unlike the empty-result
            // branch.
            SetDeviceCard("자동 검색 실패", "", "✕ 아래 'IP 직접 입력'에 복합기 IP를 입력해주세요.", CardRed);

            AppendLog($"자동 검색 실패: {ex.Message}");
        }
        finally
        {
            // Also runs after the early returns above, so the flag and the button text are always
            // reset.
            _discovering = false;
            _discoverButton.Text = "다시 검색";
            UpdateActionLock();
            // 검색 중 실린 상태 표시 때문에 영역 높이가 바뀔 수 있으므로, 보던 화면 위치를 유지한다.
            KeepBodyScroll(scrollBefore);
        }
    }

    /// <summary>
    /// AutoScrollPosition reads back as negative offsets, but the setter takes positive ones, so
    /// the value is negated. Example: scrolled 300 px down reads (0, -300) and is set back as (0,
    /// 300). BeginInvoke needs a window handle, and it delays the restore until the layout changes
    /// already queued have run.
    /// </summary>
    private void KeepBodyScroll(Point autoScrollPosition)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        BeginInvoke(() =>
        {
            if (!IsDisposed)
            {
                _body.AutoScrollPosition = new Point(-autoScrollPosition.X, -autoScrollPosition.Y);
            }
        });
    }

    /// <summary>
    /// Reacts to any change in the checked set. With exactly one row, that device fills the IP box
    /// and the card. With two or more, the box is cleared and the card lists every IP. With none,
    /// both are reset. Example: checking .20 and .35 shows "선택한 복합기 2대" and ".20, .35".
    /// </summary>
    private void OnDeviceChecksChanged()
    {
        UpdateSelectionSummary();
        var checkedDevices = CheckedDevices();
        SetMultiSelectMode(checkedDevices.Count >= 2);
        // The name base is reset first; ApplyDeviceAsync replaces it with the model name when a
        // single device is chosen.
        _printerNameAutoBase = DefaultPrinterName;
        if (checkedDevices.Count == 1)
        {
            SetCanonIpText(checkedDevices[0].Ip);
            // The task is discarded. The awaited name suggestion inside it completes
            // synchronously, so the card updates before this method returns.
            _ = ApplyDeviceAsync(checkedDevices[0]);
        }
        else if (checkedDevices.Count >= 2)
        {
            SetCanonIpText("");
            SetDeviceCard($"선택한 복합기 {checkedDevices.Count}대",
                string.Join(", ", checkedDevices.Select(d => d.Ip)),
                "● 원클릭 설치 시 한 대씩 순서대로 설치합니다.", CardBlue);
        }
        else
        {
            SetCanonIpText("");
            SetDeviceCard(null, "", "설치할 복합기를 목록에서 체크하거나 아래에 IP를 직접 입력하세요.", CardGray);
        }
    }

    /// <summary>
    /// Sets _applyingDevice while writing the box so OnCanonIpTextChanged returns early. It also
    /// stops the timer and bumps _probeVersion, so a probe still running for the old text is
    /// ignored.
    /// </summary>
    private void SetCanonIpText(string ip)
    {
        _applyingDevice = true;
        try
        {
            _ipProbeTimer.Stop();
            _probeVersion++;
            _canonIpBox.Text = ip;
        }
        finally
        {
            _applyingDevice = false;
        }
    }

    private void OnCanonIpTextChanged(object? sender, EventArgs e)
    {
        if (_applyingDevice)
        {
            return; // 목록 선택으로 채운 값은 연결 확인을 건너뛴다
        }

        // Every keystroke restarts the delay, so the probe runs only after typing pauses for the
        // timer interval.
        _ipProbeTimer.Stop();
        _probeVersion++; // 진행 중인 프로브 결과는 버린다
        _printerNameAutoBase = DefaultPrinterName;

        var typedIp = _canonIpBox.Text.Trim();
        var checkedDevices = _deviceRows.Where(r => r.Check.Checked).ToArray();
        // Rows checked for a different IP are unchecked, and only a row whose IP equals the text
        // stays checked. SetRowChecks suppresses the per-row handler, so OnDeviceChecksChanged
        // does not run here and does not write the box back.
        if (checkedDevices.Any(r => r.Device.Ip != typedIp))
        {
            SetRowChecks(r => r.Check.Checked && r.Device.Ip == typedIp);
            SetMultiSelectMode(false);
        }

        // Only a value that parses as an IPv4 address arms the timer. Empty text and invalid text
        // each get their own hint on the card.
        if (TryReadPrinterIp(out var ip, out _))
        {
            SetDeviceCard("직접 입력한 복합기", ip, "연결 확인 대기...", CardGray);
            _ipProbeTimer.Start();
        }
        else
        {
            SetDeviceCard(null, "",
                _canonIpBox.Text.Trim().Length == 0
                    ? "복합기 IP를 자동으로 찾거나 아래에 직접 입력하세요."
                    : "IPv4 형식으로 입력하세요. (예: 192.168.0.35)",
                CardGray);
        }
    }

    /// <summary>
    /// An async void event handler. IdentifyAsync failures are caught below, so no exception leaves
    /// the handler. Stopping the timer first makes each tick run once.
    /// </summary>
    private async void OnIpProbeTimerTick(object? sender, EventArgs e)
    {
        _ipProbeTimer.Stop();
        if (!TryReadPrinterIp(out var ip, out _))
        {
            return;
        }

        // Claims a new version. Any later keystroke or list selection increments _probeVersion,
        // which marks this probe's result as stale.
        var version = ++_probeVersion;
        SetDeviceCard("직접 입력한 복합기", ip, "연결 확인 중...", CardGray);
        CanonDevice? device;
        try
        {
            device = await CanonDeviceDiscovery.IdentifyAsync(ip, CancellationToken.None);
        }
        catch (Exception ex)
        {
            device = null;
            AppendLog($"복합기 확인 실패: {ex.Message}");
        }

        // The result is dropped if the form was disposed, a newer probe or selection happened, or
        // the box no longer holds this IP.
        if (IsDisposed || version != _probeVersion || _canonIpBox.Text.Trim() != ip)
        {
            return;
        }

        if (device == null)
        {
            SetDeviceCard("연결할 수 없는 복합기", ip, "● 연결 안 됨 (RAW 9100 / Remote UI 8000 응답 없음)", CardRed);
            // Resets the suggested printer name to the default base because no model is known.
            await SuggestPrinterNameAsync(null);
            return;
        }

        await ApplyDeviceAsync(device);
    }

    /// <summary>
    /// Fills the card from one identified device. With no model name, the title depends on IsCanon.
    /// The detail line adds ProductName after the IP only when it is non-empty. RawOpen decides
    /// whether the status is green or orange.
    /// </summary>
    private async Task ApplyDeviceAsync(CanonDevice device)
    {
        var model = device.DisplayModel;
        var title = model ?? (device.IsCanon ? "Canon (모델 확인 불가)" : "Canon 여부 확인 불가");
        string detail;
        if (device.ProductName is { Length: > 0 } serviceName)
        {
            detail = $"{device.Ip}  ·  {serviceName}";
        }
        else
        {
            detail = device.Ip;
        }
        if (device.RawOpen)
        {
            SetDeviceCard(title, detail, "● 연결 정상     RAW 9100", CardGreen);
        }
        else
        {
            SetDeviceCard(title, detail, "● RAW 9100 응답 없음 - 프린터 설치 불가", CardOrange);
        }

        await SuggestPrinterNameAsync(model);
    }

    /// <summary>
    /// Always records the base name, but writes it into the name box only when the user has not
    /// edited the name and a single device is selected. It returns an already completed task.
    /// </summary>
    private Task SuggestPrinterNameAsync(string? model)
    {
        _printerNameAutoBase = model ?? DefaultPrinterName;
        if (!_printerNameEdited && !_multiSelectMode)
        {
            SetSuggestedPrinterName(_printerNameAutoBase);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Appends " (n)" from 2 upward until no installed printer has that name. Example: if "Canon X"
    /// and "Canon X (2)" both exist, the result is "Canon X (3)". It reads one snapshot, so
    /// printers added meanwhile are not seen.
    /// </summary>
    private static async Task<string> ResolveAvailablePrinterNameAsync(string baseName)
    {
        var snapshot = await WindowsPrinterService.GetSnapshotAsync(CancellationToken.None);
        var candidate = baseName;
        var n = 2;
        while (snapshot.FindPrinter(candidate) != null)
        {
            candidate = $"{baseName} ({n})";
            n++;
        }

        return candidate;
    }

    private void SuggestAddressBookName()
    {
        if (_addressBookNameEdited) return;
        var localIp = SelectedIp();
        // If the value has no dot, LastIndexOf returns -1 and the whole value is appended. That is
        // the case where the 16-character cut below matters.
        var suggested = localIp == "127.0.0.1" ? "스캔PC" : "스캔PC-" + localIp[(localIp.LastIndexOf('.') + 1)..];
        if (suggested.Length > 16)
        {
            suggested = suggested[..16];
        }

        // The flag lets the name box's change handler tell this write apart from user typing.
        _settingAddressBookName = true;
        try { _canonNameBox.Text = suggested; }
        finally { _settingAddressBookName = false; }
    }

    private void SetSuggestedPrinterName(string name)
    {
        // The flag lets the printer-name change handler tell this suggestion apart from a user
        // edit.
        _settingPrinterName = true;
        try
        {
            _printerNameBox.Text = name;
        }
        finally
        {
            _settingPrinterName = false;
        }
    }

    // ---- 복합기 선택 카드 UI ----

    private static int CardSelectPanelHeight(int visibleRows) => 54 + visibleRows * DeviceRowHeight;
    /// <summary>
    /// The selection panel and caption heights are added only when rows are visible. Example: 3
    /// visible rows give 178 + 54 + 3 × DeviceRowHeight + CardSelectedCaptionHeight.
    /// </summary>
    private static int CardHeight(int visibleRows) => 178 + (visibleRows > 0
        ? CardSelectPanelHeight(visibleRows) + CardSelectedCaptionHeight
        : 0);

    /// <summary>
    /// Puts the shared card fields into a fixed seven-row table: title, selection panel, caption,
    /// model, detail, status with the search button, and manual IP entry.
    /// </summary>
    private Control BuildDeviceCard()
    {
        var card = new Panel
        {
            BackColor = Color.White,
            Padding = new Padding(20, 10, 16, 10),
        };
        // Draws a 1 px border and a 5 px accent stripe on the left edge. Resize invalidates the
        // whole card because a partial repaint would leave the old border edges behind.
        card.Paint += (_, e) =>
        {
            using var border = new Pen(Color.FromArgb(176, 196, 222));
            e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
            using var accent = new SolidBrush(CardBlue);
            e.Graphics.FillRectangle(accent, 0, 0, 5, card.Height);
        };
        card.Resize += (_, _) => card.Invalidate();

        var table = _cardTable;
        table.Dock = DockStyle.Fill;
        table.BackColor = Color.White;
        table.Margin = new Padding(0);
        table.ColumnCount = 2;
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        // The heights follow the row indexes used in the Controls.Add calls below. Rows 1 and 2
        // start at zero height for the hidden selection panel and caption.
        foreach (var height in new[] { 30, 0, 0, 34, 24, 34, 36 })
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        }

        table.RowCount = 7;

        _cardTitle.Text = "Canon 복합기";
        _cardTitle.Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold);
        _cardTitle.ForeColor = CardBlue;
        _cardTitle.AutoSize = true;
        _cardTitle.Margin = new Padding(0, 5, 0, 0);

        _cardCount.AutoSize = true;
        _cardCount.BackColor = CardBlue;
        _cardCount.ForeColor = Color.White;
        _cardCount.Font = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        _cardCount.Padding = new Padding(8, 1, 8, 1);
        _cardCount.Margin = new Padding(8, 6, 0, 0);
        _cardCount.Visible = false;

        var titleBlock = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            Margin = new Padding(0),
            BackColor = Color.White,
        };
        titleBlock.Controls.Add(_cardTitle);
        titleBlock.Controls.Add(_cardCount);

        _cardModel.Font = new Font("Malgun Gothic", 15F, FontStyle.Bold);
        _cardModel.ForeColor = CardNavy;
        // UseMnemonic is off so an '&' in a model name is shown as written instead of becoming an
        // access key.
        _cardModel.UseMnemonic = false;

        _cardDetail.Font = new Font("Malgun Gothic", 11F);
        _cardDetail.ForeColor = Color.FromArgb(35, 48, 66);
        _cardDetail.UseMnemonic = false;

        _deviceStatus.Font = new Font("Malgun Gothic", 10F, FontStyle.Bold);

        _selectGuide.Text = "설치할 복합기를 선택해 주세요";
        _selectGuide.Font = new Font("Malgun Gothic", 12F, FontStyle.Bold);
        _selectGuide.ForeColor = CardNavy;

        _selectedCaption.Text = "선택된 복합기 정보";
        _selectedCaption.Font = new Font("Malgun Gothic", 9F, FontStyle.Bold);
        _selectedCaption.ForeColor = CardGray;
        _selectedCaption.Visible = false;

        // AutoEllipsis with fixed docking cuts long model names and addresses instead of letting
        // the labels grow.
        foreach (var label in new[] { _cardModel, _cardDetail, _deviceStatus, _selectGuide, _selectedCaption })
        {
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.Dock = DockStyle.Fill;
            label.Margin = new Padding(0);
            label.TextAlign = ContentAlignment.MiddleLeft;
        }

        // Set after the shared loop so the caption sits on the bottom edge, next to the list above
        // it.
        _selectedCaption.TextAlign = ContentAlignment.BottomLeft;

        table.Controls.Add(titleBlock, 0, 0);
        table.SetColumnSpan(titleBlock, 2);
        // BuildDeviceSelectPanel returns _selectPanel itself, so SetColumnSpan on the field
        // applies to the control that was just added. It also overwrites the _selectGuide text and
        // font set above.
        table.Controls.Add(BuildDeviceSelectPanel(), 0, 1);
        table.SetColumnSpan(_selectPanel, 2);
        table.Controls.Add(_selectedCaption, 0, 2);
        table.SetColumnSpan(_selectedCaption, 2);

        StyleSecondary(_discoverButton, OnDiscoverClick);
        _discoverButton.Dock = DockStyle.Fill;
        _discoverButton.Margin = new Padding(0, 2, 0, 2);

        var manualRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = new Padding(0, 4, 0, 2),
            BackColor = Color.White,
        };
        manualRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        manualRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        manualRow.Controls.Add(new Label
        {
            Text = "IP 직접 입력",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = CardGray,
            Font = new Font("Malgun Gothic", 9f),
            Margin = new Padding(0),
        }, 0, 0);
        _canonIpBox.Dock = DockStyle.Fill;
        _canonIpBox.BorderStyle = BorderStyle.FixedSingle;
        _canonIpBox.Margin = new Padding(0, 2, 0, 0);
        manualRow.Controls.Add(_canonIpBox, 1, 0);

        table.Controls.Add(_cardModel, 0, 3);
        table.SetColumnSpan(_cardModel, 2);
        table.Controls.Add(_cardDetail, 0, 4);
        table.SetColumnSpan(_cardDetail, 2);
        table.Controls.Add(_deviceStatus, 0, 5);
        table.Controls.Add(_discoverButton, 1, 5);
        table.Controls.Add(manualRow, 0, 6);
        table.SetColumnSpan(manualRow, 2);

        card.Controls.Add(table);
        return card;
    }

    /// <summary>
    /// Starts hidden. The top bar holds select-all, the guide and the count, and the list below
    /// takes the remaining height.
    /// </summary>
    private Control BuildDeviceSelectPanel()
    {
        var panel = _selectPanel;
        panel.Dock = DockStyle.Fill;
        panel.ColumnCount = 1;
        panel.RowCount = 2;
        panel.BackColor = Color.FromArgb(236, 244, 253);
        panel.Padding = new Padding(12, 4, 12, 8);
        panel.Margin = new Padding(0, 4, 0, 6);
        panel.Visible = false;
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        _selectAllCheck.Text = "전체 선택";
        // AutoCheck is off so the box does not toggle itself; OnSelectAllClick decides the new
        // state from the rows.
        _selectAllCheck.AutoCheck = false;
        _selectAllCheck.AutoSize = true;
        _selectAllCheck.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
        _selectAllCheck.ForeColor = CardNavy;
        _selectAllCheck.Margin = new Padding(0, 5, 12, 0);
        _selectAllCheck.Cursor = Cursors.Hand;
        _selectAllCheck.Click += OnSelectAllClick;

        _selectGuide.Text = "설치할 복합기를 체크하세요";
        _selectGuide.Font = new Font("Malgun Gothic", 10F, FontStyle.Bold);
        _selectedCountLabel.AutoSize = true;
        _selectedCountLabel.Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold);
        _selectedCountLabel.ForeColor = CardBlue;
        _selectedCountLabel.Margin = new Padding(8, 6, 0, 0);
        _selectedCountLabel.Text = "선택 0대";

        var topBar = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = new Padding(0),
            BackColor = Color.Transparent,
        };
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        topBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        topBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        topBar.Controls.Add(_selectAllCheck, 0, 0);
        topBar.Controls.Add(_selectGuide, 1, 0);
        topBar.Controls.Add(_selectedCountLabel, 2, 0);

        _deviceListPanel.Dock = DockStyle.Fill;
        _deviceListPanel.AutoScroll = true;
        _deviceListPanel.BackColor = Color.White;
        _deviceListPanel.Margin = new Padding(0);
        // Rows are positioned by hand, so each resize of the list recomputes their bounds.
        _deviceListPanel.Resize += (_, _) => LayoutDeviceRows();

        // The 1 px padding on a SelectBorder background shows as a thin frame around the white
        // list.
        var listFrame = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(1),
            BackColor = SelectBorder,
            Margin = new Padding(0),
        };
        listFrame.Controls.Add(_deviceListPanel);

        panel.Controls.Add(topBar, 0, 0);
        panel.Controls.Add(listFrame, 0, 1);
        return panel;
    }

    /// <summary>
    /// Disposes the old row panels, creates one row per device in result order, and leaves
    /// multi-select off. The layouts are then forced from the outer table inward, so the list panel
    /// has its final size before LayoutDeviceRows reads it.
    /// </summary>
    private void RebuildDeviceRows(IReadOnlyList<CanonDevice> devices)
    {
        _deviceListPanel.SuspendLayout();
        foreach (var old in _deviceRows)
        {
            old.Panel.Dispose();
        }

        _deviceRows.Clear();
        foreach (var device in devices)
        {
            var row = CreateDeviceRow(device);
            _deviceRows.Add(row);
            _deviceListPanel.Controls.Add(row.Panel);
        }

        _deviceListPanel.ResumeLayout();
        SetMultiSelectMode(false);
        UpdateSelectionSummary();
        UpdateDeviceCardLayout();
        _formTable.PerformLayout();
        _cardTable.PerformLayout();
        _selectPanel.PerformLayout();
        LayoutDeviceRows();
        UpdateActionLock();
        // A second pass after queued messages run catches sizes that docking settles only later.
        LayoutDeviceRowsLater();
    }

    private void LayoutDeviceRowsLater()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        BeginInvoke(() =>
        {
            if (IsDisposed)
            {
                return;
            }

            _selectPanel.PerformLayout();
            LayoutDeviceRows();
        });
    }

    private DeviceRow CreateDeviceRow(CanonDevice device)
    {
        var panel = new TableLayoutPanel
        {
            ColumnCount = 2,
            RowCount = 1,
            Height = DeviceRowHeight,
            Margin = new Padding(0),
            BackColor = Color.White,
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 168F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var check = new CheckBox
        {
            Text = $"{device.DisplayModel ?? "Canon (모델 확인 불가)"}  ·  {device.Ip}",
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            UseMnemonic = false,
            Font = new Font("Malgun Gothic", 10F, FontStyle.Bold),
            ForeColor = CardNavy,
            Margin = new Padding(8, 0, 4, 0),
            Cursor = Cursors.Hand,
        };
        // _updatingChecks silences this during bulk changes in SetRowChecks; callers then run
        // OnDeviceChecksChanged once.
        check.CheckedChanged += (_, _) =>
        {
            if (!_updatingChecks)
            {
                OnDeviceChecksChanged();
            }
        };

        var status = new Label
        {
            Text = device.RawOpen ? "● 연결 정상  RAW 9100" : "● RAW 9100 응답 없음",
            ForeColor = device.RawOpen ? CardGreen : CardOrange,
            Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            AutoEllipsis = true,
            Margin = new Padding(0),
        };

        panel.Controls.Add(check, 0, 0);
        panel.Controls.Add(status, 1, 0);

        return new DeviceRow(device, check, panel);
    }

    /// <summary>
    /// Places the rows by hand. Up to MaxVisibleDeviceRows rows shrink to share the list height,
    /// never above DeviceRowHeight or below 1 px. Example: a 100 px list with 3 rows gives 33 px
    /// rows if that is under DeviceRowHeight. More rows keep full height and scroll.
    /// </summary>
    private void LayoutDeviceRows()
    {
        var count = _deviceRows.Count;
        if (count == 0)
        {
            return;
        }

        var scroll = count > MaxVisibleDeviceRows;
        if (_deviceListPanel.AutoScroll != scroll)
        {
            _deviceListPanel.AutoScroll = scroll;
        }

        var size = _deviceListPanel.Size;
        var rowHeight = DeviceRowHeight;
        if (!scroll && size.Height > 0)
        {
            rowHeight = Math.Max(1, Math.Min(DeviceRowHeight, size.Height / count));
        }

        var contentHeight = count * rowHeight;
        // The scrollbar width is taken off the rows only when scrolling is on and the content is
        // taller than the list.
        var vScroll = scroll && contentHeight > size.Height;
        var width = Math.Max(0, size.Width - (vScroll ? SystemInformation.VerticalScrollBarWidth : 0));

        _deviceListPanel.SuspendLayout();
        // AutoScrollPosition.Y is zero or negative, so starting there keeps the rows at the
        // current scroll offset.
        var y = _deviceListPanel.AutoScrollPosition.Y;
        foreach (var row in _deviceRows)
        {
            row.Panel.SetBounds(0, y, width, rowHeight);
            y += rowHeight;
        }

        _deviceListPanel.ResumeLayout();
    }

    /// <summary>
    /// Acts as a toggle: when every row is checked it unchecks all, otherwise it checks all.
    /// </summary>
    private void OnSelectAllClick(object? sender, EventArgs e)
    {
        if (AnyActionBusy || _deviceRows.Count == 0)
        {
            return;
        }

        var allChecked = _deviceRows.All(r => r.Check.Checked);
        SetRowChecks(_ => !allChecked);
        OnDeviceChecksChanged();
    }

    /// <summary>
    /// An index outside the list leaves every row unchecked, which OnDeviceChecksChanged handles as
    /// no selection.
    /// </summary>
    private void CheckOnlyDevice(int index)
    {
        SetRowChecks(r => _deviceRows.IndexOf(r) == index);
        OnDeviceChecksChanged();
    }

    /// <summary>
    /// Applies the predicate to each row with the per-row handler silenced, then refreshes only the
    /// summary. Calling OnDeviceChecksChanged is left to the caller.
    /// </summary>
    private void SetRowChecks(Func<DeviceRow, bool> isChecked)
    {
        _updatingChecks = true;
        try
        {
            foreach (var row in _deviceRows)
            {
                row.Check.Checked = isChecked(row);
            }
        }
        finally
        {
            _updatingChecks = false;
        }

        UpdateSelectionSummary();
    }
}
