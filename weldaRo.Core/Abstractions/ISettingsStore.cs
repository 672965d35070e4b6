/*
 * Contract to load and save the whole AppSettings object asynchronously.
 */
using weldaRo.Core.Domain;

namespace weldaRo.Core.Abstractions;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
