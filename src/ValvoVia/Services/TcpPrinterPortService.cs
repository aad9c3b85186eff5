/*
 * Probes whether a host and port accept a TCP connection, and creates or removes RAW printer
 * ports. Port changes run as PowerShell scripts through ProcessRunner with a two-minute limit;
 * names and addresses go through PsQuote while the port number is written in as is. Removal first
 * takes a printer snapshot from WindowsPrinterService and leaves alone a port that is missing or
 * still used by a printer.
 */
using System.Net.Sockets;
using ValvoVia.Utilities;

namespace ValvoVia.Services;

/// <summary>
/// TCP 연결 확인과 Standard TCP/IP(RAW) 프린터 포트 생성·정리. 포트 작업은 PowerShell PrintManagement로 한다.
/// </summary>
public static class TcpPrinterPortService
{
    private static readonly TimeSpan PortTimeout = TimeSpan.FromMinutes(2);

    /// <summary>host:port에 제한 시간 안에 TCP 연결이 되는지 확인한다.</summary>
    public static async Task<bool> CanConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        // The linked source is cancelled by either the timeout or the caller. The exception filter
        // below tells them apart: a timeout gives false, while the caller's own cancellation still
        // throws.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, limit.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>RAW 포트를 만든다(SNMP 사용 안 함).</summary>
    public static async Task CreateRawPortAsync(string portName, string printerIp, int port, CancellationToken ct)
    {
        var result = await ProcessRunner.RunPowerShellAsync(
            $"Add-PrinterPort -Name {ProcessRunner.PsQuote(portName)} -PrinterHostAddress {ProcessRunner.PsQuote(printerIp)} -PortNumber {port}",
            PortTimeout, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new PrinterInstallException("TCP/IP 포트를 만들지 못했습니다. " + result.Detail);
        }
    }

    /// <summary>포트를 쓰는 프린터가 없을 때만 포트를 지운다. 지웠으면 true.</summary>
    public static async Task<bool> RemoveIfUnusedAsync(string portName, CancellationToken ct)
    {
        var snapshot = await WindowsPrinterService.GetSnapshotAsync(ct).ConfigureAwait(false);
        // A missing port gives false just like a port in use, so false never means an error.
        if (snapshot.FindPort(portName) is null || snapshot.PrintersUsingPort(portName).Any())
        {
            return false;
        }

        var result = await ProcessRunner.RunPowerShellAsync(
            $"Remove-PrinterPort -Name {ProcessRunner.PsQuote(portName)}", PortTimeout, ct).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // Removal failures throw InvalidOperationException, while creation failures throw
            // PrinterInstallException.
            throw new InvalidOperationException("TCP/IP 포트를 지우지 못했습니다. " + result.Detail);
        }
        return true;
    }
}
