/*
 * Declares an address-book edit session that is disposed asynchronously. It exposes a profile,
 * reads rows as lists of cell strings, opens an entry by slot, sets a host and saves. Small
 * outcome enums sit beside it for auto-start, update, diagnostics upload and recipient kind.
 */
using ValvoVia.Models;

namespace ValvoVia.Services;

public enum AutoStartChange { Unchanged, Created, Updated, Removed, NotPresent }

public interface IAddressBookEditSession : IAsyncDisposable
{
    string Profile { get; }
    Task<IReadOnlyList<IReadOnlyList<string>>> ReadRowsAsync(CancellationToken ct);
    Task<AddressBookEditForm> OpenEntryAsync(string slot, CancellationToken ct);
    Task<string> SetHostAsync(string url, CancellationToken ct);
    Task SaveAsync(CancellationToken ct);
}
public enum AddressBookUpdateOutcome { Updated, AlreadyCurrent, Deferred, RetryableFailure, ManualReview, IpChanged }
public enum DiagnosticsUploadOutcome { Uploaded, NotConfigured, Failed }
internal enum RecipientKind { File, Email, NotFile, Unknown }
