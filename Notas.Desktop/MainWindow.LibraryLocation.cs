/*
 * Handles the main window's library relocation and backup restore, plus small tag, attachment and
 * undo handlers. Relocation copies the open SQLite library into a new folder, saves the new
 * location and hands over to a fresh window. Restore unpacks a chosen ZIP into a new folder and
 * swaps the view model onto a new runtime within the same window. Both paths set restoringLibrary,
 * disable Workspace and CommandsButton, and stop the timers while the library is unavailable. Both
 * re-enable the UI and restart automaticBackupTimer and retryTimer when the window stays open or
 * the restore succeeds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Notas.Application;
using Notas.Core;
using Notas.Desktop.Controls;
using Notas.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Notas.Desktop;

public partial class MainWindow : Window
{
    void AttachTagHandlers(Button button,string tag)
    {
        button.Click+=async(_,_)=>await Guard(()=>ChangeContext("tag",tag,"#"+tag));
        // F2 is marked handled before the rename starts, so the key press does not reach any other
        // KeyDown handler.
        button.AddHandler(KeyDownEvent,(_,e)=>{if(e.Key==Key.F2){e.Handled=true;BeginTagRename(button,tag);}});
    }

    /// <summary>
    /// Returns a factory that routes each later invocation through Guard, not just the first.
    /// </summary>
    Func<Task> Guarded(Func<Task> run)=>()=>Guard(run);

    static EventHandler<RoutedEventArgs> OpenMarkdownOnClick(string path)=>(_,_)=>MarkdownView.Open(path);

    Task RemoveAttachmentAsync(Attachment file)=>Guard(async()=>{
        if(vm.Current==null)return;
        // Both here and in Undo, a failed flush aborts the action before any dialog, so unsaved
        // edits are never left behind.
        if(!await vm.FlushLatestAsync())return;
        if(!await Dialog("Remover anexo?",new TextBlock{Text="O arquivo será excluído permanentemente. A remoção será recusada se o texto atual ainda o utilizar. Versões antigas guardam o texto, mas não recuperam anexos removidos.",TextWrapping=TextWrapping.Wrap},"Excluir anexo"))return;
        await vm.Store.RemoveAttachmentAsync(vm.Current.Id,file.Id);await vm.RefreshAsync();await LoadAttachments();ShowToast("Anexo removido.");
    });
    async void Undo(object? s,RoutedEventArgs e)
    {
        // The removed set and the direction are read before Guard, so the undo acts on the state
        // present at the click. The flush is repeated inside Guard before the store is touched.
        if(vm.LastRemovedNotes.Length==0||!await vm.FlushLatestAsync())return;
        var selected=vm.LastRemovedNotes;bool restoring=vm.UndoRestores;
        await Guard(async()=>{
            if(!await vm.FlushLatestAsync())return;
            // If the last action was a restore, undo trashes those notes; otherwise it restores
            // them.
            foreach(var n in selected)
                if(restoring)await vm.Store.TrashAsync(n.Id);
                else await vm.Store.RestoreAsync(n.Id);
            // The current note is cleared first, so the editor never stays on a note that has just
            // moved.
            await vm.OpenAsync(null);await vm.RefreshAsync();await OpenNote(vm.Notes.FirstOrDefault());ShowToast("Ação desfeita.");});
    }
    async Task<string?> PickNewLibraryLocationAsync()
    {
        var destination=await StorageProvider.OpenFolderPickerAsync(new(){Title="Onde armazenar a nova biblioteca?"});
        var parent=destination.FirstOrDefault()?.TryGetLocalPath();
        // Returns null when the picker is cancelled or the folder has no local path. Otherwise it
        // names a new subfolder with a yyyyMMdd-HHmmss timestamp and the first 8 hex digits of a
        // new Guid, so repeated picks of the same parent do not collide.
        return parent==null?null:Path.Combine(parent,"Notas-biblioteca-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..8]);
    }
    internal async Task ChangeLibraryLocationAsync(string? destination=null)
    {
        var sqlite=vm.Store as SqliteNoteStore;
        if(sqlite==null||!await vm.FlushLatestAsync())return;
        destination??=await PickNewLibraryLocationAsync();
        if(destination==null)return;
        if(!await Dialog("Alterar local da biblioteca",new TextBlock{Text="Uma cópia será validada antes de usar o novo local. A biblioteca antiga e rascunhos serão preservados. Feche outras janelas desta biblioteca.\n\n"+destination,TextWrapping=TextWrapping.Wrap},"Copiar e alterar"))return;
        restoringLibrary=true;Workspace.IsEnabled=false;CommandsButton.IsEnabled=false;
        automaticBackupTimer.Stop();retryTimer.Stop();saveTimer.Stop();
        try
        {
            // Any running automatic backup must finish before the session is released and the
            // files are copied.
            await automaticBackupTask;
            librarySession?.Dispose();librarySession=null;
            // The copy runs off the UI thread, from the current library path into the destination.
            await Task.Run(async()=>await BackupRestore.RestoreAsync(sqlite.LibraryPath,destination));
            var next=preferences with{LibraryLocation=destination};settings.Save(next);preferences=next;
            var replacement=new MainWindow(new SqliteNoteStore(destination,true),settings,false,null);
            // The new window becomes the desktop lifetime's MainWindow before this one closes.
            if(Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow=replacement;
            replacement.Show();restoringLibrary=false;Close();
        }
        finally
        {
            // When the window is still open, for example after the copy threw, the session, UI and
            // timers are restored. saveTimer is not restarted here.
            if(!windowClosed)
            {
                librarySession??=sqlite.AcquireSession();
                restoringLibrary=false;Workspace.IsEnabled=true;CommandsButton.IsEnabled=true;
                automaticBackupTimer.Start();retryTimer.Start();
            }
        }
    }
    public async Task RestoreFromBackupAsync(string? chosenArchive=null)
    {
        // A restore already in progress makes this call return at once.
        if(restoringLibrary)return;
        if(vm.Store is not SqliteNoteStore sqlite)return;
        // The file picker is skipped when an archive path is passed in.
        var picked=chosenArchive!=null?Array.Empty<IStorageFile>():await StorageProvider.OpenFilePickerAsync(new(){Title="Escolher backup do Notas",FileTypeFilter=new[]{new FilePickerFileType("Backup ZIP"){Patterns=new[]{"*.zip"}}}});
        var archive=chosenArchive??picked.FirstOrDefault()?.TryGetLocalPath();
        if(archive==null)return;
        var destination=await PickNewLibraryLocationAsync();
        if(destination==null)return;
        ReleaseLibraryForRestore();
        WindowStartupState state;
        // State defaults to NoLibrary when no SuppressSessionRelease handler exists or the
        // UI-thread call fails or is cancelled.
        try{state=await Dispatcher.UIThread.InvokeAsync(()=>SuppressSessionRelease?.Invoke()??WindowStartupState.NoLibrary);}
        catch(InvalidOperationException){state=WindowStartupState.NoLibrary;}
        catch(TaskCanceledException){state=WindowStartupState.NoLibrary;}
        catch(OperationCanceledException){state=WindowStartupState.NoLibrary;}
        try
        {
            // With NoLibrary, a session on the current library is taken again before unpacking.
            // RecoverFailedLibraryRestoreAttempt receives the same state on failure.
            if(state==WindowStartupState.NoLibrary)await Dispatcher.UIThread.InvokeAsync(()=>{librarySession=sqlite.AcquireSession();});
            await Task.Run(()=>BackupRestore.RestoreAsync(archive,destination));
        }
        catch(Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(()=>{RecoverFailedLibraryRestoreAttempt(state);ShowToast("Restauração cancelada; a biblioteca atual continua disponível. ("+ex.Message+")");});
            return;
        }
        await Dispatcher.UIThread.InvokeAsync(async()=>{
            // Counts the restored note files whose names parse as a NoteProof. ProofNumber becomes
            // the larger of the saved value and that count plus one; for example, 5 saved and 12
            // parsed gives 13.
            int proof=Directory.GetFiles(Path.Combine(destination,"notes"),"*.md",SearchOption.AllDirectories)
                .Select(Path.GetFileNameWithoutExtension).Select(NoteProof.Parse).Count(x=>x!=null);
            var next=preferences with{LibraryLocation=destination,ProofNumber=Math.Max(preferences.ProofNumber,proof+1)};
            settings.Save(next);preferences=next;
            locationText?.Text=destination;
            var runtime=new LibraryRuntime(destination,settings);LibraryRuntime? replaced=null;
            // The view model moves to the new store before the old runtime is replaced. The old
            // runtime is disposed only at the end, after the UI has reloaded.
            await vm.SwitchStoreAsync(runtime.Store,false);
            replaced=libraryRuntime;libraryRuntime=runtime;librarySession?.Dispose();librarySession=null;restoringLibrary=false;
            Workspace.IsEnabled=true;CommandsButton.IsEnabled=true;
            automaticBackupTimer.Start();retryTimer.Start();
            await Guard(()=>{ApplyPreferences();return Task.CompletedTask;});await OpenNote(vm.Notes.FirstOrDefault());
            // savedBodyHash is only set when it is still null.
            savedText=Editor.Text??"";savedBodyHash??=TextHash.Sha256Hex(savedText);
            UpdateHeader();RenderPreview();
            if(replaced!=null)await replaced.DisposeAsync();
            ShowToast("Biblioteca restaurada.");
            // SafetyAsync runs without being awaited.
            _=SafetyAsync("canary");
        });
    }
}
