/*
 * Downloads media items into DownloadsFolder, keyed by string. Active lists running downloads and
 * Changed reports each item. Finished files can be listed, checked or deleted by key. A start can
 * return null, and LastRefusal holds text that may explain it.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface IDownloadService {
	event EventHandler<DownloadItem>? Changed;

	IReadOnlyList<DownloadItem> Active { get; }
	string DownloadsFolder { get; }

	Task<DownloadItem?> StartAsync(MediaItem item, Uri? source, CancellationToken cancellationToken = default);

	void Cancel(string key);

	Task<IReadOnlyList<DownloadedFile>> ListAsync(CancellationToken cancellationToken = default);

	Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);

	bool IsDownloading(string key);

	Task <bool> IsDownloadedAsync(string key, CancellationToken cancellationToken = default);

	string? LastRefusal { get; }
}
