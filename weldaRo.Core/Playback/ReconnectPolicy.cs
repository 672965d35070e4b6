namespace weldaRo.Core.Playback;

/// <summary>
/// Runs a reconnect attempt up to the configured number of times, waiting longer after each
/// failure (1, 2, 4, then 8 seconds at most), and rethrows the last failure.
/// </summary>
public sealed class ReconnectPolicy
{
    private static readonly TimeSpan MaximumDelay = TimeSpan.FromSeconds(8);
    private readonly int _attempts;

    public ReconnectPolicy(int attempts)
    {
        _attempts = Math.Max(1, attempts);
    }

    public async Task ExecuteAsync(Func<CancellationToken, Task> attempt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(attempt);
        for (var number = 1; ; number++)
        {
            // Each attempt gets its own token, cancelled when it ends, so work left behind by a
            // failed attempt does not run on beside the next one.
            using var attemptToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                await attempt(attemptToken.Token).ConfigureAwait(false);
                return;
            }
            catch (Exception) when (number < _attempts && !cancellationToken.IsCancellationRequested)
            {
                await attemptToken.CancelAsync().ConfigureAwait(false);
            }

            var delay = TimeSpan.FromSeconds(Math.Pow(2, number - 1));
            await Task.Delay(delay < MaximumDelay ? delay : MaximumDelay, cancellationToken).ConfigureAwait(false);
        }
    }
}
