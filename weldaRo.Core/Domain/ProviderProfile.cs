using System;

namespace weldaRo.Core.Domain;

/// <summary>
/// Represents the metadata required to establish a provider connection.
/// </summary>
public sealed record ProviderProfile(
    Guid Id,
    string Name,
    ProviderKind Kind,
    Uri Endpoint,
    string? EpgUrl = null,
    string? UserAgent = null,
    bool IsActive = false,
    DateTimeOffset? LastRefreshUtc = null);

/// <summary>
/// Represents connection credentials for a provider.
/// </summary>
public sealed record ProviderCredentials(
    string? Username = null,
    string? Password = null,
    string? PortalMac = null,
    string? SerialNumber = null,
    string? DeviceId = null,
    string? DeviceId2 = null,
    string? Signature = null);
