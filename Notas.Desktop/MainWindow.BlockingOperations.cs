/*
 * Runs two long blocking operations for the main window: restoring the library from a backup
 * archive, and running a cancelable transfer supplied by the caller. Both use the same steps. They
 * stop the timers, close the current note, disable the workspace and command button, and wait for
 * any automatic backup in progress. They then show a modal dialog that the user cannot close, with
 * a Cancel button tied to the shared restoreCancellation source, and run the work through
 * Task.Run. Any exception is held until the dialog is closed and the UI is re-enabled, then
 * rethrown with its original stack through ExceptionDispatchInfo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Notas.Core;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Highlighting;
using System.IO;
using System.Runtime.ExceptionServices;
using System;
using System.Text.RegularExpressions;
using System.Linq;
using Notas.Infrastructure;
using Notas.Desktop.Controls;
using Notas.Application;
using AvaloniaEdit.Document;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
#nullable enable
namespace Notas.Desktop;
public partial class MainWindow : Window
{
    private async Task<LibraryRestoreResult> RestoreLibraryAsync(string archive,LibraryRestoreMode mode,bool preBackup,bool restorePreferences)
    {
        // The restoringLibrary flag guards against starting a second blocking operation, including
        // while the window is waiting to close.
        if(restoringLibrary||closingPending)throw new InvalidOperationException("Outra operação está em andamento.");
        // Preferences are only applied when replacing the library; adding notes rejects the flag
        // up front.
        if(restorePreferences&&mode!=LibraryRestoreMode.Replace)throw new ArgumentException("Adicionar notas não altera preferências.",nameof(restorePreferences));
        // Timers stop before the first await so that saves, retries and backups cannot touch the
        // store during the restore; the open note's id is kept so it can be selected again
        // afterwards.
        restoringLibrary=true;saveTimer.Stop();previewTimer.Stop();retryTimer.Stop();automaticBackupTimer.Stop();Workspace.IsEnabled=false;CommandsButton.IsEnabled=false;var previous=vm.Current?.Id;AppDialogWindow? dialog=null;bool ok=true,librarySwitched=false,preferencesApplied=false;Exception? failure=null;LibraryRestoreResult? result=null;
        try
        {
            // Waits for an automatic backup that is already running, since stopping its timer does
            // not end it.
            await automaticBackupTask;
            // If flushing fails, the restore aborts here before librarySwitched is set, so the
            // finally block skips the refresh and only reacquires the session and re-enables the
            // UI.
            if(!await vm.FlushLatestAsync())throw new IOException("Salve as alterações antes de restaurar a biblioteca.");
            CloseSearch(true);
            await OpenNote(null);
            // From this point the finally block must reset the list and reopen a note, because the
            // editor has already been closed.
            librarySwitched=true;
            // The session is released before the store replaces its data; the finally block
            // acquires a new one from whatever store is current.
            librarySession?.Dispose();
            librarySession=null;
            restoreCancellation=new();
            var status=new TextBlock{Text="Preparando restauração…",TextWrapping=TextWrapping.Wrap};
            var cancel=new Button{Content="Cancelar",HorizontalAlignment=HorizontalAlignment.Right};
            cancel.Click+=(_,_)=>restoreCancellation.Cancel();
            dialog=new("Restaurando backup",480){RequestedThemeVariant=ActualThemeVariant};
            dialog.Body.Children.Add(status);
            dialog.Body.Children.Add(new ProgressBar{IsIndeterminate=true,IsVisible=!preferences.ReduceMotion});
            dialog.Actions.Children.Add(cancel);
            // Until finishing is set, the Closing handler cancels every close request, so the
            // dialog only closes through the code below.
            var finishing=false;dialog.Closing+=(_,e)=>{if(!finishing)e.Cancel=true;};
            // The dialog task is not awaited yet, so the restore runs while the modal dialog is
            // shown.
            var task=dialog.ShowDialog(this);
            // Progress reports from the background work are posted to the UI thread before the
            // status text changes.
            var progress=new Progress<RestoreProgress>(p=>Dispatcher.UIThread.Post(()=>status.Text=p.Message));
            Exception? inner=null;
            try
            {
                result=await Task.Run(()=>vm.Store.RestoreBackupAsync(archive,mode,preBackup,progress,restoreCancellation.Token));
                string preferenceMessage="Preferências atuais preservadas.";
                if(restorePreferences)
                {
                    if(result.BackupPreferences==null)preferenceMessage="Este backup não contém preferências; as atuais foram mantidas.";
                    else
                    {
                        // Any save failure other than an I/O or access error escapes to the outer
                        // catch, even though the data has already been restored.
                        var merged=BackupPreferencesFile.MergeAppearanceAndEditor(result.BackupPreferences,preferences);
                        try
                        {
                            settings.Save(merged);
                            preferencesApplied=true;
                        }
                        catch(Exception persistenceFailure) when(persistenceFailure is IOException||persistenceFailure is UnauthorizedAccessException)
                        {
                            preferenceMessage="Os dados foram restaurados, mas as preferências não puderam ser gravadas: "+persistenceFailure.Message;
                        }
                        // The in-memory preferences and the interface change only after the merged
                        // file has been written, so disk and memory stay in step.
                        if(preferencesApplied)
                        {
                            preferences=merged;
                            CloseSettings(false);
                            try
                            {
                                ApplyPreferences();
                                preferenceMessage="Aparência e editor recuperados. Localização, bandeja, atalhos globais e opções automáticas atuais foram preservados.";
                            }
                            catch(Exception applyFailure)
                            {
                                preferenceMessage="Dados e preferências foram gravados, mas a interface não pôde aplicar todas as opções. Reabra a biblioteca. "+applyFailure.Message;
                            }
                        }
                    }
                }
                // The status message is added to the returned record with a non-destructive copy.
                result=result with{PreferencesStatus=preferenceMessage};
            }
            catch(Exception ex){inner=ex;}
            // This flag must be set before Close, or the Closing handler would cancel the close.
            finishing=true;
            dialog.Close();
            // Awaiting the dialog makes sure it has fully closed before the error is rethrown or
            // the finally block runs.
            await task;
            if(inner!=null)ExceptionDispatchInfo.Capture(inner).Throw();
        }
        catch(Exception ex){failure=ex;}
        finally
        {
            restoreCancellation?.Dispose();
            restoreCancellation=null;
            // If any recovery step throws, ok becomes false: the workspace stays disabled, the
            // timers stay stopped, a toast is shown, and this exception replaces any earlier
            // failure.
            try
            {
                if(vm.Store is SqliteNoteStore newStore&&librarySession==null)librarySession=newStore.AcquireSession();
                if(librarySwitched)
                {
                    // Filters are reset to all notes, because the earlier context or tag may not
                    // exist in the restored library.
                    vm.Context="all";vm.ContextId=null;vm.Filter="";vm.TagFilter=null;vm.ListTitle="Todas as notas";await vm.RefreshAsync();
                    // The previous note is selected again if its id survived, otherwise the first
                    // note; with an empty list both are null and no note opens.
                    vm.Selected=vm.Notes.FirstOrDefault(n=>n.Id==previous)??vm.Notes.FirstOrDefault();await OpenNote(vm.Selected);
                    if(preferencesApplied)
                    {
                        Width=preferences.Width;Height=preferences.Height;UpdateLayoutMode();
                        // On a narrow window, split mode falls back to editing; for example, Width
                        // 800 with "Dividir" gives "Editar".
                        SetMode(preferences.EditorMode=="Dividir"&&Width<900?"Editar":preferences.EditorMode);
                    }
                }
            }catch{ok=false;ShowToast("A biblioteca precisa ser reaberta para recuperar uma restauração interrompida. Os arquivos de recuperação foram preservados.");throw;}
            finally{restoringLibrary=false;Workspace.IsEnabled=ok;CommandsButton.IsEnabled=ok;if(ok){retryTimer.Start();automaticBackupTimer.Start();}}
        }
        // The failure is rethrown only after the finally block has restored the UI.
        if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
        // Reaching this line means no failure was captured, so result was set by the restore.
        return result!;
    }
    private async Task RunCancelableTransfer(Func<CancellationToken,IProgress<string>,Task<TransferReport>> run,string title)
    {
        // Unlike the restore, a busy state or a failed flush returns silently instead of throwing.
        if(restoringLibrary||closingPending)return;
        if(!await vm.FlushLatestAsync())return;
        var previous=vm.Current?.Id;await OpenNote(null);restoringLibrary=true;Workspace.IsEnabled=false;CommandsButton.IsEnabled=false;saveTimer.Stop();previewTimer.Stop();retryTimer.Stop();automaticBackupTimer.Stop();
        // The source is shared through restoreCancellation and disposed by using when the method
        // returns.
        using var cancellation=new CancellationTokenSource();restoreCancellation=cancellation;var cancel=new Button{Content="Cancelar",HorizontalAlignment=HorizontalAlignment.Right};cancel.Click+=(_,_)=>cancellation.Cancel();
        var phase=new TextBlock{Text="Preparando…",TextWrapping=TextWrapping.Wrap};
        var progress=new Progress<string>(m=>Dispatcher.UIThread.Post(()=>phase.Text=m));
        var dialog=new AppDialogWindow(title,460){RequestedThemeVariant=ActualThemeVariant};
        dialog.Body.Children.Add(phase);
        dialog.Body.Children.Add(new TextBlock{Text="Os itens concluídos serão mantidos em caso de cancelamento.",TextWrapping=TextWrapping.Wrap});
        dialog.Body.Children.Add(new ProgressBar{IsIndeterminate=true,IsVisible=!preferences.ReduceMotion});
        dialog.Actions.Children.Add(cancel);
        var finishing=false;dialog.Closing+=(_,e)=>{if(!finishing)e.Cancel=true;};
        var task=dialog.ShowDialog(this);TransferReport? report=null;Exception? failure=null;
        try
        {
            await automaticBackupTask;
            // The caller's delegate runs off the UI thread, with the token and the progress sink
            // passed in.
            report=await Task.Run(()=>run(cancellation.Token,progress));
        }
        catch(OperationCanceledException)
        {
            // Cancellation is not an error: it produces an empty report marked with true, and the
            // dialog text notes that finished items are kept.
            report=new TransferReport(Array.Empty<TransferItem>(),true);
        }
        catch(Exception ex){failure=ex;}
        // Same close sequence as the restore: allow the close, close the dialog, then await its
        // task.
        finishing=true;dialog.Close();await task;
        restoreCancellation=null;
        // The UI is re-enabled and the list refreshed before any rethrow, so a failure does not
        // leave the window locked.
        restoringLibrary=false;Workspace.IsEnabled=true;CommandsButton.IsEnabled=true;retryTimer.Start();automaticBackupTimer.Start();await vm.RefreshAsync();await OpenNote(vm.Notes.FirstOrDefault(n=>n.Id==previous)??vm.Notes.FirstOrDefault());
        if(failure!=null)ExceptionDispatchInfo.Capture(failure).Throw();
        if(report!=null)
        {
            // Builds the report as the summary followed by one block per item, such as "Status ·
            // file", with each warning on its own line below.
            var text=report.Summary+"\n\n"+string.Join("\n\n",report.Items.Select(x=>x.Status+" · "+x.File+(x.Warnings.Length==0?"":"\n"+string.Join("\n",x.Warnings))));
            await Dialog("Relatório da operação",new SelectableTextBlock{Text=text,TextWrapping=TextWrapping.Wrap},"Concluir");
        }
    }
}
