using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Notas.Infrastructure;

namespace Notas.Desktop;

/// <summary>Settings, preferences, backups and restore (issue #11).</summary>
public partial class MainWindow
{
    private void WireSettings()
    {
        // pending #11: automaticBackupTimer
    }

    /// <summary>
    /// Applies the preferences to the window: light, dark or the system's theme, the editor's font,
    /// size and wrap, the trash policy text and the pane widths. The toolbar is rebuilt because
    /// its separators take the theme's brush when built.
    /// </summary>
    private void ApplyPreferences()
    {
        RequestedThemeVariant = preferences.Theme switch { "Claro" => ThemeVariant.Light, "Escuro" => ThemeVariant.Dark, _ => ThemeVariant.Default };
        Editor.FontFamily = preferences.Font switch
        {
            "IBM Plex Mono" => (FontFamily)this.FindResource("Font.Mono")!,
            "Segoe UI" => new FontFamily("Segoe UI"),
            _ => (FontFamily)this.FindResource("Font.UI")!
        };
        Editor.FontSize = preferences.FontSize;
        Editor.WordWrap = preferences.WordWrap;
        highlighting.Enabled = preferences.Highlight; Editor.TextArea.TextView.Redraw();
        NoteBrowser.SetTrashPolicy(preferences.AutomaticTrashCleanup);
        BuildToolbar();
        UpdateLayoutMode();
    }

    private void OpenSettings(object? sender, RoutedEventArgs e)
    {
        // pending #11
    }

    private void CloseSettings(bool restoreFocus = true)
    {
        // pending #11
    }

    // The names below are used by RestoreFromBackupAsync (GAPS.md decision 6).
    private enum WindowStartupState { NoLibrary } // pending #11

    private static class Vm // pending #11
    {
        public static string Hash(string text) => text;
    }

    private Func<WindowStartupState>? SuppressSessionRelease; // pending #11
    private LibraryRuntime? libraryRuntime; // pending #11
    private TextBlock? locationText; // pending #11
    private string savedText = ""; // pending #11
    private string? savedBodyHash; // pending #11

    private void LostCorruptedLibrarySession()
    {
        // pending #11
    }

    private void RecoverFailedLibraryRestoreAttempt(WindowStartupState state)
    {
        // pending #11
    }

    private Task ApplyFromInputs() => Task.CompletedTask; // pending #11

    private Task OpenFirstFeedNoteAsync() => Task.CompletedTask; // pending #11

    private void ApplyCurrentContext(string text)
    {
        // pending #11
    }

    private Task SafetyAsync(string reason) => Task.CompletedTask; // pending #11
}
