using System;
using System.Collections.Generic;

namespace weldaRo.Core.Domain;

/// <summary>
/// Represents a stored playlist entry.
/// </summary>
public sealed record PlaylistRecord(
    Guid Id,
    string Name,
    ProviderKind Kind,
    Uri Endpoint,
    bool IsLocal,
    bool IsActive,
    bool HideSmartCategories,
    int SortOrder,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    bool IsLocked = false,
    string? PortalId = null);

/// <summary>
/// Represents the result of a playlist management action.
/// </summary>
public sealed record ManagePlaylistResult(
    bool Success,
    int StatusCode,
    bool Locked,
    string? Message,
    IReadOnlyList<PortalPlaylist>? Playlists = null);
