/*
 * Checks one recorded address-book entry, read-only, against the rows read from the one-touch
 * table. AddressBookMatcher.Evaluate looks up rows by the recorded name and the old URL. Verify
 * turns that outcome into a result with a user-facing reason, then checks that the row sits at the
 * recorded slot and compares its host with the old and the new URL. Slot numbers are compared
 * through PendingAddressBookUpdater.SameSlot.
 */
namespace ValvoVia.Services;

/// <summary>원터치 목록에서 확인한 주소록 항목 상태.</summary>
/// <param name="Kind">판정.</param>
/// <param name="Slot">판정에 쓴 행(없으면 null).</param>
/// <param name="Reason">사용자에게 보일 이유.</param>
public sealed record AddressBookEntryCheckResult(AddressBookEntryCheck Kind, AddressBookSlotInfo? Slot, string Reason);

/// <summary>
/// 기록해 둔 슬롯·주소록 명칭의 항목이 지금 원터치 목록에서 예전 URL(수정 대상)인지,
/// 이미 새 URL인지, 다른 상태인지 읽기 전용으로 판정한다.
/// </summary>
public static class AddressBookEntryVerifier
{
    public static AddressBookEntryCheckResult Verify(
        IReadOnlyList<IReadOnlyList<string>> rows, string slot, string addressBookName, string oldUrl, string newUrl)
    {
        var match = AddressBookMatcher.Evaluate(rows, addressBookName, oldUrl);
        switch (match.Kind)
        {
            case AddressBookMatchKind.Unreadable:
                return new(AddressBookEntryCheck.Unreadable, null, match.Problem ?? "원터치 목록을 읽지 못했습니다.");

            case AddressBookMatchKind.Multiple:
                return new(AddressBookEntryCheck.DuplicateName, match.First,
                    $"주소록 명칭 '{addressBookName}'이(가) 원터치 {string.Join(", ", match.Matches.Select(m => m.Number))}에 {match.Matches.Count}개 있습니다.");

            case AddressBookMatchKind.NoMatch:
                // With no name match, the recorded slot is looked up on its own. SlotRow skips
                // empty rows and rows too short to have a host cell, and takes the first matching
                // row with trimmed cells. This separates a missing slot (NotFound) from a slot
                // that holds another name (SlotNameMismatch).
                var atSlot = SlotRow(rows, slot);
                return atSlot is null
                    ? new(AddressBookEntryCheck.NotFound, null, $"원터치 {slot} 항목을 찾지 못했습니다.")
                    : new(AddressBookEntryCheck.SlotNameMismatch, atSlot,
                        $"원터치 {slot}의 명칭({atSlot.Name})이 기록한 주소록 명칭({addressBookName})과 다릅니다.");
        }

        // Every match kind not handled above is treated as a single found row, with First taken as
        // set.
        var found = match.First!;
        // The slot is checked before the URL, so a name found at another slot is reported as
        // NameAtOtherSlot even when its URL is the old one.
        if (!PendingAddressBookUpdater.SameSlot(found.Number, slot))
        {
            return new(AddressBookEntryCheck.NameAtOtherSlot, found,
                $"주소록 명칭 '{addressBookName}'이(가) 기록한 원터치 {slot}이 아닌 {found.Number}에 있습니다.");
        }
        if (match.Kind == AddressBookMatchKind.ExactUrl)
        {
            return new(AddressBookEntryCheck.Verified, found, "기존 URL 확인");
        }
        // Here the name and slot match but the URL is not the old one. If the host already equals
        // newUrl, the entry was updated earlier and counts as AlreadyCurrent, not as an error.
        if (AddressBookMatcher.SameUrl(found.Host, newUrl))
        {
            return new(AddressBookEntryCheck.AlreadyCurrent, found, "주소록이 이미 새 URL을 사용 중");
        }
        return new(AddressBookEntryCheck.UrlMismatch, found,
            $"원터치 {found.Number}의 주소({found.Host})가 기존 URL({oldUrl})과 다릅니다.");
    }

    /// <summary>슬롯 번호의 등록된 행. 없거나 미등록이면 null.</summary>
    private static AddressBookSlotInfo? SlotRow(IReadOnlyList<IReadOnlyList<string>> rows, string slot) =>
        rows.Where(cells => !AddressBookMatcher.IsEmptyRow(cells) && cells.Count > AddressBookMatcher.HostCell
                            && PendingAddressBookUpdater.SameSlot(cells[AddressBookMatcher.NumberCell], slot))
            .Select(cells => new AddressBookSlotInfo(cells[AddressBookMatcher.NumberCell].Trim(), cells[AddressBookMatcher.NameCell].Trim(),
                cells[AddressBookMatcher.OneTouchNameCell].Trim(), cells[AddressBookMatcher.HostCell].Trim()))
            .FirstOrDefault();
}
