using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ValvoVia.Automation;

/// <summary>Removes login material from captured page text and HTML
/// before the diagnostics package is assembled.</summary>
public static class DiagnosticsSanitizer
{
    public const string Redacted = "[REDACTED]";

    /// <summary>Field names (name/id attributes) that mark a credential field.</summary>
    private static readonly Regex SensitiveName = new(
        "(sess|sid|token|csrf|auth|key|pass|pwd|cookie|nonce|ticket|secret)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Key names whose <i>value</i> carries credentials —
    /// redacted wherever serialised.</summary>
    private static readonly Regex SensitiveKey = new(
        "^(cookie|cookies|set-cookie|authorization|password|passwd|pwd|"
        + "token|access_token|refresh_token|csrf|csrf_token|xsrf_token|"
        + "session|sessionid|session_id|secret|api_key|apikey)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly HashSet<string> LabelTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "button", "submit", "reset", "checkbox", "radio", "image",
    };

    /// <summary>Labelled credential tokens left in free text after the
    /// known secrets have been substituted.</summary>
    private static readonly Regex QueryToken = new(
        @"(?i)\b(jsessionid|phpsessid|sessionid|session_id|session|sid|token|"
        + @"access_token|auth_token|csrf_token|csrf|xsrf|api_key|apikey|ticket|nonce)"
        + @"=([^&\s""'<>;,)]+)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Replaces the header value up to the end of the line or a double quote.
    /// </summary>
    private static readonly Regex HeaderToken = new(
        @"(?i)\b(authorization|cookie|set-cookie|x-api-key)\s*:\s*[^\r\n""]+",
        RegexOptions.CultureInvariant);

    private static readonly Regex PathSession = new(
        @"(?i);jsessionid=[^/?#""'\s]*",
        RegexOptions.CultureInvariant);

    /// <summary>Redact in place. <paramref name="secrets"/>: known literal
    /// values. Field VALUES are replaced with <see cref="Redacted"/> when
    /// the key is sensitive or the entry is a password input; loose string
    /// VALUES are scanned for the markers above; everything else passes
    /// through. The node is mutated and returned for convenience.</summary>
    public static JsonNode Sanitize(JsonNode node, IEnumerable<string> secrets)
    {
        // Empty values and values shorter than 4 characters are dropped, so a three-letter secret
        // like "abc" cannot blank every match in ordinary text. SanitizeText does not filter, so
        // direct callers pass already filtered values.
        var literals = secrets.Where(s => !string.IsNullOrEmpty(s) && s.Length >= 4)
            .Distinct().ToArray();
        Walk(node, literals);
        return node;
    }

    /// <summary>Redact a free-text body. Literal secret values first (longest
    /// first, so a secret inside another does not split it), then labelled tokens.</summary>
    public static string SanitizeText(string text, IReadOnlyList<string> secrets)
    {
        // With secrets "abcd" and "abcdef", replacing "abcd" first would leave "[REDACTED]ef", so
        // the longer one goes first. Literals run before the token patterns so unlabelled
        // occurrences are also removed.
        foreach (var s in secrets.OrderByDescending(s => s.Length)) text = text.Replace(s, Redacted, StringComparison.Ordinal);
        text = QueryToken.Replace(text, m => m.Groups[1].Value + "=" + Redacted);
        text = HeaderToken.Replace(text, m => m.Groups[1].Value + ": " + Redacted);
        text = PathSession.Replace(text, ";jsessionid=" + Redacted);
        return text;
    }

    private static void Walk(JsonNode? node, IReadOnlyList<string> secrets)
    {
        if (node is JsonObject obj)
        {
            // Runs before the key loop, so a value already set to Redacted is then scanned by
            // SanitizeText unchanged.
            RedactFieldValue(obj);
            // Keys are copied first because entries are reassigned inside the loop.
            foreach (var key in obj.Select(p => p.Key).ToArray())
            {
                var child = obj[key];
                // Only scalar values under a sensitive key are replaced whole; object or array
                // children are walked instead.
                if (SensitiveKey.IsMatch(key) && child is JsonValue)
                {
                    obj[key] = Redacted;
                    continue;
                }
                // Non-string scalars such as numbers or booleans pass through untouched.
                if (child is JsonValue scalar && scalar.TryGetValue<string>(out var sv))
                {
                    var masked = SanitizeText(sv, secrets);
                    if (masked != sv) obj[key] = masked;
                    continue;
                }
                Walk(child, secrets);
            }
        }
        else if (node is JsonArray arr)
        {
            for (var i = 0; i < arr.Count; i++)
            {
                if (arr[i] is JsonValue jv && jv.TryGetValue<string>(out var text))
                {
                    var masked = SanitizeText(text, secrets);
                    if (masked != text) arr[i] = masked;
                }
                else Walk(arr[i], secrets);
            }
        }
    }

    /// <summary>Password entries always go; other entries go when their
    /// name or id looks sensitive, unless they are label-type inputs.</summary>
    private static void RedactFieldValue(JsonObject obj)
    {
        // Missing, non-string, empty or already redacted values are left alone.
        if (!obj.TryGetPropertyValue("value", out var v) || v is not JsonValue jv ||
            !jv.TryGetValue<string>(out var text) || text.Length == 0 || text == Redacted) return;
        var type = Str(obj, "type");
        // Str returns "" when type is absent, and "" is not a label type, so name and id decide.
        if (string.Equals(type, "password", StringComparison.OrdinalIgnoreCase) ||
            (!LabelTypes.Contains(type) && (SensitiveName.IsMatch(Str(obj, "name")) ||
                                            SensitiveName.IsMatch(Str(obj, "id")))))
            obj["value"] = Redacted;
    }

    private static string Str(JsonObject obj, string key) =>
        obj.TryGetPropertyValue(key, out var v) && v is JsonValue jv &&
        jv.TryGetValue<string>(out var s) ? s : "";
}
