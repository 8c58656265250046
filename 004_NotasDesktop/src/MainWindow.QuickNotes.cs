using Avalonia.Threading;

namespace Notas.Desktop;

/// <summary>Quick notes, the tray icon, the global hotkey and the screenshot run (issue #12).</summary>
public partial class MainWindow
{
    private readonly DispatcherTimer timer = new(); // pending #12
    private readonly bool exitAfterCapture;
    private readonly string directory;

    private void WireQuickNotes()
    {
        // pending #12: tray icon, global hotkey, and RunLandingCapture once the window has opened
    }

    private Task Capture(string name, double scale = 1) => Task.CompletedTask; // pending #12

    /// <summary>Shows or removes the tray icon as preferences.TrayEnabled says.</summary>
    private void ApplyTray()
    {
        // pending #12
    }

    /// <summary>Registers or drops the global quick-note hotkey as preferences.GlobalQuickNoteHotkey says.</summary>
    private void ApplyGlobalHotkey()
    {
        // pending #12
    }
}
