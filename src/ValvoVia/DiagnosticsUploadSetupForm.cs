/*
 * A modal dialog for editing the diagnostics upload settings. The constructor loads the saved
 * config, pre-fills the endpoint (DefaultEndpoint when nothing is saved) and the key ID, leaves
 * the key box empty, and shows any load error in the red label. Save and Delete call
 * DiagnosticsUploadService. Each sets ResultMessage and closes with OK only when it succeeds; on a
 * caught error the dialog stays open and shows the exception message. The rows are stacked top to
 * bottom in a one-column table with fixed heights.
 */
using ValvoVia.Services;

namespace ValvoVia;

/// <summary>
/// [업로드 설정] 대화상자 — 진단 업로드 주소, 키 ID, 키(base64)를 저장하거나 지운다.
/// 키는 DiagnosticsUploadService.SaveConfig가 이 PC/사용자의 DPAPI로 보호해 저장한다.
/// </summary>
public sealed class DiagnosticsUploadSetupForm : Form
{
    private readonly TextBox _endpointBox = new();
    private readonly TextBox _keyIdBox = new();
    private readonly TextBox _keyBox = new();
    private readonly Label _errorLabel = new();

    public DiagnosticsUploadSetupForm()
    {
        Text = "진단 업로드 설정";
        Font = new Font("Malgun Gothic", 9.75f);
        BackColor = Color.FromArgb(244, 247, 251);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 330);

        // A load error does not stop the dialog from opening: the fields fall back to defaults and
        // the error text appears in the label further down.
        var config = DiagnosticsUploadService.LoadConfig(out var loadError);
        _endpointBox.Text = config?.Endpoint ?? DiagnosticsUploadService.DefaultEndpoint;
        _keyIdBox.Text = config?.KeyId ?? "";
        // The saved key is never put back into the box. The placeholder only says whether a config
        // exists, so each save needs the key typed again.
        _keyBox.UseSystemPasswordChar = true;
        _keyBox.PlaceholderText = config is null ? "base64 (32바이트 이상)" : "저장하려면 키(base64)를 다시 입력하세요";

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(20, 14, 20, 12),
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow(table, Caption("업로드 주소 (https://)"), 24);
        AddRow(table, _endpointBox, 30);
        AddRow(table, Caption("키 ID"), 24);
        AddRow(table, _keyIdBox, 30);
        AddRow(table, Caption("키 (base64)"), 24);
        AddRow(table, _keyBox, 30);

        _errorLabel.Dock = DockStyle.Fill;
        // Mnemonics are turned off so that an '&' in an exception message is shown as written
        // rather than as an underline marker.
        _errorLabel.UseMnemonic = false;
        _errorLabel.ForeColor = Color.FromArgb(176, 58, 58);
        _errorLabel.Text = loadError ?? "";
        AddRow(table, _errorLabel, 44);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0),
        };
        // In a RightToLeft flow the first button added sits rightmost, so on screen the order from
        // left to right is 저장, 삭제, 취소. Closing with 취소 leaves ResultMessage null and the result
        // Cancel.
        buttons.Controls.Add(Button("취소", (_, _) => Close()));
        buttons.Controls.Add(Button("삭제", OnDeleteClick));
        buttons.Controls.Add(Button("저장", OnSaveClick));
        AddRow(table, buttons, 40);

        Controls.Add(table);
    }

    /// <summary>대화상자를 닫은 뒤 메인 창 로그에 남길 문장.</summary>
    public string? ResultMessage { get; private set; }

    private void OnSaveClick(object? sender, EventArgs e)
    {
        try
        {
            // The endpoint and key ID are trimmed, but the key text is passed exactly as typed.
            DiagnosticsUploadService.SaveConfig(_endpointBox.Text.Trim(), _keyIdBox.Text.Trim(), _keyBox.Text);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            _errorLabel.Text = ex.Message;
            return;
        }

        ResultMessage = $"✓ 진단 업로드 설정 저장: {_endpointBox.Text.Trim()} (키 ID {_keyIdBox.Text.Trim()})";
        // Setting DialogResult on a dialog shown modally closes it, so the OK result comes only
        // after a successful save.
        DialogResult = DialogResult.OK;
    }

    private void OnDeleteClick(object? sender, EventArgs e)
    {
        try
        {
            // DeleteConfig reports whether anything was there to delete. Either answer closes the
            // dialog with OK, each with its own message.
            ResultMessage = DiagnosticsUploadService.DeleteConfig()
                ? "진단 업로드 설정을 삭제했습니다. 진단 자료는 이 PC에만 저장됩니다."
                : "삭제할 진단 업로드 설정이 없습니다.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _errorLabel.Text = "진단 업로드 설정을 삭제하지 못했습니다. " + ex.Message;
            return;
        }

        DialogResult = DialogResult.OK;
    }

    private static Label Caption(string text) => new()
    {
        Text = text,
        TextAlign = ContentAlignment.BottomLeft,
        ForeColor = Color.FromArgb(35, 48, 66),
        Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold),
    };

    private static Button Button(string text, EventHandler onClick) =>
        MainForm.StyleSecondary(new Button { Text = text, Size = new Size(96, 32), Margin = new Padding(8, 4, 0, 0) }, onClick);

    private static void AddRow(TableLayoutPanel table, Control control, int height)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        control.Dock = DockStyle.Fill;
        if (control is TextBox textBox)
        {
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Margin = new Padding(0, 2, 0, 2);
        }
        // RowCount++ gives each control the next row index and grows the count. Because RowStyles
        // are added in the same order, every control gets the height passed with it.
        table.Controls.Add(control, 0, table.RowCount++);
    }
}
