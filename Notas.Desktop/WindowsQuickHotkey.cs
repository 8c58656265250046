using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Notas.Desktop;

/// <summary>
/// The global quick-note hotkey, Ctrl+Alt+N. On Windows it registers the
/// hotkey on the window's handle (RegisterHotKey) and runs pressed on each WM_HOTKEY; on any other
/// system it is a stand-in that registers nothing (the README says so).
/// </summary>
public sealed partial class WindowsQuickHotkey : IDisposable
{
    private const int Id = 0x4E51;
    private const uint ModAlt = 0x1, ModControl = 0x2, ModNoRepeat = 0x4000, KeyN = 0x4E, WmHotkey = 0x0312;
    private Window? window;
    private readonly IntPtr handle;
    private readonly Win32Properties.CustomWndProcHookCallback? hook;

    public WindowsQuickHotkey(Window window, Action pressed)
    {
        if (!OperatingSystem.IsWindows() || window.TryGetPlatformHandle()?.Handle is not { } handle || handle == IntPtr.Zero) return;
        // Another program holding Ctrl+Alt+N keeps it; the window then works without the hotkey.
        if (!RegisterHotKey(handle, Id, ModControl | ModAlt | ModNoRepeat, KeyN)) return;
        this.window = window;
        this.handle = handle;
        hook = (IntPtr _, uint message, IntPtr wParam, IntPtr _, ref bool handled) =>
        {
            if (message != WmHotkey || wParam != Id) return IntPtr.Zero;
            handled = true;
            pressed();
            return IntPtr.Zero;
        };
        Win32Properties.AddWndProcHookCallback(window, hook);
    }

    public void Dispose()
    {
        if (window is null || hook is null) return;
        Win32Properties.RemoveWndProcHookCallback(window, hook);
        UnregisterHotKey(handle, Id);
        window = null;
    }

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool UnregisterHotKey(IntPtr hWnd, int id);
}
