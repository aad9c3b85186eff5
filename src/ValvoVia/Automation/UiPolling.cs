namespace ValvoVia.Automation;

public static class UiPolling
{
    /// <summary>Polls the provided probe until it returns a non-negative integer or timeout occurs.</summary>
    public static async Task<int> WaitAsync(
        Func<Task<int>> probe,
        TimeSpan timeout,
        TimeSpan interval,
        CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            try
            {
                var result = await probe();
                // Any negative result means "not yet"; 0 is a valid found result.
                if (result >= 0) return result;
            }
            catch (CanonAutomationException)
            {
                // If the probe throws a known automation exception, treat it as a non-found state and continue polling
            }

            // The deadline is checked after the probe, so the probe always runs at least once even
            // with a zero timeout. Exceptions other than CanonAutomationException propagate.
            if (DateTime.UtcNow >= deadline) return -1;

            await Task.Delay(interval, ct);
        }
    }
}
