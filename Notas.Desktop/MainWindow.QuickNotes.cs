using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Notas.Desktop;

/// <summary>Quick notes, the tray icon, the global hotkey and the screenshot run.</summary>
public partial class MainWindow
{
    // Starts the screenshot run once the window is open and loaded; the run stops it, so it fires once.
    private readonly DispatcherTimer captureTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly bool exitAfterCapture;
    private readonly string captureDirectory;

    private void WireQuickNotes()
    {
        captureTimer.Tick += (_, _) => RunLandingCapture();
        // The tray icon and the hotkey need the shown window (the hotkey takes its handle).
        Opened += async (_, _) =>
        {
            desktopReady = true;
            ApplyTray();
            ApplyGlobalHotkey();
            if (captureDirectory.Length == 0) return;
            await Starting;
            captureTimer.Start();
        };
        Closed += (_, _) =>
        {
            tray?.Dispose();
            tray = null;
            globalHotkey?.Dispose();
            globalHotkey = null;
        };
    }

    /// <summary>Opens a quick-note window on the library; each save refreshes the list.</summary>
    private void OpenQuickNote()
    {
        if (windowClosed || closingPending) return;
        // An owned window stays hidden while its owner is minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        var quick = new QuickNoteWindow(vm.Store) { RequestedThemeVariant = ActualThemeVariant };
        quick.Model.Saved += async () => await Guard(vm.RefreshAsync);
        quick.Show(this);
        quick.Activate();
    }

    /// <summary>Brings the window to the front, from the tray.</summary>
    private void ShowWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Renders the window, once its size and layout have settled, to captureDirectory/name.png at scale
    /// (2 for the "-2x" pictures).
    /// </summary>
    private async Task Capture(string name, double scale = 1)
    {
        // A new size reaches the window through the platform; it gets a second at most.
        for (var i = 0; i < 50 && WindowState == WindowState.Normal && (Math.Abs(ClientSize.Width - Width) > 1 || Math.Abs(ClientSize.Height - Height) > 1); i++)
            await Task.Delay(20);
        UpdateLayoutMode();
        UpdateLayout();
        await Task.Delay(60);
        var size = Bounds.Size;
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale)), new Vector(96 * scale, 96 * scale));
        bitmap.Render(this);
        bitmap.Save(Path.Combine(captureDirectory, name + ".png"));
    }

    /// <summary>Shows or removes the tray icon as preferences.TrayEnabled says.</summary>
    private void ApplyTray()
    {
        if (!desktopReady || windowClosed) return;
        if (!preferences.TrayEnabled)
        {
            tray?.Dispose();
            tray = null;
            return;
        }
        if (tray is not null) return;
        NativeMenuItem Item(string header, Action run)
        {
            var item = new NativeMenuItem(header);
            item.Click += (_, _) => run();
            return item;
        }
        var menu = new NativeMenu();
        menu.Add(Item("Abrir Notas", ShowWindow));
        menu.Add(Item("Nova nota rápida", OpenQuickNote));
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item("Sair", Close));
        tray = new TrayIcon { Icon = TrayImage(), ToolTipText = "Notas", Menu = menu };
        tray.Clicked += (_, _) => ShowWindow();
    }

    /// <summary>The tray's picture: the notebook glyph, white on the accent colour.</summary>
    private WindowIcon TrayImage()
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(32, 32));
        using (var context = bitmap.CreateDrawingContext())
        {
            context.DrawRectangle(Brush("Accent"), null, new RoundedRect(new Rect(0, 0, 32, 32), 7));
            var glyph = new FormattedText("\uE59B", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface((FontFamily)this.FindResource("Font.Icons")!), 20, Brushes.White);
            context.DrawText(glyph, new Point((32 - glyph.Width) / 2, (32 - glyph.Height) / 2));
        }
        return new WindowIcon(bitmap);
    }

    /// <summary>Registers or drops the global quick-note hotkey as preferences.GlobalQuickNoteHotkey says.</summary>
    private void ApplyGlobalHotkey()
    {
        if (!desktopReady || windowClosed) return;
        if (!preferences.GlobalQuickNoteHotkey)
        {
            globalHotkey?.Dispose();
            globalHotkey = null;
        }
        else globalHotkey ??= new WindowsQuickHotkey(this, OpenQuickNote);
    }
}
