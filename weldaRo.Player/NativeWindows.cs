using System.ComponentModel;
using System.Runtime.InteropServices;

namespace weldaRo.Player;

/// <summary>
/// The user32 calls behind the player surfaces: a black child window of their own, and the adoption
/// of an external player's window into it.
/// </summary>
internal static class NativeWindows
{
    private const string ClassName = "weldaRoPlayerSurface";
    private const int StyleIndex = -16;
    private const int Child = 0x40000000, Popup = unchecked((int)0x80000000), Visible = 0x10000000;
    private const int ClipChildren = 0x02000000, ClipSiblings = 0x04000000, Caption = 0x00C00000, ThickFrame = 0x00040000;
    private const int BlackBrush = 4;
    // Registered on first use; a class registration lasts as long as the process.
    private static readonly Lazy<ushort> WindowClass = new(RegisterWindowClass);

    /// <summary>A black child window; the owning HwndHost positions and sizes it.</summary>
    public static nint CreateBlackChild(nint parent)
    {
        _ = WindowClass.Value;
        var window = CreateWindowExW(0, ClassName, string.Empty, Child | Visible | ClipChildren | ClipSiblings, 0, 0, 0, 0, parent, 0, GetModuleHandleW(null), 0);
        return window != 0 ? window : throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Makes another process's top-level window a captionless, frameless child of the host that
    /// fills it; returns the style to restore, or null when the window could not be adopted.
    /// </summary>
    public static int? Adopt(nint window, nint host)
    {
        var original = GetWindowLongW(window, StyleIndex);
        // WS_CHILD is set before SetParent, as Windows requires; a popup cannot also be a child.
        SetWindowLongW(window, StyleIndex, (original & ~(Caption | ThickFrame | Popup)) | Child);
        SetParent(window, host);
        if (GetParent(window) != host)
        {
            SetWindowLongW(window, StyleIndex, original);
            return null;
        }
        GetClientRect(host, out var area);
        MoveWindow(window, 0, 0, area.Right, area.Bottom, true);
        return original;
    }

    /// <summary>Gives an adopted window back its own frame; a window already gone is skipped.</summary>
    public static void Release(nint window, int originalStyle)
    {
        if (!IsWindow(window)) return;
        SetParent(window, 0);
        SetWindowLongW(window, StyleIndex, originalStyle);
    }

    public static void Reparent(nint window, nint parent) => SetParent(window, parent);

    public static void Resize(nint window, int width, int height) => MoveWindow(window, 0, 0, width, height, true);

    public static void Destroy(nint window) => DestroyWindow(window);

    private static ushort RegisterWindowClass()
    {
        var windowClass = new WindowClassEx
        {
            Size = Marshal.SizeOf<WindowClassEx>(),
            // The class adds nothing to the default procedure; HwndHost subclasses each window.
            WindowProcedure = NativeLibrary.GetExport(NativeLibrary.Load("user32.dll"), "DefWindowProcW"),
            Instance = GetModuleHandleW(null),
            Background = GetStockObject(BlackBrush),
            ClassName = ClassName
        };
        var atom = RegisterClassExW(ref windowClass);
        return atom != 0 ? atom : throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WindowClassEx
    {
        public int Size, Style;
        public nint WindowProcedure;
        public int ClassExtra, WindowExtra;
        public nint Instance, Icon, Cursor, Background;
        public string? MenuName, ClassName;
        public nint SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassExW(ref WindowClassEx windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowExW(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, nint parent, nint menu, nint instance, nint parameter);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint window);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint window);
    [DllImport("user32.dll")] private static extern nint SetParent(nint child, nint newParent);
    [DllImport("user32.dll")] private static extern nint GetParent(nint window);
    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint window, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLongW(nint window, int index, int value);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32.dll")] private static extern bool MoveWindow(nint window, int x, int y, int width, int height, bool repaint);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandleW(string? moduleName);
    [DllImport("gdi32.dll")] private static extern nint GetStockObject(int objectIndex);
}
