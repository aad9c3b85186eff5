using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using ValvoVia.Services;
using Xunit;

namespace ValvoVia.Tests;

public sealed class WebDavServerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("valvovia-scan-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task Http_put_stores_file_lists_it_and_refuses_wrong_password_and_climbing()
    {
        var settings = new ScanSettings(FreePort(), _folder, "canon", "s3cret", UseHttps: false);
        await using var server = new WebDavServer();
        var saved = new List<string>();
        server.FileSaved += saved.Add;
        await server.StartAsync(settings);
        using var client = Client("canon", "s3cret");
        var root = $"http://127.0.0.1:{settings.Port}/scan/";

        // %20 is decoded once, so the file lands as "scan 001.pdf". PROPFIND then reports the href
        // re-encoded as scan%20001.pdf.
        var put = await client.PutAsync(root + "scan%20001.pdf", new StringContent("%PDF-1.4"));
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        var stored = Path.Combine(_folder, "scan 001.pdf");
        Assert.Equal("%PDF-1.4", await File.ReadAllTextAsync(stored));
        Assert.Equal([stored], saved);

        var propfind = new HttpRequestMessage(new HttpMethod("PROPFIND"), root);
        propfind.Headers.Add("Depth", "1");
        var listing = await client.SendAsync(propfind);
        Assert.Equal(207, (int)listing.StatusCode);
        Assert.Contains("/scan/scan%20001.pdf", await listing.Content.ReadAsStringAsync());

        // %25 decodes to a literal %, giving 50%50.pdf on disk. A second decoding pass would turn
        // %50 into P, so this shows the name is decoded exactly once.
        var percent = await client.PutAsync(root + "50%2550.pdf", new StringContent("%PDF-1.4"));
        Assert.Equal(HttpStatusCode.Created, percent.StatusCode);
        Assert.True(File.Exists(Path.Combine(_folder, "50%50.pdf")));

        using var wrong = Client("canon", "guess");
        Assert.Equal(HttpStatusCode.Unauthorized, (await wrong.PutAsync(root + "x.pdf", new StringContent("x"))).StatusCode);
        Assert.False(File.Exists(Path.Combine(_folder, "x.pdf")));

        // %5C is a backslash, so the decoded name is ..\..\escape.txt. The server must answer 400,
        // and no file may appear in the scan folder's parent.
        var climb = await client.PutAsync(root + "..%5C..%5Cescape.txt", new StringContent("x"));
        Assert.Equal(HttpStatusCode.BadRequest, climb.StatusCode);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_folder)!, "escape.txt")));
    }

    [Fact]
    public async Task Https_serves_with_the_prepared_certificate_covering_the_address()
    {
        var preparation = CertificateManager.Prepare(["127.0.0.1"]);
        var settings = new ScanSettings(FreePort(), _folder, "canon", "s3cret", UseHttps: true);
        await using var server = new WebDavServer();
        await server.StartAsync(settings, default, preparation.Certificate);

        // The client accepts any certificate, so the check that the certificate covers the address
        // is left to the probe below.
        using var client = Client("canon", "s3cret", acceptAnyCertificate: true);
        var put = await client.PutAsync($"https://127.0.0.1:{settings.Port}/scan/a.jpg", new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(Path.Combine(_folder, "a.jpg")));

        var probe = await ScanServerProbe.ProbeAsync("127.0.0.1", settings.Port, true, CancellationToken.None);
        Assert.True(probe.Reachable);
        Assert.True(probe.CertificateCoversIp);
    }

    internal static int FreePort()
    {
        // Port 0 makes the OS pick an unused port. Disposing the listener frees it again for the
        // server to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static HttpClient Client(string user, string password, bool acceptAnyCertificate = false)
    {
        var handler = new HttpClientHandler();
        if (acceptAnyCertificate)
        {
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
        }
        var client = new HttpClient(handler);
        // The credentials go in a default header, so every request carries them without first
        // receiving a 401 challenge.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        return client;
    }
}
