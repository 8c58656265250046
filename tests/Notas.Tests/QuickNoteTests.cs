/*
 * Covers quick notes: writing one opened from the command palette, the main window refusing to
 * close while a quick note can't be saved, and the screenshot capture run. Palette and quick-note
 * windows are found among the main window's OwnedWindows. They are driven with headless text and
 * key input, and waits poll with DesktopHarness.Until.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Notas.Desktop;
using Notas.Desktop.Controls;
using Notas.Infrastructure;
using Xunit;

namespace Notas.Tests;

public class QuickNoteTests
{
    [AvaloniaFact]
    public async Task AQuickNoteFromThePaletteIsSavedAsItIsWrittenAndFlushedOnClose()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        CommandPaletteWindow? palette = null;
        // The lambda assigns palette as a side effect. It succeeds once exactly one palette exists
        // and its Query box has focus.
        await DesktopHarness.Until(() => (palette = window.OwnedWindows.OfType<CommandPaletteWindow>().SingleOrDefault()) is { Query.IsFocused: true });
        palette!.KeyTextInput("nota rápida");
        palette.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        QuickNoteWindow? quick = null;
        // Typing waits for IsReady so the text isn't lost before the window is set up.
        await DesktopHarness.Until(() => (quick = window.OwnedWindows.OfType<QuickNoteWindow>().SingleOrDefault()) is { IsReady: true });
        quick!.KeyTextInput("Comprar pão");
        // The first pause in typing creates the note, and the main list shows it.
        await DesktopHarness.Until(() => app.Model.Notes.Any(x => x.Markdown == "Comprar pão"));
        Assert.Equal("Salvo na biblioteca", quick.Model.SaveStatus);
        // The second part is typed without waiting for a save. CloseForOwnerAsync must flush it,
        // return true and leave no owned windows.
        quick.KeyTextInput(" e leite");
        Assert.True(await quick.CloseForOwnerAsync());
        Assert.Empty(window.OwnedWindows);
        var saved = Assert.Single(await app.Model.Store.GetNotesAsync(), x => x.Markdown.StartsWith("Comprar"));
        Assert.Equal("Comprar pão e leite", saved.Markdown);
    }

    [AvaloniaFact]
    public async Task TheMainWindowClosesOnlyOnceItsQuickNotesAreSaved()
    {
        await using var app = await DesktopHarness.OpenAsync();
        var window = app.Window;
        // The library folder is missing, so the database can't be opened.
        var store = new SqliteNoteStore(Path.Combine(app.Root, "ausente"), true);
        var quick = new QuickNoteWindow(store);
        quick.Show(window);
        await DesktopHarness.Until(() => quick.IsReady);
        quick.KeyTextInput("Ideia");
        // Closing the main window tries to save the quick note. When the save fails, both windows
        // stay open.
        window.Close();
        await DesktopHarness.Until(() => quick.Model.Error.StartsWith("Não foi possível salvar"));
        // The short delay shows that the close stays cancelled rather than finishing late.
        await Task.Delay(100);
        Assert.True(window.IsVisible);
        Assert.True(quick.IsVisible);
        // Once the text can be saved, the main window saves the quick note and both close.
        await store.InitializeAsync();
        // The second Close retries the same store after InitializeAsync.
        window.Close();
        await DesktopHarness.Until(() => !window.IsVisible && !quick.IsVisible);
        Assert.Equal("Ideia", Assert.Single(await store.GetNotesAsync()).Markdown);
    }

    [AvaloniaFact]
    public async Task TheCaptureRunWritesItsPicturesAndTheChromeReportThenCloses()
    {
        // A unique temporary root keeps runs apart, and the finally block deletes it recursively.
        var root = Path.Combine(Path.GetTempPath(), "notas-test-" + Guid.NewGuid().ToString("N"));
        var pictures = Path.Combine(root, "capturas");
        Directory.CreateDirectory(pictures);
        try
        {
            // Opens the app in capture mode with a pictures folder. The window closes itself when
            // finished, which completes closed within 90 seconds.
            var window = await App.OpenAsync(Path.Combine(root, "biblioteca"), new SettingsStore(root), true, pictures);
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task.WaitAsync(TimeSpan.FromSeconds(90));
            // Exact file count, then pixel sizes: 1280×800 normal, 2560×1600 for the 2x file, and
            // 800×640 for the narrow editor.
            Assert.Equal(24, Directory.GetFiles(pictures, "*.png").Length);
            using (var light = new Bitmap(Path.Combine(pictures, "implementation-light.png"))) Assert.Equal((1280, 800), (light.PixelSize.Width, light.PixelSize.Height));
            using (var cards = new Bitmap(Path.Combine(pictures, "marketing-cards-light-2x.png"))) Assert.Equal((2560, 1600), (cards.PixelSize.Width, cards.PixelSize.Height));
            using (var narrow = new Bitmap(Path.Combine(pictures, "implementation-narrow-editor.png"))) Assert.Equal((800, 640), (narrow.PixelSize.Width, narrow.PixelSize.Height));
            // The chrome report is JSON text checked only for a maximized WindowState.
            Assert.Contains("\"WindowState\": \"Maximized\"", File.ReadAllText(Path.Combine(pictures, "window-chrome.json")));
        }
        finally { Directory.Delete(root, true); }
    }
}
