/*
 * Runs an embedded Kestrel host that serves one folder as a small WebDAV subset (OPTIONS,
 * PROPFIND, MKCOL, PUT, GET, HEAD, DELETE) behind HTTP Basic credentials, optionally over TLS 1.2
 * or 1.3. StartAsync builds and starts the host and StopAsync tears it down. Both run under one
 * semaphore, so starts and stops never interleave over the shared host and certificate fields.
 * Every request goes through HandleRequestAsync, which checks credentials, maps the URL to a path
 * inside the folder with NormalizeWebDavPath and SafeCombine, then dispatches on the method.
 * Finished uploads raise FileSaved, and failures raise ErrorOccurred unless a stop is under way.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValvoVia.Services;

public sealed class WebDavServer : IAsyncDisposable
{
    /// <summary>
    /// Binary gate held for the whole of StartAsync and StopAsync, so a host is never built while
    /// another is being torn down.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;
    private X509Certificate2? _certificate;
    /// <summary>
    /// Set to 1 while stopping, so RaiseError drops errors from shutting the host down, and reset
    /// to 0 on each start.
    /// </summary>
    private int _stopFlag;

    public bool IsRunning { get; private set; }
    public event Action<string>? FileSaved;
    public event Action<string>? ErrorOccurred;

    public async Task StartAsync(
        ScanSettings settings,
        CancellationToken cancellationToken = default,
        X509Certificate2? httpsCertificate = null)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        WebApplication? starting = null;
        try
        {
            if (_app is not null)
            {
                throw new InvalidOperationException("WebDAV 서버가 이미 실행 중입니다.");
            }

            Volatile.Write(ref _stopFlag, 0);
            Directory.CreateDirectory(settings.Folder);

            var options = new WebApplicationOptions
            {
                Args = [],
                ContentRootPath = AppContext.BaseDirectory,
                ApplicationName = "ValvoVia",
            };
            var builder = WebApplication.CreateBuilder(options);
            builder.Logging.ClearProviders();

            if (settings.UseHttps)
            {
                // The certificate is stored before Kestrel is configured because the Kestrel
                // callback reads it from the field, and StopCoreAsync disposes it later.
                _certificate = httpsCertificate ?? CertificateManager.Prepare(NetworkHelper.GetLocalIPv4Addresses()).Certificate;
            }

            builder.WebHost.ConfigureKestrel(options =>
            {
                // Null removes Kestrel's request body size cap, so large PUT uploads are not
                // rejected.
                options.Limits.MaxRequestBodySize = null;
                if (settings.UseHttps)
                {
                    var certificate = _certificate ?? throw new InvalidOperationException("SSL 인증서를 준비하지 못했습니다.");
                    options.ListenAnyIP(settings.Port, listen => listen.UseHttps(certificate, https =>
                    {
                        https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                                              System.Security.Authentication.SslProtocols.Tls13;
                    }));
                }
                else
                {
                    options.ListenAnyIP(settings.Port);
                }
            });

            // Swaps every registered host lifetime for one that does nothing, so only StopAsync on
            // this class stops the server rather than console or process shutdown signals.
            ReplaceConsoleLifetime(builder);
            var app = builder.Build();
            starting = app;
            // Any exception from request handling is reported through ErrorOccurred and, if no
            // bytes have been sent yet, turned into a bare 500 response.
            app.Run(async context =>
            {
                try
                {
                    await HandleRequestAsync(context, settings).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    RaiseError(ex);
                    if (!context.Response.HasStarted)
                    {
                        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                        await context.Response.CompleteAsync().ConfigureAwait(false);
                    }
                }
            });

            await app.StartAsync(cancellationToken).ConfigureAwait(false);
            // _app is set only after a successful start, and starting is cleared so the catch
            // below will not dispose a running host.
            _app = app;
            starting = null;
            IsRunning = true;
        }
        catch
        {
            // When the "already running" exception was thrown, _app is still set, so the live host
            // and its certificate are left alone and only a half-built host is cleaned up.
            if (_app is null)
            {
                if (starting is not null)
                {
                    try { await starting.DisposeAsync().ConfigureAwait(false); } catch { }
                }

                DisposeCertificate();
            }

            IsRunning = _app is not null;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // After this the gate is disposed, so later StartAsync or StopAsync calls fail with
        // ObjectDisposedException.
        _gate.Dispose();
    }

    private async Task StopCoreAsync()
    {
        var app = _app;
        if (app is null)
        {
            IsRunning = false;
            return;
        }

        // Raised before stopping, so exceptions from in-flight requests and from shutdown itself
        // are not reported as errors.
        Volatile.Write(ref _stopFlag, 1);
        try
        {
            // Gives the host up to eight seconds to drain requests before stopping is cancelled.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await app.StopAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(ex);
        }

        // Stop and dispose are caught separately, so the host is still disposed and the fields
        // cleared even when stopping fails.
        try
        {
            await app.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            RaiseError(ex);
        }

        if (ReferenceEquals(_app, app))
        {
            _app = null;
        }

        DisposeCertificate();
        IsRunning = false;
    }

    private void DisposeCertificate()
    {
        try { _certificate?.Dispose(); } catch { }
        _certificate = null;
    }

    private async Task HandleRequestAsync(HttpContext context, ScanSettings settings)
    {
        // OPTIONS skips the credential check, while every other method needs matching Basic
        // credentials.
        if (!HttpMethods.IsOptions(context.Request.Method) && !IsAuthorized(context, settings))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"CyvazaScan\"";
            await context.Response.CompleteAsync().ConfigureAwait(false);
            return;
        }

        context.Response.Headers["DAV"] = "1,2";
        context.Response.Headers["MS-Author-Via"] = "DAV";

        var requestPath = context.Request.Path.Value ?? "/";
        var relative = NormalizeWebDavPath(requestPath);
        // A null result means the URL resolved outside the served folder, such as "/scan/../x",
        // and the request is refused with 400.
        var localPath = SafeCombine(settings.Folder, relative);
        if (localPath is null)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        switch (context.Request.Method.ToUpperInvariant())
        {
            case "OPTIONS":
                context.Response.StatusCode = StatusCodes.Status200OK;
                context.Response.Headers.Allow = "OPTIONS, PROPFIND, MKCOL, PUT, GET, HEAD, DELETE";
                break;

            case "PROPFIND":
                await HandlePropFind(context, settings.Folder, localPath, requestPath).ConfigureAwait(false);
                break;

            case "MKCOL":
                // An existing folder gives 405; otherwise the folder is created along with any
                // missing parents.
                if (Directory.Exists(localPath))
                {
                    context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    break;
                }
                Directory.CreateDirectory(localPath);
                context.Response.StatusCode = StatusCodes.Status201Created;
                break;

            case "PUT":
            {
                var parent = Path.GetDirectoryName(localPath);
                // Missing parent folders are created, so a PUT to "/scan/a/b/x.pdf" works without
                // MKCOL calls first.
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                var existed = File.Exists(localPath);
                // FileMode.Create truncates an existing file, and FileShare.None blocks other
                // readers and writers while the body is copied.
                await using (var stream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await context.Request.Body.CopyToAsync(stream, context.RequestAborted).ConfigureAwait(false);
                }
                // 204 for an overwrite and 201 for a new file, decided before the write created
                // it.
                context.Response.StatusCode = existed ? StatusCodes.Status204NoContent : StatusCodes.Status201Created;
                // Raised only after the stream is closed, so handlers see a complete file, and a
                // throwing handler is reported without changing the response.
                try { FileSaved?.Invoke(localPath); } catch (Exception ex) { RaiseError(ex); }
                break;
            }

            case "GET":
                // Only files are served; a GET on a folder gives 404.
                if (!File.Exists(localPath)) context.Response.StatusCode = StatusCodes.Status404NotFound;
                else await context.Response.SendFileAsync(localPath, context.RequestAborted).ConfigureAwait(false);
                break;

            case "HEAD":
                // Folders, including the root, answer 200 with an empty body length.
                if (IsCollection(localPath, settings.Folder, relative))
                {
                    context.Response.StatusCode = StatusCodes.Status200OK;
                    context.Response.ContentLength = 0;
                    break;
                }

                if (!File.Exists(localPath))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    break;
                }

                context.Response.StatusCode = StatusCodes.Status200OK;
                context.Response.ContentLength = new FileInfo(localPath).Length;
                break;

            case "DELETE":
                if (File.Exists(localPath))
                {
                    File.Delete(localPath);
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                }
                else if (Directory.Exists(localPath) && !PathsEqual(localPath, settings.Folder))
                {
                    Directory.Delete(localPath, true);
                    context.Response.StatusCode = StatusCodes.Status204NoContent;
                }
                else context.Response.StatusCode = StatusCodes.Status404NotFound;
                break;

            default:
                context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                context.Response.Headers.Allow = "OPTIONS, PROPFIND, MKCOL, PUT, GET, HEAD, DELETE";
                break;
        }
    }

    private void RaiseError(Exception ex)
    {
        // Silent while stopping. An empty exception message falls back to the exception type name,
        // and exceptions from subscribers are swallowed.
        if (Volatile.Read(ref _stopFlag) == 1) return;
        var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
        try { ErrorOccurred?.Invoke(message); } catch { }
    }

    private static void ReplaceConsoleLifetime(WebApplicationBuilder builder)
    {
        // Iterates backwards so RemoveAt does not shift entries that have not been checked yet.
        for (var i = builder.Services.Count - 1; i >= 0; i--)
        {
            if (builder.Services[i].ServiceType == typeof(IHostLifetime))
            {
                builder.Services.RemoveAt(i);
            }
        }
        builder.Services.AddSingleton<IHostLifetime, SilentHostLifetime>();
    }

    private sealed class SilentHostLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private static bool IsAuthorized(HttpContext context, ScanSettings settings)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            // Skips the six-character "Basic " prefix. Invalid Base64 throws, which the catch
            // turns into a refusal.
            var raw = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim()));
            // Splits at the first colon only, so "user:pa:ss" gives user "user" and password
            // "pa:ss".
            var index = raw.IndexOf(':');
            if (index < 0) return false;
            var user = raw[..index];
            var password = raw[(index + 1)..];
            return string.Equals(user, settings.User, StringComparison.Ordinal)
                && string.Equals(password, settings.Password, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Maps both the "/scan" prefix and the bare root onto the folder: "/scan", "/scan/" and "/"
    /// become empty, "/scan/a/b.pdf" becomes "a/b.pdf", and "/other/x" becomes "other/x".
    /// </summary>
    private static string NormalizeWebDavPath(string requestPath)
    {
        var decoded = requestPath.Replace('\\', '/').Trim();
        if (decoded.Equals("/scan", StringComparison.OrdinalIgnoreCase) || decoded.Equals("/scan/", StringComparison.OrdinalIgnoreCase) || decoded == "/")
        {
            return string.Empty;
        }
        if (decoded.StartsWith("/scan/", StringComparison.OrdinalIgnoreCase)) return decoded[6..];
        return decoded.TrimStart('/');
    }

    private static string? SafeCombine(string root, string relative)
    {
        // The trailing separator stops a sibling such as "C:\Scans2" from passing a prefix check
        // against "C:\Scans".
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        // With root "C:\Scans", "a\x.pdf" resolves to "C:\Scans\a\x.pdf" and is kept, while "..\x"
        // resolves to "C:\x" and gives null. The comparison ignores case.
        if (!target.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
            !PathsEqual(target, rootFull.TrimEnd(Path.DirectorySeparatorChar))) return null;
        return target;
    }

    /// <summary>
    /// An empty relative path is the root even before the folder exists on disk.
    /// </summary>
    private static bool IsCollection(string localPath, string root, string relative)
    {
        return relative.Length == 0 || PathsEqual(localPath, root) || Directory.Exists(localPath);
    }

    /// <summary>
    /// Full paths are compared without trailing separators and ignoring case, so "C:\Scans\" equals
    /// "c:\scans".
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    private static async Task HandlePropFind(HttpContext context, string root, string localPath, string requestPath)
    {
        // The root counts as present even if its folder is missing; anything else must exist as a
        // file or folder.
        if (!File.Exists(localPath) && !Directory.Exists(localPath) && !PathsEqual(localPath, root))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var dav = (XNamespace)"DAV:";
        var multistatus = new XElement(dav + "multistatus");
        var isDirectory = Directory.Exists(localPath) || PathsEqual(localPath, root);
        // Folder hrefs always end in "/", so "/scan" is reported as "/scan/".
        var selfHref = requestPath.EndsWith('/') || !isDirectory ? requestPath : requestPath + "/";
        AddResponse(selfHref == "" ? "/scan/" : selfHref, localPath, isDirectory, multistatus);

        var depth = context.Request.Headers["Depth"].ToString();
        // Any Depth other than "0", including a missing header or "infinity", lists only the
        // immediate children, folders first and then files.
        if (isDirectory && depth != "0")
        {
            foreach (var directory in Directory.EnumerateDirectories(localPath))
            {
                AddResponse(ToHref(root, directory, true, requestPath), directory, true, multistatus);
            }
            foreach (var file in Directory.EnumerateFiles(localPath))
            {
                AddResponse(ToHref(root, file, false, requestPath), file, false, multistatus);
            }
        }

        var document = new XDocument(new XDeclaration("1.0", "utf-8", null), multistatus);
        context.Response.StatusCode = StatusCodes.Status207MultiStatus;
        context.Response.ContentType = "application/xml; charset=utf-8";
        // Written as one unformatted string with status 207, which is the WebDAV multi-status
        // response.
        await context.Response.WriteAsync(document.ToString(SaveOptions.DisableFormatting)).ConfigureAwait(false);
    }

    private static void AddResponse(string href, string path, bool isDirectory, XElement multistatus)
    {
        var dav = (XNamespace)"DAV:";
        var prop = new XElement(dav + "prop",
            new XElement(dav + "displayname", isDirectory ? new DirectoryInfo(path).Name : new FileInfo(path).Name),
            new XElement(dav + "resourcetype", isDirectory ? new XElement(dav + "collection") : null));
        // Only files carry a length and a last-modified date, formatted with "R" as an RFC 1123
        // date in UTC.
        if (!isDirectory)
        {
            var info = new FileInfo(path);
            prop.Add(new XElement(dav + "getcontentlength", info.Length));
            prop.Add(new XElement(dav + "getlastmodified", info.LastWriteTimeUtc.ToString("R")));
        }
        multistatus.Add(new XElement(dav + "response",
            new XElement(dav + "href", href),
            new XElement(dav + "propstat", prop, new XElement(dav + "status", "HTTP/1.1 200 OK"))));
    }

    /// <summary>
    /// Builds a child's href relative to the served root, percent-escaping each segment. For
    /// example, root "C:\Scans", file "C:\Scans\a b\x.pdf" and a request under "/scan" give
    /// "/scan/a%20b/x.pdf".
    /// </summary>
    private static string ToHref(string root, string path, bool directory, string requestPath)
    {
        var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
        // Children reuse the prefix the client used, so clients that address "/" and clients that
        // address "/scan/" each get hrefs they can follow.
        var basePath = UsesScanPrefix(requestPath) ? "/scan/" : "/";
        var encoded = string.Join('/', relative.Split('/').Select(Uri.EscapeDataString));
        var href = basePath + encoded;
        return directory ? href.TrimEnd('/') + "/" : href;
    }

    /// <summary>
    /// Case-insensitive, with backslashes read as slashes; "/scanner" does not count, because the
    /// prefix must be followed by "/" or end there.
    /// </summary>
    private static bool UsesScanPrefix(string requestPath)
    {
        var normalized = requestPath.Replace('\\', '/');
        return normalized.Equals("/scan", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/scan/", StringComparison.OrdinalIgnoreCase);
    }
}
