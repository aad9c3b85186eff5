// Stand-in for a Canon copier: `CopierStandIn --ip 10.77.0.35 --model "iR-ADV C3530" --jobs DIR [--legacy]
// [--admin-user Administrator] [--admin-password 7654321] [--book FILE]`. Runs until stopped.
using System.Net;
using System.Runtime.InteropServices;
using CopierStandIn;

string Option(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

var options = new CopierOptions(
    IPAddress.Parse(Option("--ip", "127.0.0.1")),
    Option("--model", "iR-ADV C3530"),
    Option("--jobs", Path.Combine(Path.GetTempPath(), "copier-jobs")))
{
    AdminUser = Option("--admin-user", "Administrator"),
    AdminPassword = Option("--admin-password", "7654321"),
    Legacy = args.Contains("--legacy"),
    BookFile = Option("--book", "") is { Length: > 0 } book ? book : null,
};
await using var copier = new Copier(options);
await copier.StartAsync();
Console.WriteLine($"Canon copier stand-in {options.Model} on {options.Address} (RAW {options.RawPort}, Remote UI {options.RemoteUiPort}, {(options.Legacy ? "Legacy" : "Standard")})");
var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; done.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; done.TrySetResult(); });
await done.Task;
