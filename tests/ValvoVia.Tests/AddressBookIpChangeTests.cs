/*
 * Tests the pure functions used after the PC's IP changes, all called statically. The planner
 * turns registration records and earlier updates into pending, held and review lists. ReplaceHost
 * rewrites a URL's host. The entry verifier classifies address-book rows, the matcher compares
 * URLs, and the notice evaluator picks which notice to show. A fixed Now makes the results
 * deterministic. The Updates from one Plan call are fed into the next to imitate successive runs.
 */
using ValvoVia.Services;
using Xunit;

namespace ValvoVia.Tests;

public sealed class AddressBookIpChangeTests
{
    /// <summary>
    /// A fixed time, so records created and compared across several Plan calls carry the same
    /// stamps.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The URL is built from pcIp, so changing the PC IP changes both the recorded IP and the
    /// recorded URL. The slot is recorded as "5".
    /// </summary>
    private static AddressBookRegistrationRecord Registration(string copierIp = "10.77.0.35", string pcIp = "10.77.0.10") =>
        new(copierIp, "Canon iR-ADV C3530", "Standard", "5", "스캔PC-10", pcIp, $"http://{pcIp}:8080", Now);

    private static ScanNetworkInfo Network(string ip, int prefix = 24) => new(ip, prefix, "eth0", "Ethernet");

    [Fact]
    public void Plan_creates_a_pending_fix_for_a_changed_ip_and_resolves_it_when_the_ip_comes_back()
    {
        // The network reports a PC IP different from the recorded one. This yields one pending
        // update with the new URL, counts Added 1, Removed 0 and ChangedRecords 1, and lists the
        // old PC IP.
        var plan = AddressBookIpChangePlanner.Plan([Registration()], [], Network("10.77.0.20"), Now);

        var pending = Assert.Single(plan.Pending);
        Assert.Equal(("10.77.0.10", "10.77.0.20", "http://10.77.0.20:8080", PendingAddressBookUpdateStatus.Pending),
            (pending.OldPcIp, pending.NewPcIp, pending.NewUrl, pending.Status));
        Assert.Equal((1, 0, 1), (plan.Added, plan.Removed, plan.ChangedRecords));
        Assert.Equal(["10.77.0.10"], plan.OldPcIps);

        // Replanning with the earlier updates and the same network adds nothing and keeps the
        // single update, so repeated runs don't pile up duplicates.
        var again = AddressBookIpChangePlanner.Plan([Registration()], plan.Updates, Network("10.77.0.20"), Now);
        Assert.Equal(0, again.Added);
        Assert.Single(again.Updates);

        // The IP has returned to the recorded one. The pending update is dropped (Removed 1) and
        // no record counts as changed.
        var back = AddressBookIpChangePlanner.Plan([Registration()], plan.Updates, Network("10.77.0.10"), Now);
        Assert.Equal((0, 1), (back.ChangedRecords, back.Removed));
        Assert.Empty(back.Updates);
    }

    [Fact]
    public void Plan_holds_copiers_outside_the_subnet_or_with_an_unknown_subnet_and_sends_a_failed_change_to_review()
    {
        // The copier lies outside the PC's /24 network, so it is held with DifferentNetworkReason
        // instead of getting a pending update.
        var other = AddressBookIpChangePlanner.Plan([Registration("192.168.1.35")], [], Network("10.77.0.20"), Now);
        Assert.Equal(AddressBookIpChangePlanner.DifferentNetworkReason, Assert.Single(other.Held).Reason);
        Assert.Empty(other.Pending);

        // A prefix length of 0 is treated as an unknown subnet, and the copier is held with
        // UnknownSubnetReason.
        var unknown = AddressBookIpChangePlanner.Plan([Registration()], [], Network("10.77.0.20", prefix: 0), Now);
        Assert.Equal(AddressBookIpChangePlanner.UnknownSubnetReason, Assert.Single(unknown.Held).Reason);

        // The first plan's updates are marked Failed and fed back in. The replan must put them
        // under NeedsReview and not add them again.
        var failed = AddressBookIpChangePlanner.Plan([Registration()], [], Network("10.77.0.20"), Now).Updates
            .Select(u => u with { Status = PendingAddressBookUpdateStatus.Failed }).ToList();
        var review = AddressBookIpChangePlanner.Plan([Registration()], failed, Network("10.77.0.20"), Now);
        Assert.Single(review.NeedsReview);
        Assert.Equal(0, review.Added);
    }

    /// <summary>
    /// The scheme, port (or its absence), path and percent-encoding survive the host swap. A URL
    /// with user info, or one whose host is a name and not an IP, yields null.
    /// </summary>
    [Theory]
    [InlineData("https://10.77.0.10", "https://10.77.0.20")]
    [InlineData("http://10.77.0.10:8080/scan/a%20b", "http://10.77.0.20:8080/scan/a%20b")]
    [InlineData("http://user@10.77.0.10/", null)]
    [InlineData("http://pc-name:8080", null)]
    public void ReplaceHost_keeps_port_path_and_encoding(string url, string? expected) =>
        Assert.Equal(expected, AddressBookIpChangePlanner.ReplaceHost(url, "10.77.0.20"));

    /// <summary>
    /// Row layout: the slot number sits at index 1 padded to three digits, the name at indexes 3
    /// and 4, and the host at index 5. EmptyRow is a slot with a placeholder label and no host.
    /// </summary>
    private static IReadOnlyList<string> Row(string number, string name, string host) => ["", number, "", name, name, host];
    private static IReadOnlyList<string> EmptyRow(string number) => ["", number, "", "미등록", "", ""];

    [Theory]
    [InlineData("old", AddressBookEntryCheck.Verified)]
    [InlineData("new", AddressBookEntryCheck.AlreadyCurrent)]
    [InlineData("other", AddressBookEntryCheck.UrlMismatch)]
    [InlineData("moved", AddressBookEntryCheck.NameAtOtherSlot)]
    [InlineData("renamed", AddressBookEntryCheck.SlotNameMismatch)]
    [InlineData("twice", AddressBookEntryCheck.DuplicateName)]
    [InlineData("gone", AddressBookEntryCheck.NotFound)]
    [InlineData("short", AddressBookEntryCheck.Unreadable)]
    public void Verify_classifies_the_recorded_entry(string state, AddressBookEntryCheck expected)
    {
        const string old = "http://10.77.0.10:8080", fresh = "http://10.77.0.20:8080";
        // Verify gets the unpadded slot "5" against rows numbered "005", and "old" adds a trailing
        // slash, so a Verified result also shows slot-number and URL normalisation. The "short"
        // row has only two cells, which makes it Unreadable.
        IReadOnlyList<IReadOnlyList<string>> rows = state switch
        {
            "old" => [EmptyRow("004"), Row("005", "스캔PC", old + "/")],
            "new" => [Row("005", "스캔PC", fresh)],
            "other" => [Row("005", "스캔PC", "http://10.77.0.99:8080")],
            "moved" => [EmptyRow("005"), Row("006", "스캔PC", old)],
            "renamed" => [Row("005", "회계PC", old)],
            "twice" => [Row("005", "스캔PC", old), Row("009", "스캔PC", old)],
            "gone" => [EmptyRow("005")],
            _ => [["005", "스캔PC"]],
        };

        // Arguments are the rows, the recorded slot, the recorded name, the old URL and the new
        // URL. Every classification must also come with a non-empty reason.
        var check = AddressBookEntryVerifier.Verify(rows, "5", "스캔PC", old, fresh);

        Assert.Equal(expected, check.Kind);
        Assert.False(string.IsNullOrEmpty(check.Reason));
    }

    /// <summary>
    /// Scheme case and a trailing slash are ignored, and an explicit :80 equals no port on http. A
    /// different port or scheme makes two URLs differ, and two empty strings never match.
    /// </summary>
    [Theory]
    [InlineData("HTTP://10.77.0.10:8080/", "http://10.77.0.10:8080", true)]
    [InlineData("http://10.77.0.10", "http://10.77.0.10:80/", true)]
    [InlineData("http://10.77.0.10", "http://10.77.0.10:8080", false)]
    [InlineData("https://10.77.0.10:8080", "http://10.77.0.10:8080", false)]
    [InlineData("", "", false)]
    public void Urls_compare_without_case_or_trailing_slash_but_with_scheme_and_port(string a, string b, bool same) =>
        Assert.Equal(same, AddressBookMatcher.SameUrl(a, b));

    /// <summary>
    /// With the third argument false, an IP change needs a manual update. With it true, the notice
    /// says the automatic check is running. The screen text shows the old and new IP joined by an
    /// arrow.
    /// </summary>
    [Fact]
    public void Notices_follow_the_registered_ip_the_switch_and_failed_fixes()
    {
        var registrations = new[] { Registration() };
        Assert.Equal(PcIpChangeNoticeKind.None,
            PcIpChangeNotices.Evaluate("10.77.0.10", "10.77.0.10", true, registrations, []).Kind);

        var manual = PcIpChangeNotices.Evaluate("10.77.0.10", "10.77.0.20", false, registrations, []);
        Assert.Equal(PcIpChangeNoticeKind.ManualUpdateRequired, manual.Kind);
        Assert.True(manual.Visible);
        Assert.Contains("10.77.0.10 → 10.77.0.20", manual.Screen);

        Assert.Equal(PcIpChangeNoticeKind.AutoUpdateChecking,
            PcIpChangeNotices.Evaluate("10.77.0.10", "10.77.0.20", true, registrations, []).Kind);

        var failed = AddressBookIpChangePlanner.Plan(registrations, [], Network("10.77.0.20"), Now).Updates
            .Select(u => u with { Status = PendingAddressBookUpdateStatus.Failed }).ToList();
        Assert.Equal(PcIpChangeNoticeKind.AutoUpdateNeedsReview,
            PcIpChangeNotices.Evaluate("10.77.0.10", "10.77.0.20", true, registrations, failed).Kind);
        // The status is set back to Pending but VerifiedAt is stamped, and the result is still
        // NeedsReview, so the notice depends on more than the status alone.
        var held = failed.Select(u => u with { Status = PendingAddressBookUpdateStatus.Pending, VerifiedAt = Now }).ToList();
        Assert.Equal(PcIpChangeNoticeKind.AutoUpdateNeedsReview,
            PcIpChangeNotices.Evaluate("10.77.0.10", "10.77.0.20", true, registrations, held).Kind);
    }
}
