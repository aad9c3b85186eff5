namespace ValvoVia.Services;

public enum AddressBookEntryCheck
{
    Verified,
    AlreadyCurrent,
    SlotNameMismatch,
    DuplicateName,
    NameAtOtherSlot,
    SlotNotFound,
    UrlMismatch,
    Unreadable,
}

public enum AddressBookMatchKind
{
    NoMatch,
    SameUrl,
    DifferentUrl,
    Multiple,
    Unreadable,
}
