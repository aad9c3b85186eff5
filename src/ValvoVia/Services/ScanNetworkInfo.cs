using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ValvoVia.Services;

/// <param name="Ip">로컬 IPv4 주소</param>
/// <param name="PrefixLength">해당 IP가 속한 활성 IPv4 구간의 prefix 길이</param>
/// <param name="AdapterId">OS 네트워크 인터페이스 ID</param>
/// <param name="AdapterName">사용자에게 보여줄 인터페이스 이름</param>
public sealed record ScanNetworkInfo(string Ip, int PrefixLength, string AdapterId, string AdapterName)
{
    /// <summary>
    /// 주어진 IP가 이 IPv4 구간에 속하는지 확인한다.
    /// </summary>
    public bool IsSameSubnet(string ip) =>
        PrefixLength is > 0 and <= 32 &&
        ScanNetworkLocator.TryToUInt32(Ip, out var a) &&
        ScanNetworkLocator.TryToUInt32(ip, out var b) &&
        (a & ScanNetworkLocator.Mask(PrefixLength)) == (b & ScanNetworkLocator.Mask(PrefixLength));
}
