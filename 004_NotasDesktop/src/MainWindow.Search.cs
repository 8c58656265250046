using Avalonia.Interactivity;
using Notas.Core;

namespace Notas.Desktop;

/// <summary>Global search and the command palette (issue #9).</summary>
public partial class MainWindow
{
    private void WireSearch()
    {
        // pending #9: SearchPanel.CloseRequested and OpenRequested
    }

    private Task ShowSearchAsync() => Task.CompletedTask; // pending #9

    private void CloseSearch(bool focusEditor = true)
    {
        // pending #9
    }

    private void GlobalSearch(object? sender, RoutedEventArgs e)
    {
        // pending #9
    }

    private void OpenCommands(object? sender, RoutedEventArgs e)
    {
        // pending #9
    }
}
