/*
 * Portal reachability states; implicit numbering makes Checking zero, the default.
 */
namespace weldaRo.Core.Domain;

public enum PortalHealth
{
    Checking,
    Online,
    Offline
}
