// Stand-in for a Canon copier (a device, not rebuilt here): it accepts RAW print jobs on TCP 9100 and keeps
// them in a folder, and serves the Remote UI on port 8000 (RemoteUi.cs). One instance per copier address.
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace CopierStandIn;

public sealed record CopierOptions(IPAddress Address, string Model, string JobFolder, int RawPort = 9100, int RemoteUiPort = 8000)
{
    public string AdminUser { get; init; } = "Administrator";
    public string AdminPassword { get; init; } = "7654321";
    public bool Legacy { get; init; }
    public string? BookFile { get; init; }
}

public sealed class Copier : IAsyncDisposable
{
    private readonly CopierOptions _options;
    private readonly TcpListener _raw;
    private readonly CancellationTokenSource _stop = new();
    private WebApplication? _remoteUi;
    private Task? _rawLoop;
    private int _jobs;

    public Copier(CopierOptions options)
    {
        _options = options;
        _raw = new TcpListener(options.Address, options.RawPort);
        RemoteUi = new RemoteUi(options);
    }

    public RemoteUi RemoteUi { get; }

    public async Task StartAsync()
    {
        Directory.CreateDirectory(_options.JobFolder);
        _raw.Start();
        _rawLoop = AcceptJobsAsync(_stop.Token);

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://{_options.Address}:{_options.RemoteUiPort}");
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            context.Response.Headers.Server = "CANON HTTP Server";
            await next();
        });
        RemoteUi.Map(app);
        await app.StartAsync();
        _remoteUi = app;
    }

    private async Task AcceptJobsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _raw.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                {
                    var path = Path.Combine(_options.JobFolder, $"job-{Interlocked.Increment(ref _jobs):0000}.prn");
                    await using var file = File.Create(path);
                    await client.GetStream().CopyToAsync(file, ct);
                }
            }, ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _raw.Stop();
        if (_rawLoop is not null) await _rawLoop;
        if (_remoteUi is not null) await _remoteUi.DisposeAsync();
    }
}
