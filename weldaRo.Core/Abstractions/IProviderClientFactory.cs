namespace weldaRo.Core.Abstractions;

/// <summary>
/// Returns the provider client that serves a given ProviderKind.
/// </summary>
public interface IProviderClientFactory
{
    IProviderClient Get(Domain.ProviderKind kind);
}
