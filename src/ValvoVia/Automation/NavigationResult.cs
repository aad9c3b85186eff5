using Microsoft.Web.WebView2.Core;

namespace ValvoVia.Automation;

/// <summary>
/// WebView2 navigation result.
/// </summary>
public sealed record NavigationResult(bool Success, int HttpStatus, string Error);

/// <summary>
/// A navigation failure with its sequence, URL, WebView2 error status and HTTP status.
/// </summary>
public sealed record NavigationFailure(long Sequence, string Url, CoreWebView2WebErrorStatus Status, int HttpStatus);
