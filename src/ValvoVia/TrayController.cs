/*
 * Owns the tray icon and its context menu: a bold title, three status labels rewritten by Update,
 * and items that raise the open, open-folder, restart and exit events for the owner to handle.
 * Double-clicking the icon also raises OpenRequested. Update derives the status text, address
 * line, warning and tooltip from the list of server states. After Dispose, Update and ShowBalloon
 * do nothing. CreateAppIcon draws a 32x32 icon in code.
 */
using ValvoVia.Models;

namespace ValvoVia;

public sealed class TrayController : IDisposable
{
    public const string AppTitle = "ELRONO Canon Connect";

    private static readonly Color RunningColor = Color.FromArgb(16, 140, 72);
    private static readonly Color StoppedColor = Color.FromArgb(176, 58, 58);
    private static readonly Color WarningColor = Color.FromArgb(176, 110, 20);

    public event EventHandler? OpenRequested;
    public event EventHandler? OpenFolderRequested;
    public event EventHandler? RestartRequested;
    public event EventHandler? ExitRequested;

    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripLabel _statusItem = new();
    private readonly ToolStripLabel _addressItem = new();
    private readonly ToolStripLabel _warningItem = new();
    private bool _disposed;

    public TrayController(Icon icon)
    {
        _menu.Font = new Font("Malgun Gothic", 9.5f);

        _menu.Items.Add(new ToolStripLabel(AppTitle)
        {
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(18, 58, 112)
        });
        _menu.Items.Add(_statusItem);
        _menu.Items.Add(_addressItem);
        _menu.Items.Add(_warningItem);
        _menu.Items.Add(new ToolStripSeparator());

        var open = new ToolStripMenuItem("프로그램 열기", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty))
        {
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold)
        };
        _menu.Items.Add(open);
        _menu.Items.Add(new ToolStripMenuItem("스캔 폴더 열기", null, (_, _) => OpenFolderRequested?.Invoke(this, EventArgs.Empty)));
        _menu.Items.Add(new ToolStripMenuItem("스캔 서버 다시 시작", null, (_, _) => RestartRequested?.Invoke(this, EventArgs.Empty)));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("프로그램 종료", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty)));

        _warningItem.ForeColor = WarningColor;
        _warningItem.Visible = false;

        _icon.Icon = icon;
        _icon.ContextMenuStrip = _menu;
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        // An initial update with an empty list shows the stopped state before the icon becomes
        // visible.
        Update(Array.Empty<ScanServerState>(), null);
        _icon.Visible = true;
    }

    public void Update(IReadOnlyList<ScanServerState> servers, string? warning)
    {
        if (_disposed)
        {
            return;
        }

        // Only running servers count. For example, two running servers with protocols A and B give
        // the status "(A, B)" and an address line with their addresses joined by two spaces.
        var running = servers.Where(s => s.Running).ToArray();
        if (running.Length > 0)
        {
            _statusItem.Text = $"● 스캔 서버 실행 중 ({string.Join(", ", running.Select(s => s.Protocol))})";
            _statusItem.ForeColor = RunningColor;
            _addressItem.Text = "   " + string.Join("  ", running.Select(s => s.Address));
            _addressItem.Visible = true;
        }
        else
        {
            _statusItem.Text = "● 스캔 서버 중지";
            _statusItem.ForeColor = StoppedColor;
            _addressItem.Visible = false;
        }

        // A null warning hides the label, while an empty string still shows a bare warning sign.
        _warningItem.Text = warning is null ? "" : "⚠ " + warning;
        _warningItem.Visible = warning is not null;

        // The tooltip lists only the first running server's address, even when several servers
        // run.
        var tooltip = AppTitle + "\n" + (running.Length > 0
            ? "스캔 서버 실행 중\n" + running[0].Address
            : "스캔 서버 중지");
        // NotifyIcon.Text rejects text longer than 127 characters, so longer tooltips are cut to
        // that length.
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
    }

    public void ShowBalloon(string text, ToolTipIcon icon = ToolTipIcon.Info)
    {
        if (!_disposed)
        {
            // The balloon is requested for 5000 milliseconds.
            _icon.ShowBalloonTip(5000, AppTitle, text, icon);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Hiding the icon before disposing it removes it from the tray right away.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    public static Icon CreateAppIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        graphics.Clear(Color.Transparent);

        // Canon 블루 라운드 사각형 배경
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // Four 16-pixel arcs, one per corner, trace a rounded square from (1,1) to (31,31) with a
        // corner radius of 8.
        path.AddArc(1, 1, 16, 16, 180, 90);
        path.AddArc(15, 1, 16, 16, 270, 90);
        path.AddArc(15, 15, 16, 16, 0, 90);
        path.AddArc(1, 15, 16, 16, 90, 90);
        path.CloseFigure();

        using (var brush = new SolidBrush(Color.FromArgb(16, 110, 190)))
        {
            graphics.FillPath(brush, path);
        }

        // "D" 글자 그리기
        using var font = new Font("Arial", 17, FontStyle.Bold, GraphicsUnit.Pixel);
        var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        // The layout rectangle is shifted 1 pixel down inside the 32-pixel icon.
        graphics.DrawString("D", font, Brushes.White, new RectangleF(0, 1, 32, 32), format);

        return Icon.FromHandle(bitmap.GetHicon());
    }
}
