using Microsoft.Win32;
using weldaRo.Core.Abstractions;

namespace weldaRo.Infrastructure.Settings;

/// <summary>
/// Starts weldaRo at sign-in through the current user's Run key; other platforms have no such
/// registration, so IsSupported is false there and the other members do nothing.
/// </summary>
public sealed class AutostartService : IAutostartService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "weldaRo";
    private const string MinimizedSwitch = "--minimized";

    public bool IsSupported => OperatingSystem.IsWindows();

    public bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue(ValueName) is string command && !string.IsNullOrWhiteSpace(command);
    }

    public void Apply(bool enabled, bool startMinimized)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }
        var command = $"\"{Environment.ProcessPath}\"" + (startMinimized ? " " + MinimizedSwitch : string.Empty);
        key.SetValue(ValueName, command);
    }
}
