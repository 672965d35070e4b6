/*
 * Whether an external player opens in its own window or embedded.
 */
namespace weldaRo.Core.Domain;

public enum ExternalPlayerMode
{
    ExternalWindow = 0,
    Embedded = 1
}
