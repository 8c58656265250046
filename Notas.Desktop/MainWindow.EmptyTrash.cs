/*
 * Permanently deletes every note that the store returns for the trash, after the user confirms,
 * then closes the open note, reloads the list, opens its first note and shows a toast.
 */
using Avalonia.Controls;
using Avalonia.Media;
using System.Linq;
using System.Threading.Tasks;

namespace Notas.Desktop;

public partial class MainWindow : Window
{
    private async Task EmptyTrashAsync()
    {
        if (!vm.Trash) return;
        // Copied into an array so the count in the dialog matches the notes deleted.
        var notes = (await vm.Store.GetNotesAsync(true)).ToArray();
        if (notes.Length == 0) return;
        if (!await Dialog("Esvaziar lixeira?",
            new TextBlock { Text = $"Todas as {notes.Length} nota(s) da lixeira e seus anexos serão excluídos definitivamente, inclusive notas fora do filtro atual. Esta ação não pode ser desfeita.", TextWrapping = TextWrapping.Wrap }, "Esvaziar lixeira"))
            return;
        foreach (var note in notes)
            await vm.Store.DeleteAsync(note.Id);
        // Clears the open note before refreshing, since it may have just been deleted.
        await vm.OpenAsync(null);
        await vm.RefreshAsync();
        await OpenNote(vm.Notes.FirstOrDefault());
        // Drops any pending undo, because this deletion cannot be undone.
        toastUndo = null;
        ToastUndo.IsVisible = false;
        ShowToast("Lixeira esvaziada.");
    }
}
