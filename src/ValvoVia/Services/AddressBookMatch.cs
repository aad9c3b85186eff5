using System;
using System.Collections.Generic;
using System.Linq;
using ValvoVia.Automation;

namespace ValvoVia.Services;

/// <summary>
/// 원터치 목록의 한 행 — 번호, 이름, 원터치 이름, 등록 host.
/// </summary>
public sealed record AddressBookSlotInfo(
    string Number,
    string Name,
    string OneTouchName,
    string Host);

/// <summary>
/// First is null when nothing matched.
/// </summary>
public sealed record AddressBookMatch(
    AddressBookMatchKind Kind,
    IReadOnlyList<AddressBookSlotInfo> Matches,
    string? Problem = null)
{
    public AddressBookSlotInfo? First => Matches.Count > 0 ? Matches[0] : null;
}

public static class AddressBookMatcher
{
    /// <summary>
    /// Cell indexes are zero-based, so a non-empty row needs at least six cells to reach HostCell.
    /// </summary>
    public const int NumberCell = 1;
    public const int NameCell = 3;
    public const int OneTouchNameCell = 4;
    public const int HostCell = 5;

    /// <summary>
    /// name 으로 행을 찾는다 — Name 또는 OneTouchName 정확 일치(trim, 대소문자 구분).
    /// 하나만 맞으면 등록 URL 이 hostUrl 과 같은지로 판정한다. rows 가 비거나 행의 칸 수가
    /// 모자라면 Unreadable — 읽지 못한 행을 미등록으로 속이지 않는다.
    /// </summary>
    public static AddressBookMatch Evaluate(
        IReadOnlyList<IReadOnlyList<string>> rows,
        string name,
        string hostUrl)
    {
        if (rows.Count == 0)
        {
            return new AddressBookMatch(
                AddressBookMatchKind.Unreadable,
                Array.Empty<AddressBookSlotInfo>(),
                "원터치 목록 행을 읽지 못했습니다.");
        }

        var wanted = name.Trim();
        var matches = new List<AddressBookSlotInfo>();
        foreach (var cells in rows)
        {
            // Empty-slot rows are skipped before the width check, so a short empty row does not
            // make the list Unreadable.
            if (IsEmptyRow(cells))
            {
                continue;
            }

            // A single short row fails the whole list, even if other rows have already matched.
            if (cells.Count <= HostCell)
            {
                return new AddressBookMatch(
                    AddressBookMatchKind.Unreadable,
                    Array.Empty<AddressBookSlotInfo>(),
                    $"원터치 목록 행의 칸 수가 예상({HostCell + 1}칸)과 다릅니다({cells.Count}칸).");
            }

            var info = new AddressBookSlotInfo(
                cells[NumberCell].Trim(),
                cells[NameCell].Trim(),
                cells[OneTouchNameCell].Trim(),
                cells[HostCell].Trim());
            // The comparison is ordinal and case-sensitive, and the cells are trimmed the same way
            // as the wanted name.
            if (info.Name == wanted || info.OneTouchName == wanted)
            {
                matches.Add(info);
            }
        }

        return matches.Count switch
        {
            0 => new AddressBookMatch(AddressBookMatchKind.NoMatch, matches),
            1 => new AddressBookMatch(
                SameUrl(matches[0].Host, hostUrl) ? AddressBookMatchKind.ExactUrl : AddressBookMatchKind.DifferentUrl,
                matches),
            _ => new AddressBookMatch(AddressBookMatchKind.Multiple, matches),
        };
    }

    /// <summary>
    /// 미사용 슬롯 행 — 이름이 "미등록"이고 원터치 이름과 등록 URL 칸이 비어 있는 행.
    /// 이름 칸까지 없는 짧은 행은 어느 칸이든 "미등록"이면 빈 행으로 본다.
    /// </summary>
    public static bool IsEmptyRow(IReadOnlyList<string> cells)
    {
        if (cells.Count <= NameCell)
        {
            return cells.Any(c => c.Trim() == CanonRemoteUiSelectors.EmptySlotText);
        }

        if (cells[NameCell].Trim() == CanonRemoteUiSelectors.EmptySlotText
            && (cells.Count <= OneTouchNameCell || cells[OneTouchNameCell].Trim().Length == 0))
        {
            return cells.Count <= HostCell || cells[HostCell].Trim().Length == 0;
        }

        return false;
    }

    /// <summary>
    /// 두 URL 이 같은지 — 정규화한 값이 비어 있으면 같은 것으로 보지 않는다.
    /// </summary>
    public static bool SameUrl(string a, string b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        // This means two blank URLs are not treated as the same.
        return na.Length > 0 && string.Equals(na, nb, StringComparison.Ordinal);
    }

    /// <summary>
    /// 트레일링 슬래시/스킴·호스트 대소문자 차이는 무시하고 비교한다.
    /// </summary>
    public static string Normalize(string url)
    {
        var trimmed = url.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            return $"{uri.Scheme}://{uri.Host.ToLowerInvariant()}:{uri.Port}{uri.AbsolutePath.TrimEnd('/')}";
        }

        // Any other input is lowercased as a whole, path included.
        return trimmed.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// URL 의 host. 절대 URL 이 아니면 null.
    /// </summary>
    public static string? HostOf(string url)
    {
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.Host;
    }
}
