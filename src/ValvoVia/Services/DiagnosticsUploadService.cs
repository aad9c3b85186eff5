/*
 * Uploads failure diagnostic files to a server with HMAC-signed requests and manages the per-PC
 * upload settings they need. An administrator's endpoint, key ID and base64 key go through
 * SaveConfig, which writes the key only in the form returned by AppSettingsStore.ProtectBytes.
 * LoadConfig reads that file back, and TryCreate unprotects the key and builds a service that
 * holds its own copy of the key until Dispose zeroes it. UploadAsync reads a diagnostic file, has
 * BuildBody sanitize and wrap it, signs the exact bytes with Sign and posts them. File, network
 * and server errors come back as a Failed result instead of being thrown.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ValvoVia.Automation;

namespace ValvoVia.Services;

/// <summary>
/// 업로드 설정 파일(%LOCALAPPDATA%\ValvoVia\diagnostics-upload.json).
/// key 는 공유형 앱이라 바이너리에 박지 않고, 관리자가 PC별로 입력해 Windows(DPAPI)로 보호한다.
/// </summary>
public sealed record DiagnosticsUploadConfig(string Endpoint, string KeyId, string ProtectedKey);

/// <summary>진단 업로드 본문의 메타 (앱이 채우는 값).</summary>
public sealed record DiagnosticsUploadMeta(
    string? CopierIp,
    string? CopierModel,
    string? RemoteUiProfile,
    string? RemoteUiUrl,
    string? FailureStage,
    string? Reason,
    string? PcIp);

/// <summary>진단 업로드 결과.</summary>
public sealed record DiagnosticsUploadResult(DiagnosticsUploadOutcome Outcome, string? ServerId = null, string? Error = null);

/// <summary>
/// 자동 설치·인식·등록 실패 진단 파일을 서버로 보낸다.
///
/// 요청:
///   POST {endpoint}   Content-Type: application/json; charset=utf-8
///   X-DCC-Key-Id:     cpk1
///   X-DCC-Timestamp:  Unix seconds
///   X-DCC-Nonce:      hex(16)
///   X-DCC-Signature:  lower-hex(HMAC-SHA256(key, timestamp + "\n" + nonce + "\n" + body-sha256-hex))
/// 본문: { schema, meta{…}, diagnostic{…Sanitize 적용…} }
/// 응답: { ok, id } 또는 { ok:false, code, msg }
/// </summary>
public sealed class DiagnosticsUploadService : IDisposable
{
    /// <summary>설정·키 저장소(%LOCALAPPDATA%\ValvoVia 아래).</summary>
    public const string ConfigFileName = "diagnostics-upload.json";

    /// <summary>기본 업로드 주소.</summary>
    public const string DefaultEndpoint = "https://diagnostics.example/copier/api_canon_diagnostics.php";

    /// <summary>
    /// Sent as the top-level "schema" value of every body built by BuildBody.
    /// </summary>
    public const string Schema = "dcc-diagnostics/1";

    /// <summary>본문 최대 크기.</summary>
    public const int MaxBodyBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Enforced both when saving a config and in the constructor, so a decoded key of 31 bytes is
    /// rejected on either path.
    /// </summary>
    public const int MinKeyBytes = 32;

    /// <summary>
    /// Applied per request to the HttpClient created in UploadAsync; hitting it surfaces there as
    /// an OperationCanceledException while the caller's token is still not cancelled.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Allows 1 to 32 ASCII letters, digits, underscores or hyphens, so the value can go into the
    /// X-DCC-Key-Id header unchanged.
    /// </summary>
    private static readonly Regex KeyIdPattern = new("^[A-Za-z0-9_-]{1,32}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The same purpose string is passed when protecting the key in SaveConfig and when
    /// unprotecting it in TryCreate.
    /// </summary>
    private const string KeyPurpose = "ValvoVia.DiagnosticsUpload.v1";

    private readonly string _endpoint;
    private readonly string _keyId;
    private readonly byte[] _key;
    private readonly HttpMessageHandler? _handler;

    public DiagnosticsUploadService(
        string endpoint,
        string keyId,
        byte[] key,
        HttpMessageHandler? handler = null,
        bool requireHttps = true)
    {
        // With requireHttps false, plain http is also accepted; the message below still only
        // mentions https.
        if (!IsValidEndpoint(endpoint, requireHttps))
        {
            throw new ArgumentException("진단 업로드 주소는 https:// 이어야 합니다.");
        }

        if (!KeyIdPattern.IsMatch(keyId))
        {
            throw new ArgumentException("진단 업로드 키 ID 형식이 올바르지 않습니다.");
        }

        if (key.Length < MinKeyBytes)
        {
            throw new ArgumentException("진단 업로드 키 길이가 너무 짧습니다.");
        }

        _endpoint = endpoint;
        _keyId = keyId;
        // ToArray makes a private copy, so the caller can zero its own array right after
        // construction without affecting signing.
        _key = key.ToArray();
        _handler = handler;
    }

    /// <summary>
    /// Zeroes only the service's copy; after this, any further UploadAsync call would sign with an
    /// all-zero buffer.
    /// </summary>
    public void Dispose()
    {
        // 읽기 전용 스냅샷 사본. 원본 키는 호출자가 finally 에서 지운다.
        CryptographicOperations.ZeroMemory(_key);
    }

    public static string AppVersion
    {
        get
        {
            // "1.0.0-beta.1+sha" → "1.0.0-beta.1"
            string? info = Assembly.GetEntryAssembly()?
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return info?.Split('+')[0] ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        }
    }

    /// <summary>설정·키 저장 폴더. EXE 폴더(단일파일 배포에서 전 사용자 공유)를 쓰지 않는다.</summary>
    public static string DefaultConfigDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ValvoVia");

    public static bool IsValidEndpoint(string endpoint, bool requireHttps = true)
    {
        // Because && binds tighter than ||, a non-https scheme fails unless requireHttps is false
        // and the scheme is http; any query string or user-info part also fails.
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps && (requireHttps || uri.Scheme != Uri.UriSchemeHttp)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        return true;
    }

    public static bool IsValidKeyId(string keyId) => KeyIdPattern.IsMatch(keyId);

    /// <summary>관리자 입력을 검증·암호화해 diagnostics-upload.json 으로 저장한다 (원자적).</summary>
    public static void SaveConfig(string endpoint, string keyId, string keyBase64, string? directory = null)
    {
        if (!IsValidEndpoint(endpoint))
        {
            throw new ArgumentException("업로드 주소는 https:// 로 시작해야 하고 ? 파라미터를 넣을 수 없습니다.");
        }

        if (!IsValidKeyId(keyId))
        {
            throw new ArgumentException("키 ID는 영문·숫자·_- 32자 이내로 입력하세요.");
        }

        byte[] keyBytes;
        try
        {
            // Surrounding whitespace is trimmed first, since pasted keys often carry a trailing
            // newline.
            keyBytes = Convert.FromBase64String(keyBase64.Trim());
        }
        catch (FormatException)
        {
            throw new ArgumentException("키는 base64 형식이어야 합니다.");
        }

        try
        {
            // The length check sits inside the try so the decoded bytes are zeroed by the finally
            // even when they are rejected.
            if (keyBytes.Length < MinKeyBytes)
            {
                throw new ArgumentException($"키는 {MinKeyBytes}바이트 이상이어야 합니다.");
            }

            var config = new DiagnosticsUploadConfig(
                endpoint, keyId, AppSettingsStore.ProtectBytes(keyBytes, KeyPurpose));

            string dir = directory ?? DefaultConfigDirectory;
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, ConfigFileName);
            string temp = file + ".tmp";
            // Writing to a .tmp file and then moving it over the target means an interrupted write
            // leaves the temp file behind instead of a truncated config.
            File.WriteAllText(temp, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
            // overwrite: true replaces an existing config, so saving again simply re-registers.
            File.Move(temp, file, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(keyBytes);
        }
    }

    /// <summary>등록된 업로드 설정을 지운다.</summary>
    public static bool DeleteConfig(string? directory = null)
    {
        string file = Path.Combine(directory ?? DefaultConfigDirectory, ConfigFileName);
        if (!File.Exists(file))
        {
            return false;
        }

        File.Delete(file);
        return true;
    }

    /// <summary>
    /// 설정 로드. 보호된 키가 이 PC/사용자에서 복호화 가능한지는 여기서 확인하지 않고
    /// <see cref="TryCreate"/>에서 한다. EXE 폴더의 평문 설정은 사용하지 않고 오직 안내만 한다.
    /// </summary>
    public static DiagnosticsUploadConfig? LoadConfig(out string? error, string? directory = null, string? legacyDirectory = null)
    {
        error = null;
        string file = Path.Combine(directory ?? DefaultConfigDirectory, ConfigFileName);
        if (!File.Exists(file))
        {
            // A config next to the EXE is never read; its presence only produces a hint in error,
            // and the method still returns null.
            if (File.Exists(Path.Combine(legacyDirectory ?? AppContext.BaseDirectory, ConfigFileName)))
            {
                error = $"EXE 폴더의 {ConfigFileName}은(는) 사용하지 않습니다. 평문 키가 있다면 삭제하고 [진단 업로드 설정]에서 등록하세요.";
            }

            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                error = $"{ConfigFileName} 형식이 올바르지 않습니다.";
                return null;
            }

            // Any property named "key" in any letter case causes the whole file to be refused,
            // even if the protected fields are also present.
            if (root.EnumerateObject().Any(p => p.Name.Equals("key", StringComparison.OrdinalIgnoreCase)))
            {
                error = $"{ConfigFileName}에 평문 키가 있어 사용하지 않습니다. 파일을 삭제하고 [진단 업로드 설정]에서 다시 등록하세요.";
                return null;
            }

            string? endpoint = ReadString(root, "endpoint");
            string? keyId = ReadString(root, "keyId");
            string? protectedKey = ReadString(root, "protectedKey");
            // ReadString turns blank values into null, so whitespace-only entries are reported
            // here as empty; endpoint and key ID are validated later, by the constructor that
            // TryCreate calls.
            if (endpoint is null || keyId is null || protectedKey is null)
            {
                error = $"{ConfigFileName} 항목(endpoint/keyId/protectedKey)이 비어 있습니다.";
                return null;
            }

            return new DiagnosticsUploadConfig(endpoint, keyId, protectedKey);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            error = $"{ConfigFileName}을(를) 읽지 못했습니다.";
            return null;
        }
    }

    /// <summary>설정 + DPAPI 복호화된 키로 서비스 생성. 이 PC/사용자에서 키가 복호화되지 않으면 null.</summary>
    public static DiagnosticsUploadService? TryCreate(
        DiagnosticsUploadConfig config, out string? error, HttpMessageHandler? handler = null, bool requireHttps = true)
    {
        error = null;
        // A null result means the protected key could not be turned back into bytes for this
        // Windows user.
        byte[]? key = AppSettingsStore.TryUnprotectBytes(config.ProtectedKey, KeyPurpose);
        if (key is null)
        {
            error = "업로드 키를 복호화하지 못했습니다. 이 PC/Windows 사용자에서 [진단 업로드 설정]을 다시 등록하세요.";
            return null;
        }

        try
        {
            // 생성자가 스냅샷 사본을 만든다. 아래 finally 에서 원본을 지우는 게 맞다.
            return new DiagnosticsUploadService(config.Endpoint, config.KeyId, key, handler, requireHttps);
        }
        catch (ArgumentException ex)
        {
            // Constructor validation messages, such as an invalid endpoint or key ID from a
            // hand-edited file, are passed through as the error text.
            error = ex.Message;
            return null;
        }
        finally
        {
            // Runs on success as well, which is correct because the new service already holds its
            // own copy of the key.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private static string? ReadString(JsonElement root, string name)
    {
        foreach (JsonProperty prop in root.EnumerateObject())
        {
            // Names match case-insensitively; a matching property whose value is not a string is
            // skipped and the search continues.
            if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                && prop.Value.ValueKind == JsonValueKind.String)
            {
                string? value = prop.Value.GetString();
                return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// 진단 파일을 읽어 본문으로 만들고 서명해 서버로 보낸다.
    /// 네트워크·파일 오류는 예외가 아니라 Failed 결과로 돌려준다(스풀 보존은 호출자 몫).
    /// </summary>
    public async Task<DiagnosticsUploadResult> UploadAsync(
        string localPath, DiagnosticsUploadMeta meta, IReadOnlyList<string>? secrets, CancellationToken ct)
    {
        try
        {
            string json = await File.ReadAllTextAsync(localPath, ct);
            byte[] body = BuildBody(json, Path.GetFileName(localPath), meta, secrets, DateTimeOffset.Now);
            // The limit is checked on the assembled, sanitized body rather than on the file, so
            // metadata counts toward the 5 MiB (5,242,880 bytes).
            if (body.Length > MaxBodyBytes)
            {
                return new DiagnosticsUploadResult(DiagnosticsUploadOutcome.Failed, null, "진단 파일이 너무 큽니다.");
            }

            string timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // 16 random bytes become 32 lowercase hex characters, giving each request a fresh
            // nonce even within the same second.
            string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            // The timestamp and nonce sent in the headers must be exactly the strings signed here,
            // because the signature covers both.
            string signature = Sign(_key, timestamp, nonce, body);

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            request.Headers.Add("X-DCC-Key-Id", _keyId);
            request.Headers.Add("X-DCC-Timestamp", timestamp);
            request.Headers.Add("X-DCC-Nonce", nonce);
            request.Headers.Add("X-DCC-Signature", signature);
            request.Headers.UserAgent.ParseAdd($"ValvoVia/{AppVersion}");

            using HttpClient client = _handler is null ? new HttpClient() : new HttpClient(_handler, disposeHandler: false);
            client.Timeout = RequestTimeout;

            using HttpResponseMessage response = await client.SendAsync(request, ct);
            string responseBody = await response.Content.ReadAsStringAsync(ct);

            string? serverId = null;
            string? serverError = null;
            bool okBody = false;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(responseBody);
                // Only a JSON literal true counts as success, so values like "true" or 1 do not.
                okBody = doc.RootElement.TryGetProperty("ok", out JsonElement okElement)
                         && okElement.ValueKind == JsonValueKind.True;
                if (doc.RootElement.TryGetProperty("id", out JsonElement idElement))
                {
                    serverId = idElement.GetString();
                }

                if (doc.RootElement.TryGetProperty("msg", out JsonElement msgElement))
                {
                    serverError = msgElement.GetString();
                }
            }
            catch (JsonException)
            {
                // 본문이 JSON 이 아님 — 아래에서 상태 코드로 판단.
            }

            // Both a 2xx status and ok:true are required; a 200 response with ok:false, or with a
            // non-JSON body, is reported as a failure.
            if (response.IsSuccessStatusCode && okBody)
            {
                return new DiagnosticsUploadResult(DiagnosticsUploadOutcome.Uploaded, serverId, null);
            }

            return new DiagnosticsUploadResult(
                DiagnosticsUploadOutcome.Failed,
                null,
                $"HTTP {(int)response.StatusCode}" + (serverError is null ? "" : $" - {Trim(serverError)}"));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter only matches when the caller did not cancel, which here means the
            // 20-second client timeout fired; a caller cancellation falls through to the next
            // handler and also comes back as Failed.
            return new DiagnosticsUploadResult(DiagnosticsUploadOutcome.Failed, null, "응답 시간이 초과되었습니다.");
        }
        catch (Exception ex)
        {
            // GetBaseException reports the innermost cause, for example a socket error wrapped by
            // HttpRequestException.
            return new DiagnosticsUploadResult(DiagnosticsUploadOutcome.Failed, null, Trim(ex.GetBaseException().Message));
        }
    }

    /// <summary>
    /// 진단 JSON 을 Sanitize 하고 전송 본문(UTF-8)으로 조립한다. 네트워크 없이 테스트할 수 있게 분리.
    /// secrets 에는 copier-ip·복호화된 업로드 key 만 넣는다.
    /// </summary>
    public static byte[] BuildBody(
        string diagnosticJson, string fileName, DiagnosticsUploadMeta meta, IReadOnlyList<string>? secrets, DateTimeOffset uploadedAt)
    {
        // The JSON literal null parses to a null node, so it is replaced by an empty object before
        // sanitizing.
        JsonNode? diagnostic = JsonNode.Parse(diagnosticJson) ?? new JsonObject();
        // The sanitized node is then embedded as is under "diagnostic".
        DiagnosticsSanitizer.Sanitize(diagnostic, secrets);

        // Of the meta fields, only remoteUiUrl and reason pass through SanitizeText; the others
        // are copied as given, and null values stay JSON null.
        var node = new JsonObject
        {
            ["schema"] = Schema,
            ["meta"] = new JsonObject
            {
                ["appVersion"] = AppVersion,
                ["uploadedAt"] = uploadedAt.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                ["copierIp"] = meta.CopierIp,
                ["copierModel"] = meta.CopierModel,
                ["remoteUiProfile"] = meta.RemoteUiProfile,
                ["remoteUiUrl"] = meta.RemoteUiUrl is null ? null : DiagnosticsSanitizer.SanitizeText(meta.RemoteUiUrl, secrets),
                ["failureStage"] = meta.FailureStage,
                ["reason"] = meta.Reason is null ? null : DiagnosticsSanitizer.SanitizeText(meta.Reason, secrets),
                ["pcIp"] = meta.PcIp,
                ["fileName"] = fileName,
            },
            ["diagnostic"] = diagnostic,
        };

        return Encoding.UTF8.GetBytes(node.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    /// <summary>
    /// 서명 = lower-hex(HMAC-SHA256(key, timestamp + "\n" + nonce + "\n" + hex(sha256(body)))).
    /// 서버(api_canon_diagnostics.php)와 바이트 단위로 맞춘다.
    /// </summary>
    public static string Sign(byte[] key, string timestamp, string nonce, byte[] body)
    {
        // ToHexString returns uppercase, so it is lowercased to give the 64 lowercase hex
        // characters the signed string expects.
        string bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // The signed text is timestamp, newline, 32-character nonce, newline, 64-character body
        // hash, with no trailing newline.
        byte[] signed = Encoding.UTF8.GetBytes($"{timestamp}\n{nonce}\n{bodyHash}");
        return Convert.ToHexString(HMACSHA256.HashData(key, signed)).ToLowerInvariant();
    }

    /// <summary>
    /// A 250-character message becomes its first 200 characters plus "...", 203 in total; shorter
    /// text is returned unchanged.
    /// </summary>
    private static string Trim(string text) => text.Length <= 200 ? text : text[..200] + "...";
}
