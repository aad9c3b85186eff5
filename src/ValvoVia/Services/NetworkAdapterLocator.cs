/*
 * Maps between an IPv4 address and the adapter that holds it, in both directions, by enumerating
 * every network interface on each call. FindAdapterId returns the Id of the first interface whose
 * IPv4 text matches exactly. FindIPv4 goes the other way for a known Id and skips adapters that
 * are not Up as well as 169.254 addresses.
 */
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValvoVia.Services;

public static class NetworkAdapterLocator
{
    // 지정한 IPv4가 어떤 어댑터에 붙어 있는지 찾는다.
    public static string? FindAdapterId(string ip)
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            bool hasIp = nic.GetIPProperties().UnicastAddresses.Any(a =>
                a.Address.AddressFamily == AddressFamily.InterNetwork && a.Address.ToString() == ip);
            if (hasIp)
            {
                return nic.Id;
            }
        }
        return null;
    }

    // 지정한 어댑터의 현재 IPv4를 읽는다. 어댑터가 없거나 꺼져 있으면 null.
    public static string? FindIPv4(string adapterId)
    {
        NetworkInterface? nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.Id == adapterId);
        if (nic is null || nic.OperationalStatus != OperationalStatus.Up)
        {
            return null;
        }

        // APIPA(169.254.x.x) 주소가 아닌 첫 번째 IPv4
        return nic.GetIPProperties().UnicastAddresses
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString())
            .FirstOrDefault(ip => !ip.StartsWith("169.254.", System.StringComparison.Ordinal));
    }
}
