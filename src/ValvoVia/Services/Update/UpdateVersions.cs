using System.Diagnostics;

namespace ValvoVia.Services.Update;

/// <summary>4자리 버전 문자열(X.X.X.X) 파싱/정규화 유틸.</summary>
public static class UpdateVersions
{
    /// <summary>문자열을 안전 파싱 — 숫자와 마침표만 허용, 32자 초과는 거부.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        // Every failing return leaves the version at 0.0.0.0.
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text)) { return false; }
        var t = text.Trim();
        if (t.Length > 32) { return false; }
        // 숫자/마침표만 허용 (대소문자, undefined, 한글 등 제외)
        if (!t.All(c => (c >= '0' && c <= '9') || c == '.')) { return false; }
        // Version.TryParse still needs two to four parts, so "5" and "1..2" fail here.
        if (!Version.TryParse(t, out var v)) { return false; }
        version = Normalize(v);
        return true;
    }

    /// <summary>미지정 자리 → 0 보강. 4자리 형식 강제.</summary>
    public static Version Normalize(Version v)
        => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>표기 문자열. 마지막 자리가 0이면 X.X.X, 아니면 X.X.X.X.</summary>
    public static string ToText(Version v)
    {
        var n = Normalize(v);
        return n.Revision > 0 ? n.ToString(4) : n.ToString(3);
    }

    public static bool IsNewer(Version candidate, Version current)
        => Normalize(candidate) > Normalize(current);

    /// <summary>파일 버전을 4자리 형식으로 추출. 파일이 없거나 버전이 모두 0이면 null.</summary>
    public static Version? ReadFileVersion(string exePath)
    {
        if (!File.Exists(exePath)) { return null; }
        var info = FileVersionInfo.GetVersionInfo(exePath);
        if (info.FileMajorPart == 0 && info.FileMinorPart == 0 && info.FileBuildPart == 0 && info.FilePrivatePart == 0)
        {
            return null;
        }
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }
}
