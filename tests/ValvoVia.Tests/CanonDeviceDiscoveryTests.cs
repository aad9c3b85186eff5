using System.Net;
using CopierStandIn;
using ValvoVia.Services.Discovery;
using Xunit;

namespace ValvoVia.Tests;

public sealed class CanonDeviceDiscoveryTests
{
    [Fact]
    public async Task Discover_finds_the_copier_in_the_local_range_and_identify_reads_its_model()
    {
        var jobs = Directory.CreateTempSubdirectory("valvovia-jobs-").FullName;
        await using var copier = new Copier(new CopierOptions(IPAddress.Parse("127.0.0.35"), "iR-ADV C3530", jobs));
        await copier.StartAsync();

        var range = CanonDeviceDiscovery.GetScanRange("127.0.0.10");
        // 253 matches the 254 host addresses of a /24 less the scanning machine's own address. The
        // next assertion shows that .10 is the one left out.
        Assert.Equal(253, range.Addresses.Count);
        Assert.DoesNotContain("127.0.0.10", range.Addresses);

        var found = await CanonDeviceDiscovery.DiscoverAsync("127.0.0.10", CancellationToken.None);
        var device = Assert.Single(found, d => d.Ip == "127.0.0.35");
        Assert.Equal(new CanonDevice("127.0.0.35", "Canon iR-ADV C3530", "CANON HTTP Server", true, true, true), device);

        Assert.Equal(device, await CanonDeviceDiscovery.IdentifyAsync("127.0.0.35", CancellationToken.None));
        Assert.Null(await CanonDeviceDiscovery.IdentifyAsync("127.0.0.36", CancellationToken.None));
    }
}
