// Stand-in for a Canon copier's Remote UI (port 8000): login (Standard or Legacy generation), the password-change
// notice while the factory password is in use, portal, 주소록, 원터치 목록 with its page drop-down and radios, new file
// destination (종류 파일 → file form → folder settings → detail → save), detail, edit and delete with its confirm. The
// one-touch address book is kept for real (and in --book FILE when given), so what is saved shows in the list after.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CopierStandIn;

public sealed record BookEntry(string Kind, string Name, string OneTouchName, string Protocol, string Host,
    string Path = "", string User = "", string Password = "");

public sealed class RemoteUi
{
    public const int Slots = 100;
    public const int PageSize = 20;
    private const string FactoryPassword = "7654321";
    private const string Cookie = "RUISESSION";

    private readonly CopierOptions _options;
    private readonly BookEntry?[] _book = new BookEntry?[Slots + 1];
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _sessions = new();
    private readonly object _lock = new();

    public RemoteUi(CopierOptions options)
    {
        _options = options;
        if (options.BookFile is { } file && File.Exists(file))
        {
            foreach (var (slot, entry) in JsonSerializer.Deserialize<Dictionary<int, BookEntry>>(File.ReadAllText(file))!)
                _book[slot] = entry;
        }
    }

    private bool Legacy => _options.Legacy;

    /// <summary>The address book as it stands (slot → entry), for callers that check what was saved.</summary>
    public IReadOnlyDictionary<int, BookEntry> Book
    {
        get { lock (_lock) return Enumerable.Range(1, Slots).Where(s => _book[s] is not null).ToDictionary(s => s, s => _book[s]!); }
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/", () => Results.Redirect("/rps/"));
        app.MapGet("/rps/", (HttpContext c) => Session(c) is null ? Html(LoginPage("")) : Results.Redirect("/rps/portal"));
        app.MapPost("/rps/login", (Func<HttpContext, Task<IResult>>)LoginAsync);
        app.MapGet("/rps/portal", (HttpContext c) => Guard(c, _ => Html(Page("포털",
            """<a href="/rps/address">주소록</a>"""))));
        app.MapGet("/rps/address", (HttpContext c) => Guard(c, _ => Html(Page("주소록",
            """<a href="JavaScript:select_adrs(11)">주소 리스트 원터치</a><script>function select_adrs(n) { location.href = '/rps/onetouch?page=1'; }</script>"""))));
        app.MapGet("/rps/onetouch", (HttpContext c, int? page) => Guard(c, _ => Html(ListPage(Math.Clamp(page ?? 1, 1, Slots / PageSize)))));
        app.MapGet("/rps/newdest", (HttpContext c, int slot, string? @class) => Guard(c, _ => NewDestination(slot, @class)));
        app.MapPost("/rps/newdest/folder", (Func<HttpContext, Task<IResult>>)(c => GuardAsync(c, Folder)));
        app.MapPost("/rps/newdest/detail", (Func<HttpContext, Task<IResult>>)(c => GuardAsync(c, DraftDetail)));
        app.MapPost("/rps/newdest/save", (HttpContext c) => Guard(c, SaveDraft));
        app.MapGet("/rps/detail", (HttpContext c, int slot) => Guard(c, _ => Detail(slot)));
        app.MapGet("/rps/edit", (HttpContext c, int slot) => Guard(c, _ => Edit(slot)));
        app.MapPost("/rps/edit", (Func<HttpContext, Task<IResult>>)(c => GuardAsync(c, SaveEdit)));
        app.MapPost("/rps/delete", (Func<HttpContext, Task<IResult>>)(c => GuardAsync(c, Delete)));
    }

    // ── login ──────────────────────────────────────────────────────────────

    private async Task<IResult> LoginAsync(HttpContext context)
    {
        var form = await context.Request.ReadFormAsync();
        if (form["USERNAME"] != _options.AdminUser || form["PASSWORD_T"] != _options.AdminPassword)
            return Html(LoginPage("<p class=\"error\">로그인에 실패했습니다. 사용자 이름과 비밀번호를 확인하세요.</p>"));

        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _sessions[id] = new Dictionary<string, string>();
        context.Response.Cookies.Append(Cookie, id, new CookieOptions { Path = "/", HttpOnly = true });
        if (_options.AdminPassword != FactoryPassword) return Results.Redirect("/rps/portal");
        return Html(Legacy
            ? Page("비밀번호 변경", """<p>관리자 비밀번호가 초기값입니다. 비밀번호를 변경하세요.</p><input type="button" value="확인" onclick="javaScript:ok_1();"><script>function ok_1() { location.href = '/rps/portal'; }</script>""")
            : Page("비밀번호 변경", """<form name="pwdedit"><p>관리자 비밀번호가 초기값입니다.</p>새 비밀번호 <input type="password" name="NEWPWD"> <input type="button" value="확인" onclick="javaScript:ok();"> <input type="button" value="취소" onclick="javaScript:cancel();"></form><script>function cancel() { location.href = '/rps/portal'; } function ok() { alert('이 화면에서는 변경하지 않습니다.'); }</script>"""));
    }

    private string LoginPage(string message) => Legacy
        ? Page(null, $$"""<form name="login" method="post" action="/rps/login">사용자 이름 <input type="text" id="USERNAME" name="USERNAME"> 비밀번호 <input type="password" id="PASSWORD" name="PASSWORD_T"> <button type="button" onclick="window.login();return false;">로그인</button></form>{{message}}<script>window.login = function () { document.forms['login'].submit(); };</script>""")
        : Page(null, $"""<form name="login" method="post" action="/rps/login">사용자 이름 <input type="text" id="USERNAME" name="USERNAME"> 비밀번호 <input type="password" id="PASSWORD_T" name="PASSWORD_T"> <button type="submit" name="LoginButton">로그인</button></form>{message}""");

    private Dictionary<string, string>? Session(HttpContext context) =>
        context.Request.Cookies.TryGetValue(Cookie, out var id) && _sessions.TryGetValue(id!, out var draft) ? draft : null;

    private IResult Guard(HttpContext context, Func<Dictionary<string, string>, IResult> page) =>
        Session(context) is { } draft ? page(draft) : Results.Redirect("/rps/");

    private async Task<IResult> GuardAsync(HttpContext context, Func<IFormCollection, Dictionary<string, string>, IResult> action) =>
        Session(context) is { } draft ? action(await context.Request.ReadFormAsync(), draft) : Results.Redirect("/rps/");

    // ── one-touch list ─────────────────────────────────────────────────────

    private static int PageOf(int slot) => (slot - 1) / PageSize + 1;

    private string ListPage(int page)
    {
        var options = string.Join("", Enumerable.Range(1, Slots / PageSize).Select(p =>
            $"""<option value="{p}"{(p == page ? " selected" : "")}>{(p - 1) * PageSize + 1:000}-{p * PageSize:000}</option>"""));
        var rows = new System.Text.StringBuilder();
        lock (_lock)
        {
            for (var slot = (page - 1) * PageSize + 1; slot <= page * PageSize; slot++)
            {
                rows.Append(_book[slot] is { } e
                    ? $"""<tr><td><input type="radio" name="ADRLIST_RADIO" value="{slot}" onclick="pick()"></td><td>{slot:000}</td><td>{(e.Kind == "email" ? "이메일" : "파일")}</td><td><a href="javascript:void(select_adrs({slot}))">{H(e.Name)}</a></td><td>{H(e.OneTouchName)}</td><td>{H(e.Host)}</td></tr>"""
                    : $"""<tr><td><input type="radio" name="ADRLIST_RADIO" value="{slot}" disabled></td><td>{slot:000}</td><td></td><td><a href="javascript:void(Submit({slot}))">미등록</a></td><td></td><td></td></tr>""");
            }
        }
        return Page("주소 리스트 원터치", $$"""
            <select id="AFION">{{options}}</select> <input type="button" value="표시 전환" onclick="UpdateFilter()">
            <input type="button" id="delete_button" value="수신인 삭제" onclick="Delete()" disabled>
            <table><tr><th></th><th>번호</th><th>종류</th><th>명칭</th><th>원터치 버튼 명칭</th><th>수신인</th></tr>{{rows}}</table>
            <form name="DELETE_FORM" method="post" action="/rps/delete"><input type="hidden" name="AIDX"></form>
            <script>
            function UpdateFilter() { location.href = '/rps/onetouch?page=' + document.getElementById('AFION').value; }
            function Submit(n) { location.href = '/rps/newdest?slot=' + n; }
            function select_adrs(n) { location.href = '/rps/detail?slot=' + n; }
            function pick() { document.getElementById('delete_button').disabled = false; }
            function Delete() {
                var r = document.querySelector('input[name="ADRLIST_RADIO"]:checked');
                if (!r) { alert('수신인을 선택하세요.'); return; }
                if (confirm('삭제해도 좋습니까?')) { var f = document.forms['DELETE_FORM']; f.AIDX.value = r.value; f.submit(); }
            }
            </script>
            """);
    }

    // ── new destination: 종류 → file form → folder settings → detail → save ─

    private IResult NewDestination(int slot, string? kind)
    {
        lock (_lock)
        {
            if (slot is < 1 or > Slots || _book[slot] is not null) return Html(Page("오류", "<p>미등록 원터치가 아닙니다.</p>"));
        }
        if (kind is null)
            return Html(Page("신규 수신인 등록", $"""종류 <select id="Class"><option value="2">이메일</option><option value="7">파일</option></select> <input type="button" id="Class_Button" value="설정" onclick="location.href = '/rps/newdest?slot={slot}&class=' + document.getElementById('Class').value">"""));
        if (kind != "7")
            return Html(Page("신규 수신인 등록", "<p>이 화면에서는 파일 수신인만 등록합니다.</p>"));
        return Html(Page("신규 수신인 등록: 파일", $"""
            <form name="ADD_PROP_FORM" method="post" action="/rps/newdest/folder"><input type="hidden" name="AIDX" value="{slot}">
            명칭 <input type="text" id="ANAME" name="ANAME" maxlength="24"> 원터치 버튼 명칭 <input type="text" id="ANAMEONE" name="ANAMEONE" maxlength="16">
            프로토콜 <select id="APRTCL" name="APRTCL"><option value="6">FTP</option><option value="7">Windows (SMB)</option><option value="12">WebDAV</option></select>
            호스트명 <input type="text" id="AAD1" name="AAD1" maxlength="128"> <input type="button" id="FldPathBtn" value="설정..." onclick="document.forms['ADD_PROP_FORM'].submit()">
            </form>
            """));
    }

    private IResult Folder(IFormCollection form, Dictionary<string, string> draft)
    {
        foreach (var key in new[] { "AIDX", "ANAME", "ANAMEONE", "APRTCL", "AAD1" }) draft[key] = form[key].ToString();
        var passwordMax = Legacy ? 24 : 32;
        return Html(Page("폴더 경로 설정", $$"""
            <form name="SUBMIT_FORM" method="post" action="/rps/newdest/detail"><input type="hidden" name="INPUT_PSWD" value="0">
            폴더 경로 <input type="text" id="APATH" name="APATH" maxlength="255"> 사용자명 <input type="text" id="AUSER" name="AUSER" maxlength="128">
            <input type="checkbox" id="INPUT_PSWD" onclick="pw(this.checked)"> 비밀번호 변경
            비밀번호 <input type="password" id="APWORD" name="APWORD" maxlength="{{passwordMax}}" disabled> 비밀번호 확인 <input type="password" id="APWORD_RE" name="APWORD_RE" maxlength="{{passwordMax}}" disabled>
            <input type="button" value="확인" onclick="JavaScript:OkClick()">
            </form>
            <script>
            function pw(on) { document.getElementById('APWORD').disabled = !on; document.getElementById('APWORD_RE').disabled = !on; }
            function OkClick() {
                var f = document.forms['SUBMIT_FORM'];
                var change = f.querySelector('input[type="hidden"][name="INPUT_PSWD"]').value === '1';
                if (change && document.getElementById('APWORD').value !== document.getElementById('APWORD_RE').value) { alert('비밀번호가 일치하지 않습니다.'); return; }
                f.submit();
            }
            </script>
            """));
    }

    private IResult DraftDetail(IFormCollection form, Dictionary<string, string> draft)
    {
        draft["APATH"] = form["APATH"].ToString();
        draft["AUSER"] = form["AUSER"].ToString();
        draft["APWORD"] = form["INPUT_PSWD"] == "1" ? form["APWORD"].ToString() : "";
        return Html(Page("수신인 상세정보: 파일", $"""
            명칭 <span id="ANAME">{H(draft["ANAME"])}</span> 원터치 버튼 명칭 <span>{H(draft["ANAMEONE"])}</span> 호스트명 <span id="AAD1">{H(draft["AAD1"])}</span>
            폴더 경로 <span>{H(draft["APATH"])}</span> 사용자명 <span>{H(draft["AUSER"])}</span>
            <form name="OK_FORM" method="post" action="/rps/newdest/save"><input type="button" id="OK_Button" value="확인" onclick="document.forms['OK_FORM'].submit()"></form>
            """));
    }

    private IResult SaveDraft(Dictionary<string, string> draft)
    {
        if (!draft.TryGetValue("AIDX", out var text) || !int.TryParse(text, out var slot) || !draft.ContainsKey("AUSER"))
            return Html(Page("오류", "<p>등록 정보가 없습니다.</p>"));
        lock (_lock)
        {
            if (_book[slot] is not null) return Html(Page("오류", "<p>이미 등록된 원터치입니다.</p>"));
            _book[slot] = new BookEntry("file", draft["ANAME"], draft["ANAMEONE"], draft["APRTCL"], draft["AAD1"],
                draft["APATH"], draft["AUSER"], draft["APWORD"]);
            Persist();
        }
        draft.Clear();
        return Results.Redirect($"/rps/onetouch?page={PageOf(slot)}");
    }

    // ── existing entries: detail, edit, delete ─────────────────────────────

    private BookEntry? Entry(int slot)
    {
        lock (_lock) return slot is >= 1 and <= Slots ? _book[slot] : null;
    }

    private IResult Detail(int slot)
    {
        if (Entry(slot) is not { } e) return Html(Page("오류", "<p>등록되지 않은 원터치입니다.</p>"));
        var kind = e.Kind == "email" ? "이메일" : "파일";
        return Html(Page($"수신인 상세정보: {kind}", $$"""
            <form name="SUBMIT_FORM"><input type="hidden" name="AIDX" value="{{slot}}"></form>
            명칭 {{H(e.Name)}} 원터치 버튼 명칭 {{H(e.OneTouchName)}} 수신인 {{H(e.Host)}}
            <input type="button" value="편집..." onclick="JavaScript:Update()"> <input type="button" value="목록으로" onclick="location.href = '/rps/onetouch?page={{PageOf(slot)}}'">
            <script>function Update() { location.href = '/rps/edit?slot={{slot}}'; }</script>
            """));
    }

    private IResult Edit(int slot)
    {
        if (Entry(slot) is not { } e) return Html(Page("오류", "<p>등록되지 않은 원터치입니다.</p>"));
        if (e.Kind == "email")
            return Html(Page("수신인 편집: 이메일", $"""
                <form name="FORM">명칭 <input type="text" id="ANAME" name="ANAME" value="{H(e.Name)}"> 이메일 주소 <input type="text" id="AAD1" value="{H(e.Host)}"></form>
                <form name="SUBMIT_FORM"><input type="hidden" name="AIDX" value="{slot}"><input type="hidden" name="ACLS" value="2"></form>
                """));
        var protocols = string.Join("", new[] { ("6", "FTP"), ("7", "Windows (SMB)"), ("12", "WebDAV") }.Select(p =>
            $"""<option value="{p.Item1}"{(p.Item1 == e.Protocol ? " selected" : "")}>{p.Item2}</option>"""));
        return Html(Page("수신인 편집: 파일", $$"""
            <form name="ADD_PROP_FORM">
            명칭 <input type="text" id="ANAME" name="ANAME" maxlength="24" value="{{H(e.Name)}}"> 원터치 버튼 명칭 <input type="text" id="ANAMEONE" name="ANAMEONE" maxlength="16" value="{{H(e.OneTouchName)}}">
            프로토콜 <select id="APRTCL" name="APRTCL">{{protocols}}</select> 호스트명 <input type="text" id="AAD1" name="AAD1" maxlength="128" value="{{H(e.Host)}}">
            <input type="button" id="FldPathBtn" value="설정..."> <input type="button" value="확인" onclick="{{(Legacy ? "JavaScript:Submit()" : "JavaScript:Submit(this)")}}">
            </form>
            <form name="SUBMIT_FORM" method="post" action="/rps/edit"><input type="hidden" name="AIDX" value="{{slot}}"><input type="hidden" name="ACLS" value="7"><input type="hidden" name="INPUT_PSWD" value="0">
            <input type="hidden" name="ANAME"><input type="hidden" name="ANAMEONE"><input type="hidden" name="APRTCL"><input type="hidden" name="AAD1"></form>
            <script>
            function Submit() {
                var a = document.forms['ADD_PROP_FORM'], s = document.forms['SUBMIT_FORM'];
                s.ANAME.value = a.ANAME.value; s.ANAMEONE.value = a.ANAMEONE.value; s.APRTCL.value = a.APRTCL.value; s.AAD1.value = a.AAD1.value;
                s.submit();
            }
            </script>
            """));
    }

    private IResult SaveEdit(IFormCollection form, Dictionary<string, string> draft)
    {
        if (!int.TryParse(form["AIDX"], out var slot) || Entry(slot) is not { Kind: "file" } e)
            return Html(Page("오류", "<p>등록되지 않은 원터치입니다.</p>"));
        lock (_lock)
        {
            _book[slot] = e with
            {
                Name = form["ANAME"].ToString(), OneTouchName = form["ANAMEONE"].ToString(),
                Protocol = form["APRTCL"].ToString(), Host = form["AAD1"].ToString(),
            };
            Persist();
        }
        return Results.Redirect($"/rps/onetouch?page={PageOf(slot)}");
    }

    private IResult Delete(IFormCollection form, Dictionary<string, string> draft)
    {
        if (!int.TryParse(form["AIDX"], out var slot) || Entry(slot) is null)
            return Html(Page("오류", "<p>등록되지 않은 원터치입니다.</p>"));
        lock (_lock)
        {
            _book[slot] = null;
            Persist();
        }
        return Results.Redirect($"/rps/onetouch?page={PageOf(slot)}");
    }

    // ── helpers ────────────────────────────────────────────────────────────

    private void Persist()
    {
        if (_options.BookFile is { } file)
            File.WriteAllText(file, JsonSerializer.Serialize(Book, new JsonSerializerOptions { WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    private string Page(string? what, string body)
    {
        var title = $"Remote UI : Canon {H(_options.Model)} : {_options.Address}";
        return $"""<!DOCTYPE html><html><head><meta charset="utf-8"><title>{(what is null ? title : H(what) + " : " + title)}</title></head><body>{body}</body></html>""";
    }

    private static string H(string text) => WebUtility.HtmlEncode(text);

    private static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
}
