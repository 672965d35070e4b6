namespace weldaRo.Core.Abstractions;

/// <summary>
/// Whether the current connection is billed by the amount of data, so downloads can wait.
/// </summary>
public interface INetworkCost
{
    bool IsMetered { get; }
}
