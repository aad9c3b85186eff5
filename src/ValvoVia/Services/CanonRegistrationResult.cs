namespace ValvoVia.Services;

/// <summary>Canon 등록 결과.</summary>
public sealed record CanonRegistrationResult(
    CanonRegistrationOutcome Outcome,
    string Number,
    string Name,
    IReadOnlyList<AddressBookSlotInfo>? SameNameSlots = null,
    string? Reason = null);
