// Stand-in for a Canon copier: `CopierStandIn --ip 10.77.0.35 --model "iR-ADV C3530" --jobs DIR`. Runs until stopped.
using System.Net;
using CopierStandIn;

string Option(string name, string fallback) =>
    Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

var options = new CopierOptions(
    IPAddress.Parse(Option("--ip", "127.0.0.1")),
    Option("--model", "iR-ADV C3530"),
    Option("--jobs", Path.Combine(Path.GetTempPath(), "copier-jobs")));
await using var copier = new Copier(options);
await copier.StartAsync();
Console.WriteLine($"Canon copier stand-in {options.Model} on {options.Address} (RAW {options.RawPort}, Remote UI {options.RemoteUiPort})");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.TrySetResult();
await done.Task;
