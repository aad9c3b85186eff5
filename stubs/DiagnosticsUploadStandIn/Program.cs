// Stand-in for the diagnostics upload server:
// `DiagnosticsUploadStandIn --url https://10.77.0.50:443/copier/api_canon_diagnostics.php --key-id cpk1 --key BASE64
//  --store DIR [--cert-dir DIR]`. With --cert-dir it serves HTTPS with a self-signed certificate for the URL's address,
// made on first start (server.pfx) and exported as server.cer for the client to trust. Runs until stopped.
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DiagnosticsUploadStandIn;

string Option(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

var url = Option("--url", "http://127.0.0.1:8090/copier/api_canon_diagnostics.php");
var certDir = Option("--cert-dir", "");
X509Certificate2? certificate = null;
if (certDir.Length > 0)
{
    Directory.CreateDirectory(certDir);
    var pfx = Path.Combine(certDir, "server.pfx");
    if (!File.Exists(pfx))
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={new Uri(url).Host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Parse(new Uri(url).Host));
        san.AddDnsName(new Uri(url).Host); // Wine's name check reads only DNS names
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
        File.WriteAllBytes(Path.Combine(certDir, "server.cer"), made.Export(X509ContentType.Cert));
    }
    certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

await using var server = new UploadServer(new UploadServerOptions(url, Option("--key-id", "cpk1"),
    Convert.FromBase64String(Option("--key", "")), Option("--store", Path.Combine(Path.GetTempPath(), "diagnostics-uploads")), certificate));
await server.StartAsync();
Console.WriteLine("Diagnostics upload stand-in on " + url);
var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; done.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; done.TrySetResult(); });
await done.Task;
