using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Notas.Desktop.ViewModels;
using Notas.Infrastructure;

namespace Notas.Desktop;

public sealed class App : Avalonia.Application
{
    /// <summary>
    /// Fluent first (the compiled theme styles its templates), then the editor's Fluent styles,
    /// then the compiled theme with the palettes and fonts.
    /// </summary>
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new StyleInclude(new Uri("avares://Notas.Desktop/")) { Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml") });
        var theme = new Styles();
        CompiledAvaloniaXaml.Theme.Populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), theme);
        Styles.Add(theme);
    }

    /// <summary>
    /// A desktop run opens the main window on the library of the settings, or on the default one
    /// in the local application data folder. "--capture &lt;folder&gt;" opens a fresh demo library in a
    /// new temporary folder instead and writes the screenshots into &lt;folder&gt;.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        // Headless runs (the tests) have no desktop lifetime and build their own windows.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        var args = desktop.Args ?? [];
        var at = Array.IndexOf(args, "--capture");
        var capture = at >= 0 && at + 1 < args.Length ? Path.GetFullPath(args[at + 1]) : null;
        var root = capture is null
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Notas")
            : Path.Combine(Path.GetTempPath(), "landing-capture-" + Guid.NewGuid().ToString("N")[..8]);
        var settings = new SettingsStore(root);
        var library = (capture is null ? settings.Load().LibraryLocation : null) ?? Path.Combine(root, "biblioteca");
        if (capture is not null) Directory.CreateDirectory(capture);
        var window = await OpenAsync(library, settings, capture is not null, capture);
        desktop.MainWindow = window;
        window.Show();
    }

    /// <summary>
    /// Opens a library for a main window: creates or updates it, seeds the demo notes into an empty
    /// one, recovers drafts left by a crash and, when set, purges notes 30 days in the trash.
    /// </summary>
    public static async Task<MainWindow> OpenAsync(string library, SettingsStore settings, bool exitAfterCapture = false, string? captureDirectory = null)
    {
        var store = new SqliteNoteStore(library, true);
        await store.InitializeAsync();
        await DemoLibrary.SeedAsync(store);
        await MainViewModel.RecoverDraftsAsync(store);
        if (settings.Load().AutomaticTrashCleanup) await store.PurgeTrashAsync(DateTimeOffset.Now.AddDays(-30));
        return new MainWindow(store, settings, exitAfterCapture, captureDirectory);
    }
}
