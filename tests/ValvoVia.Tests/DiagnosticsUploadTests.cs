/*
 * Exercises the diagnostics upload path. A DOM snapshot holding a password is redacted, combined
 * with copier metadata and sent to a local UploadServer under a key ID and a 32-byte key. The
 * server stores accepted bodies and answers 401 when the key differs. Other tests call BuildBody
 * directly to check redaction, and check that SaveConfig and LoadConfig reject bad endpoints, key
 * IDs, key lengths and a config holding a bare key.
 */
using System.Security.Cryptography;
using System.Text;
using DiagnosticsUploadStandIn;
using ValvoVia.Services;
using Xunit;

namespace ValvoVia.Tests;

public sealed class DiagnosticsUploadTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valvovia-diag-").FullName;
    private static readonly DiagnosticsUploadMeta Meta =
        new("10.77.0.35", "Canon iR-ADV C3530", "Standard", "http://10.77.0.35:8000/rps/", "수동 저장", "로그인 실패", "10.77.0.10");

    public void Dispose() => Directory.Delete(_folder, true);

    private string Diagnostic()
    {
        var path = Path.Combine(_folder, "dom.json");
        // The fixture places the secret in three spots: a password-typed input, free text and a
        // jsessionid token. The text input value "canon" is there to show that ordinary fields
        // survive redaction.
        File.WriteAllText(path, """{"frames":[{"inputs":[{"type":"password","name":"PASSWORD_T","value":"7654321"},{"type":"text","id":"AUSER","value":"canon"}],"text":"Admin pw 7654321 jsessionid=ABCDEF"}]}""");
        return path;
    }

    [Fact]
    public async Task Upload_is_stored_by_the_server_with_the_same_key_and_refused_with_another()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var url = $"http://127.0.0.1:{WebDavServerTests.FreePort()}/copier/api_canon_diagnostics.php";
        var store = Path.Combine(_folder, "store");
        await using var server = new UploadServer(new UploadServerOptions(url, "cpk1", key, store));
        await server.StartAsync();

        using (var uploader = new DiagnosticsUploadService(url, "cpk1", key, requireHttps: false))
        {
            // The known-secrets list carries the password, so its free-text occurrence is also
            // expected to be gone from the stored body.
            var result = await uploader.UploadAsync(Diagnostic(), Meta, ["7654321"], CancellationToken.None);
            Assert.True(result.Outcome == DiagnosticsUploadOutcome.Uploaded, result.Error);
            var stored = await File.ReadAllTextAsync(Path.Combine(store, result.ServerId + ".json"));
            Assert.Contains("\"copierIp\":\"10.77.0.35\"", stored);
            Assert.DoesNotContain("7654321", stored);
        }

        using var wrongKey = new DiagnosticsUploadService(url, "cpk1", RandomNumberGenerator.GetBytes(32), requireHttps: false);
        var refused = await wrongKey.UploadAsync(Diagnostic(), Meta, ["7654321"], CancellationToken.None);
        Assert.Equal(DiagnosticsUploadOutcome.Failed, refused.Outcome);
        Assert.Equal("HTTP 401 - 서명이 올바르지 않습니다.", refused.Error);
        // Only the correctly keyed upload above left a file. The refused upload must add nothing
        // to the store.
        Assert.Single(Directory.GetFiles(store));
    }

    [Fact]
    public void Body_redacts_passwords_known_secrets_and_session_tokens()
    {
        // Secrets are given as the prefix "7654" and the full "7654321". The text must read "Admin
        // pw [REDACTED] jsessionid", so the whole value is replaced at once, with no "321" left
        // behind by the shorter match.
        var body = Encoding.UTF8.GetString(DiagnosticsUploadService.BuildBody(
            File.ReadAllText(Diagnostic()), "dom.json", Meta, ["7654", "7654321"], DateTimeOffset.Now));

        Assert.DoesNotContain("7654321", body);
        Assert.Contains("Admin pw [REDACTED] jsessionid", body);
        // The jsessionid name stays in the body, but its value must be removed.
        Assert.DoesNotContain("ABCDEF", body);
        Assert.Contains("\"value\":\"canon\"", body);
        Assert.Contains("\"schema\":\"dcc-diagnostics/1\"", body);
    }

    [Theory]
    [InlineData("http://upload.test/api", "cpk1", 32, "https://")]
    [InlineData("https://upload.test/api?x=1", "cpk1", 32, "https://")]
    [InlineData("https://upload.test/api", "bad id", 32, "키 ID")]
    [InlineData("https://upload.test/api", "cpk1", 31, "32바이트")]
    public void Setup_refuses_a_plain_endpoint_a_bad_key_id_and_a_short_key(string endpoint, string keyId, int keyBytes, string message)
    {
        // Each row breaks one rule: plain http, a query string, a key ID containing a space, or a
        // 31-byte key. The message fragment names that rule, and a rejected setup must write no
        // config file.
        var error = Assert.Throws<ArgumentException>(() =>
            DiagnosticsUploadService.SaveConfig(endpoint, keyId, Convert.ToBase64String(new byte[keyBytes]), _folder));
        Assert.Contains(message, error.Message);
        Assert.False(File.Exists(Path.Combine(_folder, DiagnosticsUploadService.ConfigFileName)));
    }

    [Fact]
    public void A_config_with_a_plain_key_is_not_used()
    {
        // The key field holds a bare Base64 string. LoadConfig must return null for it and report
        // the reason through its out parameter.
        File.WriteAllText(Path.Combine(_folder, DiagnosticsUploadService.ConfigFileName),
            """{"endpoint":"https://upload.test/api","keyId":"cpk1","key":"c2VjcmV0"}""");

        Assert.Null(DiagnosticsUploadService.LoadConfig(out var error, _folder, _folder));
        Assert.Contains("평문 키", error);
    }
}
