/*
 * Holds the CSS selectors and fixed values used to drive the Canon Remote UI address book edit
 * screens, grouped per UI generation. Each CanonAddressBookEditScreens record lists its targets in
 * walk order, from a one-touch row link to the save button. For maps a profile name to one of two
 * shared instances, and Confirmed and IsReady report whether every target in that walk has a
 * selector.
 */
namespace ValvoVia.Automation;
public sealed record CanonAddressBookEditScreens(
    CanonRemoteUiGeneration Generation,
    UiTarget RegisteredSlotLink,
    IReadOnlyList<UiTarget> StepsToEditScreen,
    UiTarget EditScreen,
    UiTarget NameField,
    UiTarget HostField,
    UiTarget PasswordChangeFlag,
    string KeepPasswordValue,
    UiTarget SaveButton)
{
    /// <summary>
    /// Yields targets in navigation order: the row link, each intermediate step, then the edit
    /// form, name, host, password flag and save button. KeepPasswordValue is a plain string and is
    /// not included.
    /// </summary>
    public IEnumerable<UiTarget> All =>
        new[] { RegisteredSlotLink }.Concat(StepsToEditScreen)
            .Concat(new[] { EditScreen, NameField, HostField, PasswordChangeFlag, SaveButton });
    /// <summary>
    /// True only when every target from All has a non-null Css. Both shipped instances set all
    /// selectors, so both report true.
    /// </summary>
    public bool Confirmed => All.All(t => t.Css is not null);
    /// <summary>
    /// Keeps the order of All, filtered to the targets whose Css is null, and materialized to an
    /// array.
    /// </summary>
    public IReadOnlyList<UiTarget> Unconfirmed() => All.Where(t => t.Css is null).ToArray();
}
public static class CanonAddressBookEditSelectors
{
    public const string ProtocolFtp = "6";
    public const string ProtocolSmb = "7";
    public const string ProtocolWebDav = "12";
    public const string FileDetailTitle = "수신인 상세정보: 파일";
    /// <summary>
    /// FileDetailTitle is this prefix followed by the file kind word.
    /// </summary>
    public const string DetailTitlePrefix = "수신인 상세정보: ";
    /// <summary>
    /// ClassFile and ClassEmail are values of the hidden ACLS field read through ClassField. They
    /// are a separate code set from the protocol values above, even where the text matches
    /// ProtocolSmb.
    /// </summary>
    public const string ClassFile = "7";
    public const string EmailKind = "이메일";
    public const string ClassEmail = "2";

    /// <summary>
    /// Prefix match on the href, so it matches the link of any registered row whatever its number.
    /// RegisteredSlotLinkFor narrows this to one exact number.
    /// </summary>
    private static readonly UiTarget RegisteredSlotLink = new(
        "원터치 목록의 등록된 행 링크",
        "a[href^=\"javascript:void(select_adrs(\"]");

    /// <summary>지정한 원터치 번호의 등록된 행 링크.</summary>
    public static UiTarget RegisteredSlotLinkFor(int number) => new(
        $"원터치 {number:000} 등록된 행의 select_adrs({number}) 링크",
        $"a[href=\"javascript:void(select_adrs({number}))\"]");

    /// <summary>
    /// Standard and Legacy share every selector except the save button, whose onclick is
    /// Submit(this) here and Submit() in Legacy. The password flag sits in SUBMIT_FORM, while the
    /// edit fields sit in ADD_PROP_FORM.
    /// </summary>
    public static readonly CanonAddressBookEditScreens Standard = new(
        CanonRemoteUiGeneration.Standard,
        RegisteredSlotLink,
        new[]
        {
            new UiTarget("수신인 상세정보 화면 [편집...] 버튼 (C55)",
                "input[type=\"button\"][onclick=\"JavaScript:Update()\"]"),
        },
        new UiTarget("수신인 편집 화면 입력 폼 (C55)", "form[name=\"ADD_PROP_FORM\"]"),
        new UiTarget("수신인 편집 화면 '명칭' 입력란 (C55)", "form[name=\"ADD_PROP_FORM\"] input#ANAME[type=\"text\"]"),
        new UiTarget("수신인 편집 화면 '호스트명' 입력란 (C55)", "form[name=\"ADD_PROP_FORM\"] input#AAD1[type=\"text\"]"),
        new UiTarget("수신인 편집 화면 비밀번호 변경 표시(hidden INPUT_PSWD) (C55)",
            "form[name=\"SUBMIT_FORM\"] input[type=\"hidden\"][name=\"INPUT_PSWD\"]"),
        KeepPasswordValue: "0",
        new UiTarget("수신인 편집 화면 [확인] 버튼 (C55)",
            "form[name=\"ADD_PROP_FORM\"] input[type=\"button\"][onclick=\"JavaScript:Submit(this)\"]"));

    public static readonly CanonAddressBookEditScreens Legacy = new(
        CanonRemoteUiGeneration.Legacy,
        RegisteredSlotLink,
        new[]
        {
            new UiTarget("수신인 상세정보 화면 [편집...] 버튼 (C33)",
                "input[type=\"button\"][onclick=\"JavaScript:Update()\"]"),
        },
        new UiTarget("수신인 편집 화면 입력 폼 (C33)", "form[name=\"ADD_PROP_FORM\"]"),
        new UiTarget("수신인 편집 화면 '명칭' 입력란 (C33)", "form[name=\"ADD_PROP_FORM\"] input#ANAME[type=\"text\"]"),
        new UiTarget("수신인 편집 화면 '호스트명' 입력란 (C33)", "form[name=\"ADD_PROP_FORM\"] input#AAD1[type=\"text\"]"),
        new UiTarget("수신인 편집 화면 비밀번호 변경 표시(hidden INPUT_PSWD) (C33)",
            "form[name=\"SUBMIT_FORM\"] input[type=\"hidden\"][name=\"INPUT_PSWD\"]"),
        KeepPasswordValue: "0",
        new UiTarget("수신인 편집 화면 [확인] 버튼 (C33)",
            "form[name=\"ADD_PROP_FORM\"] input[type=\"button\"][onclick=\"JavaScript:Submit()\"]"));

    /// <summary>프로토콜 <c>&lt;select&gt;</c> (C55/C33 공통).</summary>
    public static readonly UiTarget ProtocolField = new(
        "수신인 편집 화면 '프로토콜' 드롭다운",
        "form[name=\"ADD_PROP_FORM\"] select#APRTCL");

    /// <summary>호스트명 옆 [설정...] 버튼(<c>#FldPathBtn</c>).</summary>
    public static readonly UiTarget FolderSettingsButton = new(
        "수신인 편집 화면 호스트명 옆 [설정...] 버튼",
        "form[name=\"ADD_PROP_FORM\"] input#FldPathBtn[type=\"button\"]");

    /// <summary>Remote UI 화면 제목(<c>&lt;head&gt;&lt;title&gt;</c>).</summary>
    public static readonly UiTarget PageTitle = new("Remote UI 화면 제목", "head > title");

    /// <summary>파일 종류가 아닌 수신인 종류들.</summary>
    public static readonly IReadOnlyList<string> OtherKinds = new[] { "이메일", "I-팩스", "팩스", "그룹" };

    /// <summary>종류와 관계없이 쓰이는 '명칭' 입력란.</summary>
    public static readonly UiTarget AnyEditNameField = new(
        "수신인 편집 화면 '명칭' 입력란 (종류 무관)", "input#ANAME[type=\"text\"]");

    /// <summary>편집 화면의 수신인 종류 값(hidden) — 파일=7, 이메일=2.</summary>
    public static readonly UiTarget ClassField = new(
        "수신인 편집 화면 종류 값(hidden ACLS)",
        "form[name=\"SUBMIT_FORM\"] input[type=\"hidden\"][name=\"ACLS\"]");

    /// <summary>상세·편집 화면의 원터치 번호 값(hidden).</summary>
    public static readonly UiTarget SlotIndexField = new(
        "수신인 상세·편집 화면 원터치 번호(hidden AIDX)",
        "form[name=\"SUBMIT_FORM\"] input[type=\"hidden\"][name=\"AIDX\"]");

    /// <summary>이메일 수신인 편집 화면 입력 폼.</summary>
    public static readonly UiTarget EmailEditForm = new(
        "이메일 수신인 편집 화면 입력 폼", "form[name=\"FORM\"]");

    /// <summary>이메일 수신인 편집 화면의 '명칭' 입력란 — <c>#ANAME</c>.</summary>
    public static readonly UiTarget EmailNameField = new(
        "이메일 수신인 편집 화면 '명칭' 입력란", "form[name=\"FORM\"] input#ANAME[type=\"text\"]");

    /// <summary>프로필 이름으로 편집 화면 구성을 고른다.</summary>
    public static CanonAddressBookEditScreens? For(string? profile) => profile switch
    {
        nameof(Standard) => Standard,
        nameof(Legacy) => Legacy,
        _ => null,
    };

    /// <summary>
    /// An unknown or null profile gives null from For, and the ?? turns that into false. For
    /// example, "Standard" gives true, while "standard" gives false because the switch compares
    /// exact text.
    /// </summary>
    public static bool IsReady(string? profile) => For(profile)?.Confirmed ?? false;
}
