/*
 * Times named steps and keeps a running total since construction. MeasureAsync sets CurrentStep,
 * runs the action, records the duration as success or failure, and rethrows any exception. Record
 * appends to the step list and writes a log line.
 */
using System.Diagnostics;

namespace ValvoVia.Automation;

/// <summary>Tracks elapsed time for each registration step.</summary>
public sealed class PerfTracker
{
    private readonly Action<string> _log;
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private readonly List<(string Step, long Ms, bool Ok)> _steps = [];

    public PerfTracker(Action<string> log) => _log = log;

    public string? CurrentStep { get; private set; }

    public IReadOnlyList<(string Step, long Ms, bool Ok)> Steps => _steps;
    public long TotalMs => _total.ElapsedMilliseconds;

    public async Task MeasureAsync(string step, Func<Task> action)
    {
        // Wraps the void action as a Task<bool> so both overloads share one timing path.
        await MeasureAsync(step, async () => { await action(); return true; });
    }

    public async Task<T> MeasureAsync<T>(string step, Func<Task<T>> action)
    {
        CurrentStep = step;
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await action();
            Record(step, sw.ElapsedMilliseconds, ok: true);
            return result;
        }
        catch
        {
            Record(step, sw.ElapsedMilliseconds, ok: false);
            throw;
        }
    }

    public void Record(string step, long ms, bool ok = true)
    {
        _steps.Add((step, ms, ok));
        // Success clears CurrentStep only while it still names this step. Failure sets it, so the
        // failed step stays readable after the exception propagates.
        if (ok && CurrentStep == step)
        {
            CurrentStep = null;
        }
        else if (!ok)
        {
            CurrentStep = step;
        }
        _log(ok ? $"[PERF] {step} {ms}ms" : $"[PERF] {step} 실패 ({ms}ms)");
    }

    public void LogTotal(string label) => _log($"[PERF] {label} {TotalMs}ms");
}
