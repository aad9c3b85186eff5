/*
 * Tests the check and the repair of a pending address-book update, and the scan-server certificate
 * refresher, using only delegates and a fake edit session, so no copier or network is touched. The
 * verifier gets a device lookup, an address-book reader, a credentials source and a log sink. The
 * updater gets eight delegates, including a network source and a session factory. Pending() and
 * Verified() build fresh records for each call. The retry test feeds each returned record into the
 * next call, the way successive runs would.
 */
using ValvoVia.Services;
using ValvoVia.Services.Discovery;
using Xunit;

namespace ValvoVia.Tests;

/// <summary>The read-only check and the repair of a pending address-book update, through their delegates.</summary>
public sealed class AddressBookAutoUpdateTests
{
    /// <summary>
    /// OldUrl is the host the address book holds before the PC's IP changes. NewUrl is what the
    /// updater must write there. The fake rows and sessions hold one or the other to steer each
    /// case.
    /// </summary>
    private const string OldUrl = "http://10.77.0.10:8080", NewUrl = "http://10.77.0.20:8080";
    private static readonly CanonAdminCredentials Admin = new("Administrator", "7654321");
    /// <summary>
    /// A with-expression derives the non-Canon variant of this device in the first test.
    /// </summary>
    private static readonly CanonDevice Copier = new("10.77.0.35", "Canon iR-ADV C3530", null, true, true, true);
    private static readonly ScanNetworkInfo NewNetwork = new("10.77.0.20", 24, "eth0", "Ethernet");
    /// <summary>
    /// Receives every log line through the log delegate. xUnit builds a new test-class instance per
    /// test, so it starts empty in each test.
    /// </summary>
    private readonly List<string> _log = [];

    /// <summary>
    /// Records slot "1", while Rows shows "001". The first test expects the verifier to report the
    /// slot as the row shows it ("001"), not as recorded.
    /// </summary>
    private static PendingAddressBookUpdate Pending() => new("10.77.0.35", "Canon iR-ADV C3530", "Standard", "1", "스캔PC-10",
        "10.77.0.10", "10.77.0.20", OldUrl, NewUrl, DateTimeOffset.Now, PendingAddressBookUpdateStatus.Pending, "");

    /// <summary>
    /// Stands for the state after a passed check: the old URL is confirmed current and a
    /// verification time is stamped. The updater tests start from this.
    /// </summary>
    private static PendingAddressBookUpdate Verified() =>
        Pending() with { Verified = true, VerifiedSlot = "1", CurrentUrl = OldUrl, VerifiedAt = DateTimeOffset.Now };

    /// <summary>
    /// One address-book row whose sixth cell is the host. That cell is the only one the tests vary.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<string>> Rows(string host) => [["", "001", "파일", "스캔PC-10", "스캔PC-10", host]];

    private PendingAddressBookVerifier Verifier(CanonDevice? device, string profile = "Standard", string host = OldUrl,
        CanonAdminCredentials? credentials = null) => new(
        (_, _) => Task.FromResult(device!),
        (_, _, _) => Task.FromResult(new AddressBookReadResult(Rows(host), profile)),
        () => credentials ?? Admin, _log.Add);

    [Fact]
    public async Task Verification_passes_only_a_reachable_canon_of_the_same_generation_with_the_old_url()
    {
        // Happy path: a reachable Canon device, the same "Standard" profile and the old URL in the
        // row. The result is verified with slot "001" and is eligible for update.
        var ok = await Verifier(Copier).VerifyOneAsync(Pending(), CancellationToken.None);
        Assert.Equal((true, "001", OldUrl), (ok.Verified, ok.VerifiedSlot, ok.CurrentUrl));
        Assert.Null(PendingAddressBookUpdater.WhyNotEligible(ok));

        // The row already holds NewUrl, so the item is expected to go straight to Updated with
        // nothing left to write.
        var current = await Verifier(Copier, host: NewUrl).VerifyOneAsync(Pending(), CancellationToken.None);
        Assert.Equal(PendingAddressBookUpdateStatus.Updated, current.Status);

        // The lookup yields null, so the item is marked NotReachable and stays unverified.
        var unreachable = await Verifier(null).VerifyOneAsync(Pending(), CancellationToken.None);
        Assert.Equal((PendingAddressBookUpdateStatus.NotReachable, false), (unreachable.Status, unreachable.Verified));

        var other = await Verifier(Copier with { IsCanon = false }).VerifyOneAsync(Pending(), CancellationToken.None);
        Assert.False(other.Verified);

        // The reader reports profile "Legacy" while the record says "Standard". This mismatch must
        // fail verification, and the reason must contain the given word.
        var legacy = await Verifier(Copier, profile: "Legacy").VerifyOneAsync(Pending(), CancellationToken.None);
        Assert.False(legacy.Verified);
        Assert.Contains("세대", legacy.VerificationReason);

        // The reader throws, so the test also fails if the verifier reads the address book without
        // credentials. The expected result is NoCredentialsReason.
        var noCredentials = new PendingAddressBookVerifier((_, _) => Task.FromResult(Copier),
            (_, _, _) => throw new InvalidOperationException("읽지 않아야 합니다"), () => null, _log.Add);
        Assert.Equal(PendingAddressBookVerifier.NoCredentialsReason,
            (await noCredentials.VerifyOneAsync(Pending(), CancellationToken.None)).VerificationReason);
    }

    /// <summary>
    /// The list is shared with the test, and rows[0] is the host the copier currently holds.
    /// SetHostAsync only remembers the typed URL. SaveAsync counts the save and copies the typed
    /// URL into rows[0] only when saveTakes is true. With saveTakes false, a save seems to succeed
    /// but a later read still shows the old host.
    /// </summary>
    private sealed class FakeSession(List<string> rows, bool saveTakes = true) : IAddressBookEditSession
    {
        private string _typed = "";
        public string Profile => "Standard";
        public int Saves { get; private set; }
        /// <summary>
        /// Rebuilt from rows[0] on every call, so a read after SaveAsync sees whatever the save
        /// left behind.
        /// </summary>
        public Task<IReadOnlyList<IReadOnlyList<string>>> ReadRowsAsync(CancellationToken ct) => Task.FromResult(Rows(rows[0]));
        public Task<AddressBookEditForm> OpenEntryAsync(string slot, CancellationToken ct) => Task.FromResult(new AddressBookEditForm("스캔PC-10", rows[0]));
        public Task<string> SetHostAsync(string url, CancellationToken ct) => Task.FromResult(_typed = url);
        public Task SaveAsync(CancellationToken ct)
        {
            Saves++;
            if (saveTakes) rows[0] = _typed;
            return Task.CompletedTask;
        }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// All delegates except the network source and the session factory get fixed answers, so each
    /// test varies only those two. The factory runs inside the updater, so a throwing factory acts
    /// like a failed connection.
    /// </summary>
    private PendingAddressBookUpdater Updater(Func<IAddressBookEditSession> session, Func<ScanNetworkInfo?>? network = null) => new(
        () => true, network ?? (() => NewNetwork), (_, _) => Task.FromResult(Copier), (_, _, _) => Task.FromResult<string?>(null),
        _ => true, (_, _, _) => Task.FromResult(session()), () => Admin, _log.Add);

    [Fact]
    public async Task Update_sets_the_new_host_saves_and_confirms_it_by_reading_again()
    {
        // The session starts on OldUrl. The update types NewUrl, saves once and reads back NewUrl,
        // so the expected result is Updated, CurrentUrl NewUrl and Saves 1.
        var session = new FakeSession([OldUrl]);
        var (next, outcome) = await Updater(() => session).UpdateOneAsync(Verified(), Admin, CancellationToken.None);

        Assert.Equal(AddressBookUpdateOutcome.Updated, outcome);
        Assert.Equal((PendingAddressBookUpdateStatus.Updated, NewUrl, 1), (next.Status, next.CurrentUrl, session.Saves));

        // This book already holds NewUrl, so the updater is expected to report AlreadyCurrent.
        var (_, again) = await Updater(() => new FakeSession([NewUrl])).UpdateOneAsync(Verified(), Admin, CancellationToken.None);
        Assert.Equal(AddressBookUpdateOutcome.AlreadyCurrent, again);
    }

    [Fact]
    public async Task Update_stops_before_saving_when_the_ip_changes_and_reviews_a_save_that_did_not_take()
    {
        // The lambda dequeues while more than one entry remains and then only peeks. The first
        // network reading gives NewNetwork, and every later reading gives a different IP. The
        // updater must notice the move between readings and stop before saving, so Saves stays 0.
        var networks = new Queue<ScanNetworkInfo?>([NewNetwork, NewNetwork with { Ip = "10.77.0.30" }]);
        var session = new FakeSession([OldUrl]);
        var (_, moved) = await Updater(() => session, () => networks.Count > 1 ? networks.Dequeue() : networks.Peek())
            .UpdateOneAsync(Verified(), Admin, CancellationToken.None);
        Assert.Equal((AddressBookUpdateOutcome.IpChanged, 0), (moved, session.Saves));

        // The save does not take, so the read-back still shows OldUrl. The item is expected to go
        // to manual review, with a reason starting with SaveMismatchReason.
        var (kept, mismatch) = await Updater(() => new FakeSession([OldUrl], saveTakes: false))
            .UpdateOneAsync(Verified(), Admin, CancellationToken.None);
        Assert.Equal(AddressBookUpdateOutcome.ManualReview, mismatch);
        Assert.Equal(PendingAddressBookFailureKind.ManualReview, kept.FailureKind);
        Assert.StartsWith(PendingAddressBookUpdater.SaveMismatchReason, kept.Reason);
    }

    [Fact]
    public async Task Connection_failures_are_retried_up_to_the_limit_then_left_for_review()
    {
        // The session factory throws on every attempt, which simulates a connection that never
        // opens.
        var updater = Updater(() => throw new InvalidOperationException("연결 끊김"));
        var item = Verified();
        // Each returned record is fed back in. Every attempt, including the one that reaches
        // MaxAttempts, reports RetryableFailure, while UpdateAttempts counts 1, 2, … up to the
        // limit.
        for (var attempt = 1; attempt <= PendingAddressBookUpdater.MaxAttempts; attempt++)
        {
            var (next, outcome) = await updater.UpdateOneAsync(item, Admin, CancellationToken.None);
            Assert.Equal(AddressBookUpdateOutcome.RetryableFailure, outcome);
            Assert.Equal(attempt, next.UpdateAttempts);
            item = next;
        }

        // After the last allowed attempt, the record is Failed with ManualReview and is no longer
        // eligible.
        Assert.Equal((PendingAddressBookUpdateStatus.Failed, PendingAddressBookFailureKind.ManualReview), (item.Status, item.FailureKind));
        Assert.NotNull(PendingAddressBookUpdater.WhyNotEligible(item));
    }

    [Fact]
    public async Task Certificate_refresh_renews_once_when_the_new_ip_is_not_covered_and_replans_when_the_ip_moves()
    {
        // The probe reports certificate coverage only for HTTPS (null for HTTP). The renewal
        // delegate counts calls and flips covered to true, so a later probe sees the renewed
        // certificate.
        var covered = false;
        var current = "10.77.0.20";
        var renewals = 0;
        var refresher = new ScanServerCertificateRefresher(
            (_, _, https, _) => Task.FromResult(new ScanServerProbeResult(true, https ? covered : null, null)),
            () => current,
            (_, _) => { renewals++; covered = true; return Task.FromResult<string?>(null); },
            _log.Add);

        // Across the HTTP check and the HTTPS check, exactly one renewal is expected, and both
        // checks return null.
        Assert.Null(await refresher.EnsureReadyAsync("10.77.0.20", 8080, false, CancellationToken.None));
        Assert.Null(await refresher.EnsureReadyAsync("10.77.0.20", 443, true, CancellationToken.None));
        Assert.Equal(1, renewals);

        // Coverage is lost again and the PC's current IP no longer matches the one being checked.
        // The refresher must return IpChangedReason and set LastIpChanged without renewing, so
        // renewals stays 1.
        covered = false;
        current = "10.77.0.30";
        Assert.Equal(ScanServerCertificateRefresher.IpChangedReason,
            await refresher.EnsureReadyAsync("10.77.0.20", 443, true, CancellationToken.None));
        Assert.True(refresher.LastIpChanged);
        Assert.Equal(1, renewals);

        // The probe cannot connect, and the returned message is expected to start with the given
        // text.
        var down = new ScanServerCertificateRefresher((_, _, _, _) => Task.FromResult(new ScanServerProbeResult(false, null, "연결 실패")),
            () => current, (_, _) => Task.FromResult<string?>(null), _log.Add);
        Assert.StartsWith("새 IP로 스캔 서버에 연결되지 않습니다.", await down.EnsureReadyAsync("10.77.0.30", 443, true, CancellationToken.None));
    }
}
