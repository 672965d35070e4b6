using System.Runtime.InteropServices;
using weldaRo.Core.Abstractions;

namespace weldaRo.Infrastructure.Downloads;

/// <summary>
/// Asks Windows' network list manager what the current connection costs. Other systems, and a
/// Windows that cannot say, count as unmetered, so downloads are never held back by a guess.
/// </summary>
public sealed class NetworkCost : INetworkCost
{
    // NLM_CONNECTION_COST: a fixed or variable plan, or being roaming or over the limit, is billed
    // by the amount of data.
    private const uint Fixed = 0x2;
    private const uint Variable = 0x4;
    private const uint OverDataLimit = 0x10000;
    private const uint Roaming = 0x40000;

    public bool IsMetered
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            object? manager = null;
            try
            {
                manager = new NetworkListManager();
                // No destination address asks for the cost of the machine's current connection.
                ((INetworkCostManager)manager).GetCost(out var cost, IntPtr.Zero);
                return (cost & (Fixed | Variable | OverDataLimit | Roaming)) != 0;
            }
            catch (COMException)
            {
                return false;
            }
            finally
            {
                if (manager is not null) Marshal.ReleaseComObject(manager);
            }
        }
    }

    [ComImport]
    [Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    private sealed class NetworkListManager;

    /// <summary>
    /// netlistmgr.h's INetworkCostManager; GetCost is its first method, so it alone is declared.
    /// </summary>
    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint cost, IntPtr destination);
    }
}
