/*
 * Reports and applies whether the app starts automatically, optionally minimized.
 */
namespace weldaRo.Core.Abstractions;

public interface IAutostartService
{
    bool IsSupported { get; }
    bool IsEnabled();
    void Apply(bool enabled, bool startMinimized);
}
