using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Notas.Core;
using Notas.Desktop;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Notas.Tests.DesktopHarness))]

namespace Notas.Tests;

/// <summary>
/// Runs the desktop App headless with Skia, so text is laid out with the embedded fonts, and opens
/// a MainWindow on a temporary library (settings beside it) through the App's own start path.
/// </summary>
public sealed class DesktopHarness : IAsyncDisposable
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "notas-test-" + Guid.NewGuid().ToString("N"));
    public string Library => Path.Combine(Root, "biblioteca");
    public SettingsStore Settings { get; }
    /// <summary>The window the harness closes at the end; a test that switches windows points it at the new one.</summary>
    public MainWindow Window { get; set; } = null!;
    public MainViewModel Model => (MainViewModel)Window.DataContext!;

    DesktopHarness() => Settings = new SettingsStore(Root);

    /// <summary>Opens and shows the window once its library is loaded; preferences are saved first.</summary>
    public static async Task<DesktopHarness> OpenAsync(Preferences? preferences = null)
    {
        var harness = new DesktopHarness();
        if (preferences is not null) harness.Settings.Save(preferences);
        harness.Window = await App.OpenAsync(harness.Library, harness.Settings);
        harness.Window.Show();
        await harness.Window.Starting;
        return harness;
    }

    /// <summary>Lets the UI run until condition holds, for at most about five seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    /// <summary>Closes the window through its closing flow, then deletes the folder.</summary>
    public async ValueTask DisposeAsync()
    {
        // A test that closed the window itself leaves only the folder.
        if (Window.IsVisible) await CloseAsync(Window);
        Directory.Delete(Root, true);
    }

    /// <summary>Closes a window through its closing flow and waits until it has closed.</summary>
    public static async Task CloseAsync(Avalonia.Controls.Window window)
    {
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
