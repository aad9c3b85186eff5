// Stand-in for the diagnostics upload server (the real one cannot be had here): it receives the POST, checks
// X-DCC-Key-Id, X-DCC-Timestamp (±5 min), X-DCC-Nonce (once only) and X-DCC-Signature =
// lower-hex(HMAC-SHA256(key, timestamp + "\n" + nonce + "\n" + lower-hex(SHA-256(body)))) with the key it was started
// with, stores the body under its id and answers {"ok":true,"id":...}, or {"ok":false,"code":...,"msg":...} with a 4xx.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DiagnosticsUploadStandIn;

public sealed record UploadServerOptions(string Url, string KeyId, byte[] Key, string StoreFolder, X509Certificate2? Certificate = null);

public sealed class UploadServer : IAsyncDisposable
{
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    private readonly UploadServerOptions _options;
    private readonly ConcurrentDictionary<string, bool> _nonces = new();
    private WebApplication? _app;

    public UploadServer(UploadServerOptions options) => _options = options;

    public async Task StartAsync()
    {
        Directory.CreateDirectory(_options.StoreFolder);
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var url = new Uri(_options.Url);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Parse(url.Host), url.Port, listen =>
        {
            // TLS 1.2: the client under Wine (schannel) does not take TLS 1.3.
            if (_options.Certificate is { } certificate)
                listen.UseHttps(certificate, https => https.SslProtocols = System.Security.Authentication.SslProtocols.Tls12);
        }));
        var app = builder.Build();
        app.MapPost(url.AbsolutePath, (Func<HttpContext, Task<IResult>>)ReceiveAsync);
        await app.StartAsync();
        _app = app;
    }

    private async Task<IResult> ReceiveAsync(HttpContext context)
    {
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer);
        var body = buffer.ToArray();
        var headers = context.Request.Headers;
        string timestamp = headers["X-DCC-Timestamp"].ToString(), nonce = headers["X-DCC-Nonce"].ToString();

        if (headers["X-DCC-Key-Id"].ToString() != _options.KeyId)
            return Refuse(401, "unknown_key", "등록되지 않은 키 ID입니다.");
        if (!long.TryParse(timestamp, out var seconds)
            || (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(seconds)).Duration() > ClockSkew)
            return Refuse(401, "bad_timestamp", "요청 시각이 서버 시각과 맞지 않습니다.");
        var expected = Convert.ToHexString(HMACSHA256.HashData(_options.Key,
            Encoding.UTF8.GetBytes($"{timestamp}\n{nonce}\n{Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant()}"))).ToLowerInvariant();
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(headers["X-DCC-Signature"].ToString())))
            return Refuse(401, "bad_signature", "서명이 올바르지 않습니다.");
        if (nonce.Length != 32 || !_nonces.TryAdd(nonce, true))
            return Refuse(401, "replayed", "이미 사용한 nonce입니다.");
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.GetProperty("schema").GetString() != "dcc-diagnostics/1")
                return Refuse(400, "bad_schema", "지원하지 않는 schema입니다.");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Refuse(400, "bad_body", "본문이 진단 JSON이 아닙니다.");
        }

        var id = $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
        await File.WriteAllBytesAsync(Path.Combine(_options.StoreFolder, id + ".json"), body);
        Console.WriteLine($"received {id} ({body.Length} bytes)");
        return Results.Json(new { ok = true, id });
    }

    private static IResult Refuse(int status, string code, string message) =>
        Results.Json(new { ok = false, code, msg = message }, statusCode: status);

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}
