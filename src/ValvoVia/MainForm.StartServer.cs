/*
 * Starts the scan server through a fixed sequence of steps: make sure the scan folder exists,
 * check that the TCP port is free, prepare an HTTPS certificate when needed, make sure an inbound
 * firewall rule exists, and start the server. Each blocking step runs on a thread-pool task and
 * then resumes on the UI thread. The three readiness flags are cleared first and set as their
 * steps succeed, and each change is followed by UpdateStatus. After each await, a closing form
 * makes the method return quietly. On any failure the error is logged, the server is stopped and
 * the stopped UI is restored.
 */
using System.Security.Cryptography.X509Certificates;
using ValvoVia.Models;
using ValvoVia.Services;

namespace ValvoVia;

public sealed partial class MainForm : Form
{
    private async Task StartServerAsync(bool interactive)
    {
        // Invalid settings end the method before any flag, input lock or button changes, so there
        // is nothing to roll back.
        if (!TryReadSettings(out var settings, out var error))
        {
            AppendLog($"오류: {error}");
            return;
        }

        // Clearing the flags first keeps the status display from showing readiness left over from
        // an earlier run.
        _folderReady = false;
        _firewallReady = false;
        _serverReady = false;
        UpdateStatus();
        ApplyInputLock(true);
        SetServerButton("시작하는 중...", Color.FromArgb(16, 110, 190));

        // Each start gets a fresh token source, and the previous one is disposed before it is
        // replaced.
        _startCts?.Dispose();
        _startCts = new CancellationTokenSource();
        var ct = _startCts.Token;

        X509Certificate2? serverCertificate = null;
        try
        {
            AppendLog(settings.UseHttps ? "스캔 폴더 확인" : $"{settings.Folder} 폴더 확인");
            // ConfigureAwait(true) resumes on the UI thread, which the following field and control
            // updates depend on.
            await Task.Run(() => ScanFolderResolver.EnsureScanFolder(settings.Folder), ct).ConfigureAwait(true);
            if (_isClosing) return;
            _folderReady = true;
            UpdateStatus();
            AppendLog($"✓ 스캔 폴더 준비 완료: {settings.Folder}");
            // The desktop shortcut is created only for user-initiated starts with the checkbox
            // ticked.
            if (interactive && _desktopShortcutCheck.Checked)
            {
                EnsureDesktopShortcut(settings.Folder);
            }

            AppendLog($"TCP {settings.Port} 포트 확인");
            var portUsage = await Task.Run(() => PortInspector.Inspect(settings.Port), ct).ConfigureAwait(true);
            if (_isClosing) return;
            // A busy port aborts without the error path: no server was started, so only the UI is
            // reset and no stop is needed.
            if (portUsage.InUse)
            {
                AppendLog($"{settings.Port} 포트가 이미 사용 중입니다.");
                if (portUsage.ProcessId is { } processId)
                {
                    var processName = string.IsNullOrWhiteSpace(portUsage.ProcessName) ? "알 수 없음" : portUsage.ProcessName!;
                    AppendLog($"사용 중인 프로세스: {processName} (PID {processId})");
                }
                ApplyStoppedUi();
                return;
            }

            if (settings.UseHttps)
            {
                AppendLog("SSL 인증서 확인");
                // The certificate is prepared for the PC's current local IPv4 addresses. If both
                // IpChanged and CreatedNew are set, only the IP-change message is logged.
                var preparation = await Task.Run(() => CertificateManager.Prepare(NetworkHelper.GetLocalIPv4Addresses()), ct).ConfigureAwait(true);
                serverCertificate = preparation.Certificate;
                if (preparation.IpChanged)
                {
                    AppendLog("PC IP가 변경되어 인증서를 다시 준비했습니다.");
                }
                else if (preparation.CreatedNew)
                {
                    AppendLog("자체 서명 인증서를 준비했습니다. 복합기에서 이 인증서를 신뢰하는지는 장비에서 확인해야 합니다.");

                    if (!string.IsNullOrWhiteSpace(preparation.PublicCertificatePath))
                    {
                        AppendLog($"공개 인증서: {preparation.PublicCertificatePath}");
                    }
                }
                else
                {
                    AppendLog("등록된 인증서를 사용합니다.");
                }
            }

            // While the form closes, no server will take the certificate, so it is disposed here.
            if (_isClosing)
            {
                serverCertificate?.Dispose();
                return;
            }

            AppendLog(settings.UseHttps ? "Windows 방화벽 확인" : $"방화벽 {settings.Port} 포트 확인");
            var firewall = await Task.Run(() => FirewallManager.EnsureInboundTcpRule(settings.Port), ct).ConfigureAwait(true);
            if (_isClosing)
            {
                serverCertificate?.Dispose();
                serverCertificate = null;
                return;
            }
            // A firewall failure does not stop the start: the server still runs, and a warning is
            // logged after it starts.
            _firewallReady = firewall.Success;
            UpdateStatus();
            if (!firewall.Success)
            {
                AppendLog(firewall.Message);
            }

            AppendLog(settings.UseHttps ? "WebDAVs 서버 시작" : "WebDAV 서버 시작");
            // The local is cleared before StartAsync, so the catch blocks cannot dispose a
            // certificate that the server now holds.
            var certificateForServer = serverCertificate;
            serverCertificate = null;
            await _server.StartAsync(settings, ct, certificateForServer).ConfigureAwait(true);
            // A cancellation that arrives after StartAsync returns leaves the server unmarked as
            // ready and the settings unsaved.
            if (_isClosing || ct.IsCancellationRequested)
            {
                return;
            }
            _runningSettings = settings;
            _serverReady = true;
            UpdateStatus();
            SetServerButton("스캔 서버 중지", Color.FromArgb(176, 58, 58));

            if (settings.UseHttps)
            {
                AppendLog($"{Scheme()}://{SelectedIp()}");
            }
            if (!_firewallReady)
            {
                AppendLog("⚠ 스캔 서버는 실행 중이지만 Windows 방화벽 준비가 완료되지 않았습니다. 복합기에서 이 PC로 연결되지 않을 수 있습니다.");
            }
            else
            {
                AppendLog(settings.UseHttps ? "Canon 스캔 준비 완료" : "준비 완료");
            }

            // The health failure count is reset, and the settings are saved, only after a
            // successful start.
            _healthFailures = 0;
            SaveServerSettings(settings);

            // The auto-start preference is applied only for user-initiated starts.
            if (interactive)
            {
                await ApplyAutoStartAsync().ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            serverCertificate?.Dispose();
            if (_isClosing)
            {
                return;
            }
            AppendLog("서버 시작이 취소되었습니다.");
            // SafeStopAsync stops any partly started server before the UI shows the stopped state.
            await SafeStopAsync().ConfigureAwait(true);
            ApplyStoppedUi();
        }
        catch (Exception exception)
        {
            serverCertificate?.Dispose();
            if (_isClosing)
            {
                return;
            }
            AppendLog($"오류: {DescribeStartError(exception, settings.Port)}");
            await SafeStopAsync().ConfigureAwait(true);
            ApplyStoppedUi();
        }
    }

    private enum InstallOutcome
    {
        Success = 0,
        Warning = 1,
        Failure = 2
    }
}
