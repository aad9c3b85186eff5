/*
 * Defines the selector catalogue for the standard web UI. Each UiTarget pairs a Korean description
 * with a CSS selector, and each UiOption adds a dropdown value and its visible text. The targets
 * cover the login, password-change notice, address book, one-touch list with its paging and delete
 * controls, new file-recipient form, folder-path dialog and final confirmation screens. All
 * gathers 23 fixed targets for enumeration, and Unconfirmed filters All down to entries lacking a
 * selector.
 */
namespace ValvoVia.Automation;

/// <summary>
/// Immutable description/selector pair; record equality compares both strings, so two targets with
/// the same text are equal.
/// </summary>
public sealed record UiTarget(string Description, string Css);
public sealed record UiOption(string Description, string Value, string Text);

public static class CanonRemoteUiSelectors
{
    public static readonly UiTarget LoginUser = new("로그인 화면 '사용자 이름' 입력란", "#USERNAME");
    public static readonly UiTarget LoginPassword = new("로그인 화면 '비밀번호' 입력란", "#PASSWORD_T");
    public static readonly UiTarget LoginSubmit = new("로그인 화면 [로그인] 버튼", "button[name=\"LoginButton\"]");
    public static readonly UiTarget PasswordChangeScreen = new("관리자 비밀번호 변경 안내 화면", "form[name=\"pwdedit\"]");
    public static readonly UiTarget PasswordChangeCancel = new("관리자 비밀번호 변경 화면 [취소] 버튼", "input[type=\"button\"][onclick=\"javaScript:cancel();\"]");
    public static readonly UiTarget AddressBookLink = new("포털 화면 [주소록] 링크", "a[href$=\"/address\"]");
    public static readonly UiTarget OneTouchListLink = new("주소록 화면 [주소 리스트 원터치] 링크", "a[href=\"JavaScript:select_adrs(11)\"]");
    /// <summary>
    /// Matches a row whose direct td child directly holds an ADRLIST_RADIO input, which needs the
    /// :has() pseudo-class with child combinators.
    /// </summary>
    public static readonly UiTarget SlotRow = new("원터치 목록의 각 번호 행", "tr:has(> td > input[name=\"ADRLIST_RADIO\"])");
    /// <summary>
    /// Prefix match, so it hits a Submit link for any slot number, unlike the exact href built by
    /// EmptySlotLinkFor.
    /// </summary>
    public static readonly UiTarget SlotLink = new("원터치 미등록 행의 링크", "a[href^=\"javascript:void(Submit(\"]");
    public const string EmptySlotText = "미등록";
    public const string DeleteConfirmMessage = "삭제해도 좋습니까?";
    /// <summary>
    /// The description pads the number to three digits while the href does not: 7 gives "원터치 007"
    /// and javascript:void(Submit(7)).
    /// </summary>
    public static UiTarget EmptySlotLinkFor(int number) =>
        new($"원터치 {number:000} 미등록 행의 Submit({number}) 링크", $"a[href=\"javascript:void(Submit({number}))\"]");
    public static readonly UiTarget SlotRadio = new("원터치 목록 행의 선택 라디오", "input[type=\"radio\"][name=\"ADRLIST_RADIO\"]");
    public static readonly UiTarget DeleteButton = new("원터치 목록 [수신인 삭제] 버튼", "input#delete_button[type=\"button\"][onclick=\"Delete()\"]");
    public static readonly UiTarget PageSelect = new("원터치 목록 페이지 드롭다운", "select#AFION");
    public static readonly UiTarget PageApplyButton = new("원터치 목록 [표시 전환] 버튼", "input[type=\"button\"][onclick=\"UpdateFilter()\"]");
    public static readonly UiTarget TypeSelect = new("신규 수신인 등록 '종류' 드롭다운", "#Class");
    /// <summary>
    /// Carries both the option value and its visible text, so a caller can select by either.
    /// </summary>
    public static readonly UiOption TypeFileOption = new("종류 '파일' 항목", "7", "파일");
    public static readonly UiTarget TypeApplyButton = new("'종류' 옆 [설정] 버튼", "#Class_Button");
    public static readonly UiTarget NameInput = new("파일 수신인 '명칭' 입력란", "#ANAME");
    public static readonly UiTarget OneTouchNameInput = new("파일 수신인 '원터치 버튼 명칭' 입력란", "#ANAMEONE");
    public static readonly UiTarget ProtocolSelect = new("파일 수신인 '프로토콜' 드롭다운", "#APRTCL");
    public static readonly UiOption ProtocolWebDavOption = new("프로토콜 'WebDAV' 항목", "12", "WebDAV");
    public static readonly UiTarget HostInput = new("파일 수신인 '호스트명' 입력란", "#AAD1");
    public static readonly UiTarget HostSettingsButton = new("호스트명 옆 [설정...] 버튼", "#FldPathBtn");
    public static readonly UiTarget FolderPathInput = new("폴더 경로 설정 '폴더 경로' 입력란", "#APATH");
    public static readonly UiTarget FolderUserInput = new("폴더 경로 설정 '사용자명' 입력란", "#AUSER");
    public static readonly UiTarget ChangePasswordCheckbox = new("폴더 경로 설정 '비밀번호 변경' 체크박스", "input[type=\"checkbox\"]#INPUT_PSWD");
    public static readonly UiTarget PasswordInput = new("폴더 경로 설정 '비밀번호' 입력란", "#APWORD");
    public static readonly UiTarget PasswordConfirmInput = new("폴더 경로 설정 '비밀번호 확인' 입력란", "#APWORD_RE");
    public static readonly UiTarget FolderOkButton = new("폴더 경로 설정 [확인] 버튼 (1차)", "input[type=\"button\"][onclick=\"JavaScript:OkClick()\"]");
    public static readonly UiTarget DetailOkButton = new("수신인 상세정보 [확인] 버튼 (2차)", "#OK_Button");

    /// <summary>
    /// Filters All to entries whose Css is null; slots not listed in All are never checked here.
    /// </summary>
    public static IReadOnlyList<UiTarget> Unconfirmed() => All.Where(t => t.Css is null).ToArray();

    /// <summary>
    /// Static initializers run in textual order, so this array must stay below the fields it lists;
    /// placed above them it would capture nulls.
    /// </summary>
    public static IReadOnlyList<UiTarget> All { get; } = new[]
    {
        LoginUser, LoginPassword, LoginSubmit, PasswordChangeScreen, PasswordChangeCancel,
        AddressBookLink, OneTouchListLink, SlotRow, SlotLink, TypeSelect, TypeApplyButton,
        NameInput, OneTouchNameInput, ProtocolSelect, HostInput, HostSettingsButton,
        FolderPathInput, FolderUserInput, ChangePasswordCheckbox, PasswordInput,
        PasswordConfirmInput, FolderOkButton, DetailOkButton
    };
}
