/*
 * Takes a read-only snapshot of the current page's DOM, frame by frame, and saves it as an
 * indented JSON file under the user's local application data. SaveAsync runs the embedded script
 * in the browser. The script walks the top window and each nested frame recursively, naming frames
 * by path, for example top/main or top/frame1 for an unnamed one. For each frame it records forms,
 * inputs, selects, buttons, links and child frames, up to 12 rows whose text starts with three
 * digits, and up to five innermost elements containing '미등록'. A frame whose document can't be read
 * becomes an entry with a 'cross-origin' error, and its subframes are skipped. The script masks
 * values itself, and the whole result then goes through DiagnosticsSanitizer.Sanitize with the
 * caller's secrets before anything is written.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValvoVia.Automation;

/// <summary>
/// 응답이 왔는데 슬롯이 안 읽히는 원인을 잡기 위한 실측 덤프.
///
/// 페이지를 바꾸지 않는 **읽기 전용 점검**이다.
/// </summary>
public static class CanonDomDiagnostics
{
    // 프레임별 폼·입력란·버튼·행·값. 세션ID·CSRF 같은 값은 **이름**으로 걸러 저장하지 않는다 —
    // 진단이 인증 정보를 파일로 흘리면 안 된다.
    const string DumpScript = """
        var SENS = /(sess|sid|token|csrf|auth|key|pass|pwd|cookie|nonce|ticket|secret)/i;
        function red(s, max) {
            if (s === null || s === undefined) return null;
            s = String(s).replace(/[A-Za-z0-9+\/=_\-]{16,}/g, function (m) { return (/\d/.test(m) || m.length >= 32) ? '[REDACTED]' : m; });
            max = max || 300;
            return s.length > max ? s.slice(0, max) + '...' : s;
        }
        function redUrl(u, base) {
            if (!u) return u || null;
            if (/^\s*javascript:/i.test(u)) return red(u);
            try {
                var x = new URL(u, base);
                var parts = [];
                x.searchParams.forEach(function (v, k) {
                    parts.push(k + '=' + ((SENS.test(k) || v.length > 12) ? '[REDACTED]' : v));
                });
                return x.origin + x.pathname.replace(/;[^\/]*/g, ';[REDACTED]') + (parts.length ? '?' + parts.join('&') : '');
            } catch (e) { return red(u); }
        }
        var LABEL_TYPES = /^(button|submit|reset|checkbox|radio|image)$/;
        function sensitiveField(el) { return SENS.test(el.name || el.getAttribute('name') || '') || SENS.test(el.id || ''); }
        function inputValue(el) {
            var t = (el.type || '').toLowerCase();
            var v = el.value || '';
            if (t === 'password') return v ? '[REDACTED]' : '';
            if (t === 'hidden') return (sensitiveField(el) || v.length > 12) ? '[REDACTED]' : v;
            if (!LABEL_TYPES.test(t) && sensitiveField(el)) return v ? '[REDACTED]' : '';
            return red(v, 80);
        }
        function text(el, max) { return ((el.innerText || el.textContent) || '').replace(/\s+/g, ' ').trim().slice(0, max || 80); }
        function formIndex(d, el) { return el.form ? Array.prototype.indexOf.call(d.forms, el.form) : -1; }
        function list(nodes, max, fn) { var out = []; for (var i = 0; i < nodes.length && i < max; i++) out.push(fn(nodes[i], i)); return out; }
        function safeHtml(el, base) {
            var c = el.cloneNode(true);
            var ins = c.querySelectorAll('input');
            for (var i = 0; i < ins.length; i++) {
                var t = (ins[i].getAttribute('type') || '').toLowerCase();
                if (t === 'password' || t === 'hidden' || (!LABEL_TYPES.test(t) && sensitiveField(ins[i]))) ins[i].setAttribute('value', '[REDACTED]');
            }
            var tas = c.querySelectorAll('textarea');
            for (var k = 0; k < tas.length; k++) if (sensitiveField(tas[k])) tas[k].textContent = '[REDACTED]';
            var urls = c.querySelectorAll('[href],[src],[action]');
            for (var j = 0; j < urls.length; j++) {
                ['href', 'src', 'action'].forEach(function (a) {
                    if (urls[j].hasAttribute(a)) urls[j].setAttribute(a, redUrl(urls[j].getAttribute(a), base));
                });
            }
            return red(c.outerHTML.replace(/\s+/g, ' '), 1500);
        }
        function dump(d, path) {
            var base = d.URL;
            var rows = [];
            var trs = d.querySelectorAll('tr');
            for (var i = 0; i < trs.length && rows.length < 12; i++) {
                if (/^\d{3}\b/.test(text(trs[i], 200))) rows.push({ text: text(trs[i], 150), html: safeHtml(trs[i], base) });
            }
            var empties = [];
            var all = d.body ? d.body.getElementsByTagName('*') : [];
            for (var k = 0; k < all.length && empties.length < 5; k++) {
                var el = all[k];
                if ((el.textContent || '').indexOf('미등록') < 0) continue;
                var leaf = true;
                for (var m = 0; m < el.children.length; m++) if ((el.children[m].textContent || '').indexOf('미등록') >= 0) { leaf = false; break; }
                if (!leaf) continue;
                var host = el.closest('tr') || el.parentElement || el;
                empties.push({ tag: el.tagName.toLowerCase(), html: safeHtml(host, base) });
            }
            return {
                frame: path,
                url: redUrl(d.URL, base),
                title: d.title,
                readyState: d.readyState,
                forms: list(d.forms, 50, function (f, i) { return { index: i, id: f.id, name: f.getAttribute('name'), method: f.getAttribute('method'), action: redUrl(f.getAttribute('action'), base), onsubmit: red(f.getAttribute('onsubmit')) }; }),
                inputs: list(d.querySelectorAll('input, textarea'), 300, function (el) { return { form: formIndex(d, el), tag: el.tagName.toLowerCase(), type: el.type, id: el.id, name: el.name, value: inputValue(el), checked: el.checked, disabled: el.disabled, readOnly: el.readOnly, maxLength: el.maxLength, onclick: red(el.getAttribute('onclick')), onchange: red(el.getAttribute('onchange')) }; }),
                selects: list(d.querySelectorAll('select'), 100, function (el) { return { form: formIndex(d, el), id: el.id, name: el.name, disabled: el.disabled, onchange: red(el.getAttribute('onchange')), options: list(el.options, 100, function (o) { return { value: red(o.value, 80), text: (o.text || '').trim(), selected: o.selected }; }) }; }),
                buttons: list(d.querySelectorAll('button'), 200, function (el) { return { form: formIndex(d, el), id: el.id, name: el.name, type: el.type, value: red(el.value, 80), text: text(el), onclick: red(el.getAttribute('onclick')) }; }),
                links: list(d.querySelectorAll('a'), 400, function (el) { return { id: el.id, name: el.getAttribute('name'), text: text(el), href: redUrl(el.getAttribute('href'), base), target: el.getAttribute('target'), onclick: red(el.getAttribute('onclick')) }; }),
                frames: list(d.querySelectorAll('frame, iframe'), 50, function (el) { return { tag: el.tagName.toLowerCase(), id: el.id, name: el.getAttribute('name'), src: redUrl(el.getAttribute('src'), base) }; }),
                numberedRows: rows,
                emptySlotSamples: empties
            };
        }
        var out = [];
        (function walk(w, path) {
            var d;
            try { d = w.document; } catch (e) { out.push({ frame: path, error: 'cross-origin' }); return; }
            try { out.push(dump(d, path)); } catch (e) { out.push({ frame: path, error: String(e && e.message || e) }); }
            for (var i = 0; i < w.frames.length; i++) {
                var n = '';
                try { n = w.frames[i].name; } catch (e) { }
                walk(w.frames[i], path + '/' + (n || ('frame' + i)));
            }
        })(window, 'top');
        return out;
        """;

    /// <summary>
    /// The folder path is rebuilt on every access, so it always ends in ValvoVia\Diagnostics under
    /// the per-user local application data folder.
    /// </summary>
    public static string DiagnosticsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvoVia", "Diagnostics");

    /// <summary>현재 페이지의 프레임별 DOM을 읽어 민감정보를 뺀 뒤 파일로 저장하고 경로를 돌려준다.</summary>
    public static async Task<string> SaveAsync(CanonRemoteUiBrowser browser, IReadOnlyList<string> secrets,
        string reason, CancellationToken ct)
    {
        // The script masks some values before they leave the page. In red(), a run of 16 or more
        // token-like characters is masked if it contains a digit or is at least 32 long:
        // 'abcdefghijklmnop' stays, but 'abcd1234abcd1234' becomes [REDACTED]. In redUrl(), a
        // query value is masked when its key matches SENS or the value is longer than 12
        // characters. Path segments after ';' are also masked, and fragments are dropped.
        var frames = await browser.EvaluateAsync(DumpScript, ct);
        // The frames result is reparsed from its raw JSON text so it can be nested as a node under
        // root. capturedAt uses local time. url comes from the host's CurrentUrl, not from the
        // script, so redUrl never sees it.
        var root = new JsonObject
        {
            ["capturedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["reason"] = reason,
            ["url"] = browser.CurrentUrl,
            ["frames"] = JsonNode.Parse(frames.GetRawText())
        };
        // Sanitizing runs before serialization, so only the cleaned tree is turned into text and
        // written to disk.
        var cleaned = DiagnosticsSanitizer.Sanitize(root, secrets);
        var json = cleaned.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        // CreateDirectory does nothing if the folder already exists. It is needed on the first
        // dump, before the write.
        Directory.CreateDirectory(DiagnosticsFolder);
        // The name carries its own timestamp, read separately from capturedAt, to the millisecond.
        // Two dumps in the same second still get distinct files. A dump in the same millisecond
        // would overwrite the earlier one, because WriteAllTextAsync replaces existing files.
        var path = Path.Combine(DiagnosticsFolder, $"canon-remoteui-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
        await File.WriteAllTextAsync(path, json, ct);
        // The full path is returned so the caller can point the user to the saved dump.
        return path;
    }
}
