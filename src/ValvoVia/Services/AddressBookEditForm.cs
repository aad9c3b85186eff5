namespace ValvoVia.Services;

/// <summary>Canon 편집 화면에서 읽은 값.</summary>
public sealed record AddressBookEditForm(string Name, string Host);
