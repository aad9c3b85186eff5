/*
 * Chooses the local IPv4 address and prefix to hand to the copier. Resolve collects every IPv4
 * address on physical-looking adapters that are up, together with a flag for an IPv4 default
 * gateway. It then picks, in this order, the saved IP, the saved adapter ID, and finally the first
 * candidate with a gateway. The mask helpers are public and are also used by
 * ScanNetworkInfo.IsSameSubnet.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValvoVia.Services;

/// <summary>
/// Finds the computer address visible to a Canon MFP.
/// </summary>
public static class ScanNetworkLocator
{
    /// <summary>
    /// Matched as case-insensitive substrings of the adapter name plus its description, so short
    /// entries such as "VPN" exclude any adapter whose text contains them.
    /// </summary>
    private static readonly string[] VirtualKeywords =
    {
        "Hyper-V", "vEthernet", "VMware", "VirtualBox", "Virtual Adapter", "Virtual Ethernet",
        "VPN", "TAP-", "Wintun", "WireGuard", "Tailscale", "ZeroTier", "OpenVPN", "AnyConnect",
        "Fortinet", "FortiClient", "SonicWall", "Pulse Secure", "Npcap", "Loopback", "Bluetooth",
        "WAN Miniport", "Docker", "WSL"
    };

    /// <summary>Resolves a scan IPv4/prefix. A supplied adapter identity is returned as an isolated choice
    /// (or null when it is absent), even if it is not the automatic primary.</summary>
    public static ScanNetworkInfo? Resolve(string? savedIp, string? adapterId)
    {
        // Candidates keep the enumeration order of the OS adapters, and that order decides ties in
        // the gateway fallback.
        var candidates = new List<(ScanNetworkInfo Info, bool HasGateway)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (!IsEligibleAdapter(nic)) continue;
            IPInterfaceProperties properties;
            try { properties = nic.GetIPProperties(); }
            catch (NetworkInformationException) { continue; }
            bool hasGateway = properties.GatewayAddresses.Any(g =>
                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
            foreach (var unicast in properties.UnicastAddresses)
            {
                if (!IsUsableIPv4(unicast.Address)) continue;
                candidates.Add((new ScanNetworkInfo(unicast.Address.ToString(), PrefixOf(unicast), nic.Id, nic.Name), hasGateway));
            }
        }

        // Saved IP is checked first.
        if (!string.IsNullOrEmpty(savedIp))
        {
            // A missing match yields the default tuple, whose Info is null, so the next rule is
            // tried.
            var saved = candidates.FirstOrDefault(c => c.Info.Ip == savedIp).Info;
            if (saved is not null) return saved;
        }
        // Any saved adapter identity wins next, independent of its priority.
        if (!string.IsNullOrEmpty(adapterId))
        {
            var selected = candidates.FirstOrDefault(c => c.Info.AdapterId == adapterId).Info;
            if (selected is not null) return selected;
        }
        // If a selected adapter is absent, surface that state instead of silently switching.
        if (!string.IsNullOrEmpty(adapterId)) return null;

        // With neither saved value, this is the first routed candidate; it is null when no adapter
        // has an IPv4 gateway.
        return candidates.Where(c => c.HasGateway).Select(c => c.Info).FirstOrDefault();
    }

    public static bool IsEligibleAdapter(NetworkInterface nic)
    {
        // Only adapters that are up count, so a disconnected adapter cannot be chosen even when it
        // was saved.
        if (nic.OperationalStatus != OperationalStatus.Up) return false;
        if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel
            or NetworkInterfaceType.Ppp) return false;
        var text = nic.Name + " " + nic.Description;
        return !VirtualKeywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsUsableIPv4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address)) return false;
        byte[] bytes = address.GetAddressBytes();
        // Excludes 169.254.x.x link-local addresses and 0.x.x.x addresses.
        return (bytes[0] != 169 || bytes[1] != 254) && bytes[0] != 0;
    }

    private static int PrefixOf(UnicastIPAddressInformation unicast)
    {
        // .NET 8 can expose prefix directly; the IPv4 mask fallback covers Windows/Mono edge cases.
        try
        {
            // Values outside 1..32 fall through to the mask calculation instead of being trusted.
            int p = unicast.PrefixLength;
            if (p is > 0 and <= 32) return p;
        }
        catch (PlatformNotSupportedException) { }
        var mask = unicast.IPv4Mask;
        if (mask is not null && TryToUInt32(mask.ToString(), out uint maskValue) && maskValue != 0)
        {
            int p = 0;
            while (p < 32 && (maskValue & (0x80000000u >> p)) != 0) p++;
            return Mask(p) == maskValue ? p : 0;
        }
        return 0;
    }

    /// <summary>
    /// Prefix 0 is handled separately because a uint shift by 32 is reduced to a shift by 0 and
    /// would give all ones; for example, Mask(20) is 0xFFFFF000.
    /// </summary>
    public static uint Mask(int prefixLength) => prefixLength <= 0 ? 0 : prefixLength >= 32 ? 0xffffffffu : 0xffffffffu << (32 - prefixLength);

    public static bool TryToUInt32(string ip, out uint value)
    {
        value = 0;
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = address.GetAddressBytes();
        value = ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        return true;
    }
}
