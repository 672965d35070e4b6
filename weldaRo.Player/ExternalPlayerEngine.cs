/*
 * Runs a user-chosen media player executable as a separate process, pointed at a loopback URL from
 * the playback proxy, and reports "Playing" and "Stopped" through StateChanged. Configure must run
 * before PlayAsync, which first stops any tracked process, then builds the command line and, in
 * embedded mode, either passes a host handle or asks the surface to take over the player's window.
 * StopProcessAsync and the Exited handler share _process and the surface. Most control and query
 * members do nothing or return fixed placeholder values, since the player manages playback itself.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using weldaRo.Core.Abstractions;
using weldaRo.Core.Domain;
using weldaRo.Core.Playback;

namespace weldaRo.Player;

/// <summary>
/// Playback delegate that opens an external media player in a separate process and connects it to
/// weldaRo's loopback proxy. It does not implement player logic or control media itself.
/// </summary>
public sealed class ExternalPlayerEngine : IMediaPlayerEngine, IAsyncDisposable
{
    private readonly ILocalPlaybackProxy _proxy;
    private readonly ILogger<ExternalPlayerEngine> _logger;
    /// <summary>
    /// This is the object exposed as View; it supplies the host handle, embeds or detaches the
    /// player window, and shows status text.
    /// </summary>
    private readonly ExternalPlayerSurface _surface = new();
    private Process? _process;
    private string? _executablePath;
    /// <summary>
    /// The template's placeholders are filled in by ExternalPlayerCommand.Expand, so by default the
    /// player gets only the proxy URL.
    /// </summary>
    private string _arguments = "{url}";
    private ExternalPlayerMode _mode;
    private bool _disposed;

    public int Volume { get; set; } = 80;

    public ExternalPlayerEngine(ILocalPlaybackProxy proxy, ILogger<ExternalPlayerEngine> logger)
    {
        _proxy = proxy;
        _logger = logger;
    }

    public object View => _surface;
    /// <summary>
    /// False when no process is tracked, and also once a tracked process has exited but not yet
    /// been cleaned up.
    /// </summary>
    public bool IsPlaying => _process is { HasExited: false };
    public event EventHandler<PlayerStateChangedEventArgs>? StateChanged;

    public void Configure(string? executablePath, string? arguments, ExternalPlayerMode mode)
    {
        // Strips whitespace and then quotes, so a path pasted as "C:\Tools\player.exe" with its
        // quotes becomes a bare path that File.Exists accepts.
        _executablePath = executablePath?.Trim().Trim('"');
        _arguments = string.IsNullOrWhiteSpace(arguments) ? "{url}" : arguments;
        _mode = mode;
        _surface.SetEmbedded(mode == ExternalPlayerMode.Embedded);
    }

    public async Task PlayAsync(Uri source, bool isLive, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The check runs before anything is stopped, so a bad configuration throws and leaves any
        // current player running.
        if (string.IsNullOrWhiteSpace(_executablePath) || !File.Exists(_executablePath))
        {
            throw new InvalidOperationException("Choose an installed external media player in Settings before using this engine.");
        }

        // Stopping first raises "Stopped" for the old process before the new one reports
        // "Playing".
        await StopProcessAsync(cancellationToken).ConfigureAwait(false);
        var localSource = await _proxy.CreatePlaybackUriAsync(source, isLive, cancellationToken).ConfigureAwait(false);
        // The handle is only requested in embedded mode; otherwise Expand receives IntPtr.Zero.
        var hostHandle = _mode == ExternalPlayerMode.Embedded
            ? await _surface.GetHostHandleAsync(cancellationToken).ConfigureAwait(false)
            : IntPtr.Zero;
        var startInfo = new ProcessStartInfo
        {
            FileName = _executablePath,
            Arguments = ExternalPlayerCommand.Expand(_arguments, localSource, hostHandle),
            WorkingDirectory = Path.GetDirectoryName(_executablePath) ?? AppContext.BaseDirectory,
            UseShellExecute = false
        };
        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The configured external media player could not be launched.");
        // EnableRaisingEvents must be set, or Exited never fires when the player closes itself.
        _process = process;
        process.EnableRaisingEvents = true;
        process.Exited += ProcessExited;

        // When the arguments pass the host handle, the player attaches itself; otherwise its window is embedded.
        if (_mode == ExternalPlayerMode.Embedded)
        {
            // The match ignores case, so "{HOST}" in the template also counts as native
            // integration.
            var nativeHostIntegration = _arguments.Contains("{host}", StringComparison.OrdinalIgnoreCase);
            var embedded = nativeHostIntegration
                || await _surface.EmbedAsync(process, cancellationToken).ConfigureAwait(false);
            if (!embedded)
            {
                // The surface returns to its non-embedded layout and tells the user where playback
                // went.
                _surface.SetEmbedded(false);
                _surface.ShowMessage("The selected player did not allow its window to be embedded. Playback is open in the player's own window.");
                _logger.LogWarning("External player {ExternalPlayer} did not expose an embeddable main window; using its own window", _executablePath);
            }
        }
        else
        {
            // For "C:\Tools\player.exe" the message names "player".
            _surface.ShowMessage($"Playback is open in {Path.GetFileNameWithoutExtension(_executablePath)}.");
        }
        // "Playing" is raised even when embedding failed, because the process is running either
        // way.
        OnState("Playing");
    }

    public Task PauseAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken = default) => StopProcessAsync(cancellationToken);
    public Task SetAudioTrackAsync(int trackId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetSubtitleTrackAsync(int trackId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetAspectRatioAsync(string? ratio, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task SetAspectModeAsync(AspectMode mode, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PlayerTrackOption>>(Array.Empty<PlayerTrackOption>());
    public Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<PlayerTrackOption>>(new[] { new PlayerTrackOption(-1, "Managed in external player", null) });
    public Task SetSubtitleAppearanceAsync(SubtitleAppearance appearance, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task<PlaybackBitstreamInfo?> GetBitstreamInfoAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<PlaybackBitstreamInfo?>(new PlaybackBitstreamInfo("External player", "Unknown", "Unknown", "Unknown", "Unknown", "Unknown", "weldaRo local stream bridge", "Unknown"));
    public Task<PlaybackProgress?> GetProgressAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<PlaybackProgress?>(new PlaybackProgress(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero));
    public Task SeekAsync(double normalizedPosition, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public async ValueTask DisposeAsync()
    {
        // Repeat calls return at once, so the process and surface are released only once.
        if (_disposed)
        {
            return;
        }

        // The flag is set before stopping, so a PlayAsync that starts meanwhile throws instead of
        // launching a new player.
        _disposed = true;
        await StopProcessAsync(CancellationToken.None).ConfigureAwait(false);
        _surface.Dispose();
    }

    private async Task StopProcessAsync(CancellationToken cancellationToken)
    {
        // The atomic swap lets only one concurrent caller take the process; the others see null
        // and return without raising "Stopped".
        var process = Interlocked.Exchange(ref _process, null);
        // Detaching happens even when no process is tracked.
        _surface.Detach();
        if (process is null)
        {
            return;
        }

        // Unsubscribing first keeps ProcessExited from raising a second "Stopped" for this
        // shutdown.
        process.Exited -= ProcessExited;
        try
        {
            if (!process.HasExited)
            {
                // A polite close request comes first, and the player gets two seconds or less, if
                // the caller cancels sooner, to exit.
                process.CloseMainWindow();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                try
                {
                    await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Kills the whole tree because some players hand playback to child processes
                    // that would otherwise outlive the stop. A caller's cancellation ends the wait
                    // the same way, so the player is never left running untracked.
                    process.Kill(entireProcessTree: true);
                    // This wait is not cancellable, so the process is gone before Dispose runs.
                    await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                }
            }
        }
        catch (InvalidOperationException)
        {
            // The process exited between the state check and cleanup; nothing to release.
        }
        finally
        {
            process.Dispose();
        }
        OnState("Stopped");
    }

    private void ProcessExited(object? sender, EventArgs eventArgs)
    {
        // _process is not cleared here, so the next StopAsync or PlayAsync still disposes it and
        // raises "Stopped" again.
        _surface.Detach();
        OnState("Stopped");
    }

    private void OnState(string state, string? error = null)
    {
        _logger.LogInformation("External player state {State}", state);
        // When reached from ProcessExited, this runs on a thread-pool thread, so subscribers may
        // not be on the UI thread.
        StateChanged?.Invoke(this, new PlayerStateChangedEventArgs(state, error));
    }
}
