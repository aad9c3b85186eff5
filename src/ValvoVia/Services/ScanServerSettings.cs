namespace ValvoVia.Services;

public sealed record ScanSettings(
    int Port,
    string Folder,
    string User,
    string Password,
    bool UseHttps = false)
{
    /// <summary>Canon-compatible HTTP receiver. Kept only as the explicit fallback path.</summary>
    public const int HttpPort = 8080;
    /// <summary>Canon trust-list model allows an HTTPS destination on port 443 only.</summary>
    public const int HttpsPort = 443;
    /// <summary>Backward-compatible constant name for callers that mean the HTTP fallback port.</summary>
    public const int DefaultPort = HttpPort;

    public const string DefaultFolder = @"C:\Scan";
    public const string DefaultUser = "canon";
    /// <summary>
    /// This is the HTTP fallback on 8080, whereas Parse on an empty argument list yields HTTPS on
    /// 443.
    /// </summary>
    public static ScanSettings Default { get; } = new(HttpPort, DefaultFolder, DefaultUser, "");

    public static ScanSettings Parse(string[] args) => Parse(args, out _);
    public static ScanSettings Parse(string[] args, out bool passwordSpecified)
    {
        int? port = null;
        string folder = DefaultFolder, user = DefaultUser, password = "";
        passwordSpecified = false;
        bool? transport = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // The value is consumed even when it is not an integer: "--port abc" skips "abc"
                // and leaves the port unset.
                case "--port" when i + 1 < args.Length && int.TryParse(args[++i], out int p): port = p; break;
                case "--folder" when i + 1 < args.Length: folder = args[++i]; break;
                case "--user" when i + 1 < args.Length: user = args[++i]; break;
                // Set even for an empty value, so an explicit empty password counts as specified.
                case "--password" when i + 1 < args.Length: password = args[++i]; passwordSpecified = true; break;
                case "--https": transport = true; break;
                case "--http": transport = false; break;
                // Unknown arguments are ignored.
            }
        }
        // When --http and --https both appear, the last one wins. With neither, HTTPS is used only
        // if no port was given. For example, no arguments gives HTTPS on 443, "--port 8080" gives
        // HTTP on 8080, and "--https --port 8080" gives HTTPS on 8080.
        bool useHttps = transport ?? port is null; // the secure transport is the default preference.
        return new ScanSettings(port ?? (useHttps ? HttpsPort : HttpPort), folder, user, password, useHttps);
    }
}

    /// <summary>Startup settings together with whether the password was generated.</summary>
    public sealed record StartupScanSettings(ScanSettings Settings, bool PasswordGenerated);
