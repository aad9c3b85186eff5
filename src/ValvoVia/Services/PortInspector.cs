/*
 * Reports whether a local TCP port is listening and, if so, which process owns it. Listener
 * presence comes from IPGlobalProperties, and the owner PID comes from a separate IPv4 scan of the
 * Windows iphlpapi listener table, after which the PID is turned into a process name.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace ValvoVia.Services;

public sealed record PortUsage(bool InUse, int Port, int? ProcessId, string? ProcessName);

/// <summary>
/// 로컬 포트 점유 여부와 점유 프로세스를 조회한다. OS 조회만 하며 어떤 프로세스도 종료하지 않는다.
/// </summary>
public static class PortInspector
{
    private const int AddressFamilyInterNetwork = 2; // AF_INET
    private const int TcpTableOwnerPidListener = 3;  // TCP_TABLE_OWNER_PID_LISTENER

    /// <summary>
    /// Mirrors one native table row: six 4-byte fields, so LocalPort sits at offset 8 and OwningPid
    /// at offset 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TcpRowOwnerPid
    {
        public uint State;
        public uint LocalAddr;
        public uint LocalPort;
        public uint RemoteAddr;
        public uint RemotePort;
        public uint OwningPid;
    }

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr tcpTable, ref int size, bool order,
        int addressFamily, int tableClass, uint reserved);

    /// <summary>현재 LISTEN 상태인 포트인지 확인하고, 점유 중이면 프로세스 ID와 이름을 함께 돌려준다.</summary>
    public static PortUsage Inspect(int port)
    {
        // This list includes IPv6 listeners, but the PID lookup scans only IPv4, so an IPv6-only
        // listener is reported in use with no process ID.
        var inUse = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Any(endpoint => endpoint.Port == port);
        if (!inUse)
        {
            return new PortUsage(false, port, null, null);
        }

        var pid = TryFindListenerProcessId(port);
        string? name = null;
        if (pid is { } id)
        {
            try
            {
                name = System.Diagnostics.Process.GetProcessById(id).ProcessName;
            }
            catch
            {
                // 점유 프로세스가 이미 종료됐거나 권한이 없으면 이름만 비워 둔다.
                name = null;
            }
        }

        return new PortUsage(true, port, pid, name);
    }

    private static int? TryFindListenerProcessId(int port) => TryFind(AddressFamilyInterNetwork, port);

    private static int? TryFind(int addressFamily, int port)
    {
        var size = 0;
        // The first call passes no buffer and only fills size with the number of bytes needed.
        GetExtendedTcpTable(IntPtr.Zero, ref size, true, addressFamily, TcpTableOwnerPidListener, 0);
        if (size <= 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // A non-zero result, for example when the table grows between the two calls, gives
            // null instead of a partial answer.
            if (GetExtendedTcpTable(buffer, ref size, true, addressFamily, TcpTableOwnerPidListener, 0) != 0)
            {
                return null;
            }

            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf<TcpRowOwnerPid>();
            for (var i = 0; i < count; i++)
            {
                // Rows follow a 4-byte entry count at the start of the buffer.
                var row = buffer + 4 + (i * rowSize);
                // The port is in network byte order in the low 16 bits, so it needs DecodePort.
                var localPort = DecodePort((uint)Marshal.ReadInt32(row, 8));
                if (localPort == port)
                {
                    return Marshal.ReadInt32(row, 20);
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Swaps the two low bytes: a stored 0x401F becomes 0x1F40, which is port 8000.
    /// </summary>
    private static int DecodePort(uint nativePort) => (int)(((nativePort & 0xff) << 8) | ((nativePort >> 8) & 0xff));
}
