namespace ValvoVia.Models;

/// <summary>
/// Canon Remote UI(port 8000) 접속 입력값.
/// </summary>
/// <param name="PrinterIp">복합기 IP 주소.</param>
/// <param name="AdminUser">관리자 계정(예: Administrator).</param>
/// <param name="AdminPassword">관리자 암호(인코딩 전 평문).</param>
public sealed record CanonRemoteUiSettings(string PrinterIp, string AdminUser, string AdminPassword)
{
    /// <summary>Remote UI HTTP 포트.</summary>
    public const int RemoteUiPort = 8000;
    /// <summary>기본 관리자 계정.</summary>
    public const string DefaultAdminUser = "Administrator";

    /// <summary>Remote UI 접속 주소.</summary>
    public Uri RemoteUiUri => new($"http://{PrinterIp}:{RemoteUiPort}/rps/");

    /// <summary>암호를 제외한 식별 문자열.</summary>
    public override string ToString() => $"{AdminUser}@{PrinterIp}:{RemoteUiPort}";
}
