using ValvoVia.Automation;

namespace ValvoVia.Services;

/// <summary>Canon 원터치 목록에서 읽은 슬롯 한 줄. 라벨이 "미등록"이면 빈 슬롯이다.</summary>
public sealed record CanonOneTouchSlot(int RowIndex, string Number, string Label, string RowText)
{
    /// <summary>
    /// This compares the label exactly, with no trimming.
    /// </summary>
    public bool IsEmpty => Label == CanonRemoteUiSelectors.EmptySlotText;
}
