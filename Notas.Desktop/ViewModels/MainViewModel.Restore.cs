using Notas.Application;

namespace Notas.Desktop.ViewModels;

/// <summary>Switching the window to another library.</summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// Points the view model at another library once the open note's edits are saved: the open note
    /// is closed, the list goes back to all notes unless keepContext, and the new library's notes
    /// are listed. Store raises a change so the window's other users of the library follow it.
    /// </summary>
    public async Task SwitchStoreAsync(INoteStore next, bool keepContext)
    {
        if (!await FlushLatestAsync()) throw new IOException("As alterações abertas não foram salvas; a biblioteca não foi trocada.");
        await OpenAsync(null);
        await next.InitializeAsync();
        Store = next;
        // Drafts go to the recovery folder beside the new library.
        journal = null;
        OnPropertyChanged(nameof(Store));
        if (!keepContext)
        {
            Context = "all";
            ContextId = null;
            ListTitle = "Todas as notas";
            Filter = "";
            TagFilter = null;
        }
        await RefreshAsync();
    }
}
