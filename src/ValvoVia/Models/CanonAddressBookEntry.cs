using ValvoVia.Services;

namespace ValvoVia.Models;

/// <summary>
/// Canon imageRUNNER ADVANCE 주소록(Favorites Resources 언어 파일)의 단일 항목.
/// </summary>
/// <param name="Name">기기 표시 이름(UINameList). Other UI Language용 Name Type=UNICODE 항목에 들어간다.</param>
/// <param name="OneTouchName">정식 이름(OneTouchNameList, 최대 16자 — 긴 한글 이름의 Windows 프린터 이름을 여기에 쓴다).</param>
/// <param name="HostUrl">WebDAV 서버 base URL(http://IP[:port] 또는 https://...). Favorites Resources의 'Host' 필드.</param>
/// <param name="FolderPath">서버 측 저장 하위 폴더(FolderPathList). 비우면 루트(Default Setting의 Base Path에 저장).</param>
/// <param name="User">HTTP Basic 사용자명.</param>
/// <param name="Password">인코딩 전 평문 암호.</param>
public sealed record CanonAddressBookEntry(
    string Name,
    string OneTouchName,
    string HostUrl,
    string FolderPath,
    string User,
    string Password)
{
    /// <summary>기기가 정식 이름 목록(OneTouchNameList) 길이로 강제하는 상한.</summary>
    public const int MaxOneTouchNameLength = 16;

    /// <summary>ScanSettings로 WebDAV 항목을 생성한다.</summary>
    public static CanonAddressBookEntry ForWebDav(string name, ScanSettings settings, string pcIp,
        string folderPath = "")
    {
        var scheme = settings.UseHttps ? "https" : "http";
        var defaultPort = settings.UseHttps ? 443 : 80;
        var url = settings.Port == defaultPort ? $"{scheme}://{pcIp}" : $"{scheme}://{pcIp}:{settings.Port}";
        // The same name fills both Name and OneTouchName.
        return new CanonAddressBookEntry(name, name, url, folderPath, settings.User, settings.Password);
    }

    /// <summary>
    /// The password is left out so the entry can be logged or shown.
    /// </summary>
    public override string ToString() => $"{Name} / {HostUrl} / {User}";
}
