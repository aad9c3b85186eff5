// Stand-in for the WebView2 WinForms control (see Core.cs): the page itself renders in headless Chromium; the control
// shows the last screenshot of it.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Unlike the real control's live page, the picture changes only when a navigation completes while
/// the control is visible; later in-page changes stay unseen.
/// </summary>
public class WebView2 : Control
{
    private Image? _shot;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 is not null) return;
        var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        CoreWebView2 = await Microsoft.Web.WebView2.Core.CoreWebView2.CreateAsync(
            environment ?? await CoreWebView2Environment.CreateAsync(), ui);
        CoreWebView2.NavigationCompleted += async (_, _) =>
        {
            if (CoreWebView2 is null || IsDisposed || !Visible || Width < 1) return;
            var png = await CoreWebView2.ScreenshotAsync();
            if (png is null || IsDisposed) return;
            _shot?.Dispose();
            _shot = Image.FromStream(new MemoryStream(png));
            Invalidate();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_shot is not null) e.Graphics.DrawImage(_shot, 0, 0);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            var core = CoreWebView2;
            CoreWebView2 = null;
            if (core is not null) _ = core.CloseAsync();
            _shot?.Dispose();
        }
        base.Dispose(disposing);
    }
}
