/*
 * Records describing printers and printer ports; IsRawTo matches a port when the host is equal
 * ignoring case, the port number is equal, and the protocol is raw (1).
 */
namespace ValvoVia.Services;

public sealed record WindowsPrinterInfo(string Name, string DriverName, string PortName);

public sealed record WindowsPrinterPortInfo(string Name, string Host, int PortNumber, int Protocol)
{
    public const int RawProtocol = 1;

    public bool IsRawTo(string ip, int port) =>
        string.Equals(Host, ip, StringComparison.OrdinalIgnoreCase) &&
        PortNumber == port &&
        Protocol == RawProtocol;
}
