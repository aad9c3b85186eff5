/*
 * Collects the distinct IPv4 addresses of interfaces that are Up, leaving out loopback and tunnel
 * adapters and loopback addresses. It then orders them so that private-range addresses come first,
 * other addresses next and APIPA addresses last. Score gives each address its rank, and a
 * tie-break on discovery index keeps the interface enumeration order within each rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValvoVia.Services;

public static class NetworkHelper
{
    // 사용 가능한 로컬 IPv4 주소 목록
    public static IReadOnlyList<string> GetLocalIPv4Addresses()
    {
        List<string> addresses = [];

        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                if (IPAddress.IsLoopback(addr.Address))
                {
                    continue;
                }

                string ip = addr.Address.ToString();
                // An address seen on a second adapter is dropped, so it keeps the position of its
                // first occurrence.
                if (!addresses.Contains(ip))
                {
                    addresses.Add(ip);
                }
            }
        }

        // 사설 대역 주소를 앞에 두고, APIPA 주소(169.254)는 뒤로 보낸다.
        // 점수가 같으면 원래 순서를 유지한다.
        return addresses
            .Select((ip, index) => (ip, index))
            .OrderByDescending(item => Score(item.ip))
            .ThenBy(item => item.index)
            .Select(item => item.ip)
            .ToArray();
    }

    private static int Score(string ip)
    {
        if (!IPAddress.TryParse(ip, out IPAddress? addr))
        {
            return 0;
        }

        byte[] b = addr.GetAddressBytes();
        if (b[0] == 169 && b[1] == 254) // APIPA
        {
            return 1;
        }
        if (b[0] == 10)
        {
            return 3;
        }
        if (b[0] == 192 && b[1] == 168)
        {
            return 3;
        }
        if (b[0] == 172 && b[1] is >= 16 and <= 31)
        {
            return 3;
        }
        return 2; // 나머지 주소
    }
}
