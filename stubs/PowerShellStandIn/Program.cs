// Stand-in for Windows PowerShell with the PrintManagement module: Windows print management is a host service that
// Wine does not have. Put at C:\windows\system32\WindowsPowerShell\v1.0\powershell.exe in the Wine prefix, it reads
// the script passed with -EncodedCommand (or -Command), answers the PrintManagement commands that ValvoVia sends
// (Get-Printer / Get-PrinterPort / Get-PrinterDriver as JSON lines, Add-PrinterDriver, Add-PrinterPort, Add-Printer,
// Remove-PrinterPort) and keeps printers, ports and drivers in print-state.json beside itself. It starts with the
// driver 'Canon Generic Plus UFR II' for 'Windows x64'. Import-Certificate adds a certificate to a Windows store (the
// run script trusts the upload stand-in with it). Anything else it does not know fails with exit code 1.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

var statePath = Path.Combine(AppContext.BaseDirectory, "print-state.json");
var state = File.Exists(statePath)
    ? JsonNode.Parse(File.ReadAllText(statePath))!.AsObject()
    : new JsonObject
    {
        ["printers"] = new JsonArray(),
        ["ports"] = new JsonArray(),
        ["drivers"] = new JsonArray(new JsonObject { ["Name"] = "Canon Generic Plus UFR II", ["Environment"] = "Windows x64" }),
    };
JsonArray Printers() => state["printers"]!.AsArray();
JsonArray Ports() => state["ports"]!.AsArray();
JsonArray Drivers() => state["drivers"]!.AsArray();
JsonNode? Find(JsonArray list, string name) =>
    list.FirstOrDefault(item => string.Equals((string?)item!["Name"], name, StringComparison.OrdinalIgnoreCase));

var encoded = Array.IndexOf(args, "-EncodedCommand");
var plain = Array.IndexOf(args, "-Command");
var script = encoded >= 0 && encoded + 1 < args.Length
    ? Encoding.Unicode.GetString(Convert.FromBase64String(args[encoded + 1]))
    : plain >= 0 ? string.Join(' ', args.Skip(plain + 1)) : Console.In.ReadToEnd();

var output = new StringBuilder();
try
{
    foreach (var raw in script.Split('\n'))
    {
        var line = raw.Trim();
        if (line.Length == 0 || line.StartsWith("$ErrorActionPreference") || line.StartsWith("[Console]::")
            || line == "Import-Module PrintManagement" || line.StartsWith("$printers") || line.StartsWith("$ports")
            || line.StartsWith("$drivers"))
        {
            continue;
        }

        var parts = line.Split(' ', 2);
        var command = parts[0];
        var options = Parameters(parts.Length > 1 ? parts[1] : "");
        switch (command)
        {
            case "'P:'": output.AppendLine("P:" + Printers().ToJsonString()); break;
            case "'T:'": output.AppendLine("T:" + Ports().ToJsonString()); break;
            case "'D:'": output.AppendLine("D:" + Drivers().ToJsonString()); break;
            case "Add-PrinterDriver":
                if (Find(Drivers(), options["Name"]) is null)
                    Drivers().Add(new JsonObject { ["Name"] = options["Name"], ["Environment"] = "Windows x64" });
                break;
            case "Add-PrinterPort":
                if (Find(Ports(), options["Name"]) is not null) throw new InvalidOperationException($"The port {options["Name"]} already exists.");
                Ports().Add(new JsonObject
                {
                    ["Name"] = options["Name"], ["Host"] = options["PrinterHostAddress"],
                    ["PortNumber"] = int.Parse(options["PortNumber"]), ["Protocol"] = 1,
                });
                break;
            case "Add-Printer":
                if (Find(Printers(), options["Name"]) is not null) throw new InvalidOperationException($"The printer {options["Name"]} already exists.");
                if (Find(Drivers(), options["DriverName"]) is null) throw new InvalidOperationException($"The driver {options["DriverName"]} is not installed.");
                if (Find(Ports(), options["PortName"]) is null) throw new InvalidOperationException($"The port {options["PortName"]} does not exist.");
                Printers().Add(new JsonObject { ["Name"] = options["Name"], ["DriverName"] = options["DriverName"], ["PortName"] = options["PortName"] });
                break;
            case "Remove-PrinterPort":
                var port = Find(Ports(), options["Name"]) ?? throw new InvalidOperationException($"The port {options["Name"]} does not exist.");
                if (Printers().Any(p => string.Equals((string?)p!["PortName"], options["Name"], StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException($"The port {options["Name"]} is in use.");
                Ports().Remove(port);
                break;
            case "Import-Certificate":
                // Used only by the run script, to make the Wine prefix trust the upload stand-in's certificate.
                using (var store = new X509Store(StoreName.Root, options["CertStoreLocation"].Contains("LocalMachine") ? StoreLocation.LocalMachine : StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    var certificate = X509CertificateLoader.LoadCertificateFromFile(options["FilePath"]);
                    store.Add(certificate);
                    output.AppendLine(certificate.Thumbprint);
                }
                break;
            default:
                throw new NotSupportedException("The PowerShell stand-in does not know: " + line);
        }
    }
}
catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or KeyNotFoundException or FormatException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

File.WriteAllText(statePath, state.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
Console.Out.Write(output.ToString());
return 0;

// -Name 'value' / -PortNumber 9100: single-quoted literals with '' as an escaped quote, or bare words.
static Dictionary<string, string> Parameters(string line) =>
    Regex.Matches(line, @"-(\w+)\s+(?:'((?:[^']|'')*)'|(\S+))")
        .ToDictionary(m => m.Groups[1].Value,
            m => m.Groups[2].Success ? m.Groups[2].Value.Replace("''", "'") : m.Groups[3].Value,
            StringComparer.OrdinalIgnoreCase);
