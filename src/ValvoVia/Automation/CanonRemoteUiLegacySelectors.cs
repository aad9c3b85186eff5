/*
 * Holds CSS selectors for the login and password-notice controls on pages marked Legacy. Each
 * selector is paired with a Korean description. Also holds the HTTPS port constant for password
 * change.
 */
namespace ValvoVia.Automation;

public static class CanonRemoteUiLegacySelectors
{
    public const int PasswordChangeHttpsPort = 8443;

    public static readonly UiTarget LoginPassword = new(
        "로그인 화면 '비밀번호' 입력란 (Legacy)",
        "input#PASSWORD[type=\"password\"]");

    public static readonly UiTarget LoginSubmit = new(
        "로그인 화면 [로그인] 버튼 (Legacy)",
        "form[name=\"login\"] button[onclick=\"window.login();return false;\"]");

    public static readonly UiTarget PasswordNoticeOk = new(
        "비밀번호 변경 안내 화면 [확인] 버튼 (Legacy)",
        "input[type=\"button\"][onclick=\"javaScript:ok_1();\"]");
}
