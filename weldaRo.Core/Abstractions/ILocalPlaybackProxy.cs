/*
 * Turns an upstream stream URI into a local playback URI, with an optional playback mode, and is
 * disposed asynchronously.
 */
namespace weldaRo.Core.Abstractions;

public interface ILocalPlaybackProxy : IAsyncDisposable
{
	Task<Uri> CreatePlaybackUriAsync(
		Uri upstream,
		bool isLive,
		CancellationToken cancellationToken = default);

	Task<Uri> CreatePlaybackUriAsync(
		Uri upstream,
		bool isLive,
		PlaybackMode mode,
		CancellationToken cancellationToken = default);
}
