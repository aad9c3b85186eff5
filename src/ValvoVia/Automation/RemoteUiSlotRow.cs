namespace ValvoVia.Automation;

/// <summary>원격UI 번호표 페이지의 한 행.</summary>
public sealed record RemoteUiSlotRow(
    int Index,
    string Text,
    IReadOnlyList<string> Cells,
    string RadioValue,
    bool RadioDisabled,
    bool RadioChecked,
    IReadOnlyList<int> SubmitArgs,
    IReadOnlyList<int> SelectArgs);
