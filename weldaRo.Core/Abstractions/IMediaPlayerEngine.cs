/*
 * Player abstraction exposed through a View object. PlayAsync starts a live or on-demand source.
 * The other calls pause, stop, seek, switch audio and subtitle tracks, set aspect and subtitle
 * style, and read track lists, bitstream info and progress. State changes arrive through
 * StateChanged as a state string plus an optional error. Volume is a plain int whose range the
 * interface leaves open.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

/// <summary>
/// State is free text, and Error is null unless the sender supplies one.
/// </summary>
public sealed record PlayerStateChangedEventArgs(string State, string? Error = null);

public interface IMediaPlayerEngine : IAsyncDisposable {
	object View { get; }
	bool IsPlaying { get; }
	int Volume { get; set; }

	event EventHandler<PlayerStateChangedEventArgs>? StateChanged;

	Task PlayAsync(Uri source, bool isLive, CancellationToken cancellationToken = default);
	Task PauseAsync(CancellationToken cancellationToken = default);
	Task StopAsync(CancellationToken cancellationToken = default);
	Task SetAudioTrackAsync(int trackId, CancellationToken cancellationToken = default);
	Task SetSubtitleTrackAsync(int trackId, CancellationToken cancellationToken = default);
	Task SetAspectRatioAsync(string ratio, CancellationToken cancellationToken = default);
	Task SetAspectModeAsync(AspectMode mode, CancellationToken cancellationToken = default);
	Task<IReadOnlyList<PlayerTrackOption>> GetAudioTracksAsync(CancellationToken cancellationToken = default);
	Task<IReadOnlyList<PlayerTrackOption>> GetSubtitleTracksAsync(CancellationToken cancellationToken = default);
	Task SetSubtitleAppearanceAsync(SubtitleAppearance appearance, CancellationToken cancellationToken = default);
	Task<PlaybackBitstreamInfo> GetBitstreamInfoAsync(CancellationToken cancellationToken = default);
	Task<PlaybackProgress> GetProgressAsync(CancellationToken cancellationToken = default);
	/// <summary>
	/// The position is normalized, so callers pass a fraction of the media, not a time.
	/// </summary>
	Task SeekAsync(double normalizedPosition, CancellationToken cancellationToken = default);
}
