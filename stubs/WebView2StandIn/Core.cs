// Stand-in for the WebView2 runtime (Microsoft Edge, a renderer) in the Wine run: Wine has no Edge runtime. It declares
// only the WebView2 types and members that ValvoVia uses and hands the work to the Chromium that the run script starts,
// over the DevTools protocol (PuppeteerSharp). As in WebView2: ExecuteScriptAsync answers the script's value as JSON
// text; a script dialog is dismissed unless Accept() was called in the ScriptDialogOpening handler; each user-data
// folder is a browser context of its own (cookies apart); navigation ids pair NavigationStarting with
// NavigationCompleted, which carries the HTTP status. The DevTools endpoint comes from VALVOVIA_WEBVIEW2_DEVTOOLS
// (default http://127.0.0.1:9222). Certificate errors are never raised: the pages here are plain HTTP.
using System.Collections.Concurrent;
using System.Text.Json;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// This enum lacks the two authentication-required values that WebView2 has after UnexpectedError.
/// </summary>
public enum CoreWebView2WebErrorStatus
{
    Unknown, CertificateCommonNameIsIncorrect, CertificateExpired, ClientCertificateContainsErrors, CertificateRevoked,
    CertificateIsInvalid, ServerUnreachable, Timeout, ErrorHttpInvalidServerResponse, ConnectionAborted, ConnectionReset,
    Disconnected, CannotConnect, HostNameNotResolved, OperationCanceled, RedirectFailed, UnexpectedError,
}

public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }

public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

public sealed class WebView2RuntimeNotFoundException(string message, Exception inner) : Exception(message, inner);

public sealed class CoreWebView2Settings
{
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
    /// <summary>
    /// None of these settings is read by this stub, so they change nothing on the page.
    /// IsGeneralAutofillEnabled starts false here, whereas in WebView2 it starts true.
    /// </summary>
    public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs(ulong navigationId, string uri) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
    public string Uri { get; } = uri;
}

public sealed class CoreWebView2NavigationCompletedEventArgs(ulong navigationId, bool isSuccess, CoreWebView2WebErrorStatus status, int httpStatusCode) : EventArgs
{
    public ulong NavigationId { get; } = navigationId;
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = status;
    public int HttpStatusCode { get; } = httpStatusCode;
}

public sealed class CoreWebView2ScriptDialogOpeningEventArgs(CoreWebView2ScriptDialogKind kind, string message) : EventArgs
{
    public CoreWebView2ScriptDialogKind Kind { get; } = kind;
    public string Message { get; } = message;
    internal bool Accepted { get; private set; }
    public void Accept() => Accepted = true;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2ServerCertificateErrorDetectedEventArgs(string requestUri) : EventArgs
{
    public string RequestUri { get; } = requestUri;
    public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
}

public sealed class CoreWebView2CookieManager
{
    private readonly IBrowserContext _context;
    internal CoreWebView2CookieManager(IBrowserContext context) => _context = context;

    public void DeleteAllCookies() => _ = Task.Run(async () =>
    {
        var cookies = await _context.GetCookiesAsync();
        if (cookies.Length > 0) await _context.DeleteCookieAsync(cookies);
    });
}

/// <summary>WebView2 environment: which user-data folder (browser context) the controls share.</summary>
public sealed class CoreWebView2Environment
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly ConcurrentDictionary<string, IBrowserContext> Contexts = new(StringComparer.OrdinalIgnoreCase);
    private static IBrowser? _browser;

    private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

    public string UserDataFolder { get; }

    /// <summary>
    /// The browser folder and the options are ignored, and nothing is checked here. WebView2 throws
    /// WebView2RuntimeNotFoundException from CreateAsync when its runtime is missing; this stub
    /// raises it only later from ContextAsync, when the first page is made.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder ?? ""));

    internal async Task<IBrowserContext> ContextAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (_browser is not { IsConnected: true })
            {
                var endpoint = Environment.GetEnvironmentVariable("VALVOVIA_WEBVIEW2_DEVTOOLS") ?? "http://127.0.0.1:9222";
                try
                {
                    _browser = await Puppeteer.ConnectAsync(new ConnectOptions { BrowserURL = endpoint, DefaultViewport = null });
                }
                catch (Exception ex)
                {
                    throw new WebView2RuntimeNotFoundException($"Chromium DevTools({endpoint})에 연결하지 못했습니다.", ex);
                }
                Contexts.Clear();
            }
            if (!Contexts.TryGetValue(UserDataFolder, out var context))
            {
                context = await _browser.CreateBrowserContextAsync();
                Contexts[UserDataFolder] = context;
            }
            return context;
        }
        finally
        {
            Gate.Release();
        }
    }
}

/// <summary>One page of Chromium standing in for a CoreWebView2.</summary>
public sealed class CoreWebView2
{
    private readonly IPage _page;
    private readonly SynchronizationContext _ui;
    private readonly object _lock = new();
    private long _navigationIds;
    private ulong? _mainNavigation;
    private int _mainStatus;
    private readonly ConcurrentDictionary<string, ulong> _frameNavigations = new();

    private CoreWebView2(IPage page, IBrowserContext context, SynchronizationContext ui)
    {
        _page = page;
        _ui = ui;
        CookieManager = new CoreWebView2CookieManager(context);
        page.Request += OnRequest;
        page.Response += OnResponse;
        page.RequestFailed += OnRequestFailed;
        page.RequestFinished += OnRequestFinished;
        page.Load += (_, _) => CompleteMain(true, CoreWebView2WebErrorStatus.Unknown);
        page.Dialog += OnDialog;
        page.Popup += OnPopup;
    }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, SynchronizationContext ui)
    {
        var context = await environment.ContextAsync();
        var page = await context.NewPageAsync();
        return new CoreWebView2(page, context, ui);
    }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    public string Source => _page.IsClosed ? "" : _page.Url;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? FrameNavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? FrameNavigationCompleted;
    public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs>? ScriptDialogOpening;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
#pragma warning disable CS0067 // Declared for the callers; the pages here are plain HTTP.
    public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
#pragma warning restore CS0067

    public void Navigate(string uri) => _ = Ignore(_page.GoToAsync(uri, new NavigationOptions { Timeout = 0 }));

    public void Reload() => _ = Ignore(_page.ReloadAsync(0));

    /// <summary>Runs the script in the main frame and answers its value as JSON ("null" when the page is changing).</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        try
        {
            var value = await _page.EvaluateExpressionAsync<JsonElement>(javaScript);
            return value.ValueKind == JsonValueKind.Undefined ? "null" : value.GetRawText();
        }
        catch (PuppeteerException)
        {
            return "null";
        }
    }

    internal Task CloseAsync() => _page.IsClosed ? Task.CompletedTask : _page.CloseAsync();

    /// <summary>PNG of the page for the control to show; null when it cannot be taken.</summary>
    internal async Task<byte[]?> ScreenshotAsync()
    {
        try { return await _page.ScreenshotDataAsync(); }
        catch (PuppeteerException) { return null; }
    }

    private void OnRequest(object? sender, RequestEventArgs e)
    {
        var request = e.Request;
        if (!request.IsNavigationRequest || request.RedirectChain.Length > 0) return;
        var id = (ulong)Interlocked.Increment(ref _navigationIds);
        if (request.Frame is null || request.Frame == _page.MainFrame)
        {
            lock (_lock)
            {
                _mainNavigation = id;
                _mainStatus = 0;
            }
            Post(() => NavigationStarting?.Invoke(this, new(id, request.Url)));
        }
        else
        {
            _frameNavigations[request.Id] = id;
            Post(() => FrameNavigationStarting?.Invoke(this, new(id, request.Url)));
        }
    }

    private void OnResponse(object? sender, ResponseCreatedEventArgs e)
    {
        if (e.Response.Request is { IsNavigationRequest: true } request && (request.Frame is null || request.Frame == _page.MainFrame))
        {
            lock (_lock) _mainStatus = (int)e.Response.Status;
        }
    }

    private void OnRequestFinished(object? sender, RequestEventArgs e) => CompleteFrame(e.Request, true);

    private void OnRequestFailed(object? sender, RequestEventArgs e)
    {
        var request = e.Request;
        if (!request.IsNavigationRequest) return;
        if (!CompleteFrame(request, false))
        {
            CompleteMain(false, StatusOf(request.FailureText));
        }
    }

    private bool CompleteFrame(IRequest request, bool success)
    {
        if (!_frameNavigations.TryRemove(request.Id, out var id)) return false;
        var status = request.Response is { } response ? (int)response.Status : 0;
        Post(() => FrameNavigationCompleted?.Invoke(this, new(id, success && status < 400,
            success ? CoreWebView2WebErrorStatus.Unknown : StatusOf(request.FailureText), status)));
        return true;
    }

    private void CompleteMain(bool loaded, CoreWebView2WebErrorStatus error)
    {
        ulong id;
        int status;
        lock (_lock)
        {
            if (_mainNavigation is not { } pending) return;
            id = pending;
            status = _mainStatus;
            _mainNavigation = null;
        }
        var success = loaded && status is 0 or < 400;
        Post(() => NavigationCompleted?.Invoke(this, new(id, success, success ? CoreWebView2WebErrorStatus.Unknown : error, status)));
    }

    private static CoreWebView2WebErrorStatus StatusOf(string? failure) => failure switch
    {
        null => CoreWebView2WebErrorStatus.Unknown,
        _ when failure.Contains("ERR_ABORTED") => CoreWebView2WebErrorStatus.OperationCanceled,
        _ when failure.Contains("ERR_CONNECTION_REFUSED") || failure.Contains("ERR_ADDRESS_UNREACHABLE") => CoreWebView2WebErrorStatus.CannotConnect,
        _ when failure.Contains("ERR_CONNECTION_RESET") => CoreWebView2WebErrorStatus.ConnectionReset,
        _ when failure.Contains("ERR_CONNECTION_CLOSED") || failure.Contains("ERR_EMPTY_RESPONSE") => CoreWebView2WebErrorStatus.ConnectionAborted,
        _ when failure.Contains("TIMED_OUT") => CoreWebView2WebErrorStatus.Timeout,
        _ when failure.Contains("ERR_NAME_NOT_RESOLVED") => CoreWebView2WebErrorStatus.HostNameNotResolved,
        _ when failure.Contains("ERR_CERT") => CoreWebView2WebErrorStatus.CertificateIsInvalid,
        _ when failure.Contains("ERR_INTERNET_DISCONNECTED") => CoreWebView2WebErrorStatus.Disconnected,
        _ => CoreWebView2WebErrorStatus.Unknown,
    };

    /// <summary>
    /// WebView2 raises ScriptDialogOpening only when AreDefaultScriptDialogsEnabled is false. This
    /// stub raises it for every dialog whatever that setting holds.
    /// </summary>
    private void OnDialog(object? sender, DialogEventArgs e)
    {
        var dialog = e.Dialog;
        var kind = dialog.DialogType switch
        {
            DialogType.Confirm => CoreWebView2ScriptDialogKind.Confirm,
            DialogType.Prompt => CoreWebView2ScriptDialogKind.Prompt,
            DialogType.BeforeUnload => CoreWebView2ScriptDialogKind.Beforeunload,
            _ => CoreWebView2ScriptDialogKind.Alert,
        };
        Post(() =>
        {
            var args = new CoreWebView2ScriptDialogOpeningEventArgs(kind, dialog.Message);
            try { ScriptDialogOpening?.Invoke(this, args); }
            finally { _ = Ignore(args.Accepted ? dialog.Accept() : dialog.Dismiss()); }
        });
    }

    private void OnPopup(object? sender, PuppeteerSharp.PopupEventArgs e)
    {
        var popup = e.PopupPage;
        Post(() =>
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(popup.Url);
            NewWindowRequested?.Invoke(this, args);
            if (args.Handled) _ = Ignore(popup.CloseAsync());
        });
    }

    private void Post(Action action) => _ui.Post(_ => action(), null);

    private static async Task Ignore(Task task)
    {
        try { await task; }
        catch (Exception) { /* failures are reported through the navigation events */ }
    }
}
