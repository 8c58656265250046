/*
 * Handles note creation, a shared confirm dialog, the import chooser, the attachment list and the
 * window's shutdown sequence. Closing is two-pass. The first pass cancels the close, stops the
 * timers and waits for the automatic backup. It closes any owned quick-note windows and flushes
 * edits, retrying through Dialog until the save succeeds or the user gives up. It then saves the
 * window size, sets allowClose and calls Close again, and that second pass returns at once. The
 * flags restoringLibrary, closingPending and allowClose keep overlapping close requests apart.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Notas.Core;
using Notas.Desktop.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
namespace Notas.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Leaves the trash view before creating, so the new note opens in "Todas as notas". The
    /// selecting flag stays set only while CreateAsync runs, and the finally clears it even if
    /// creation throws.
    /// </summary>
    async Task NewNoteAsync(string templateId)
    {
        CloseSettings(false);
        if (vm.Trash)
        {
            await ChangeContext("all", null, "Todas as notas");
        }
        selecting=true;
        Note n;
        try{n=await vm.CreateAsync(templateId);}finally{selecting=false;}
        CloseSearch(focusEditor:false);
        narrowEditor=true;SetMode("Editar");
        await OpenNote(n);UpdateLayoutMode();TitleInput.Focus();
    }
    /// <summary>
    /// Returns true only when the action button closes the window; Cancel passes false. The window
    /// is themed like the owner, and content is placed above the buttons.
    /// </summary>
    async Task<bool> Dialog(string title,Control content,string action)
    {
        var window=new AppDialogWindow(title,540){RequestedThemeVariant=ActualThemeVariant};
        window.Body.Children.Add(content);
        var cancel=window.AddAction("Cancelar",()=>window.Close(false),false);
        var confirm=window.AddAction(action,()=>window.Close(true),true);
        // Destructiveness comes from the label prefix alone, so "Excluir nota" gets the danger
        // style while "Salvar" keeps primary.
        var destructive=action.StartsWith("Excluir")||action.StartsWith("Substituir")||action.StartsWith("Esvaziar");
        if(destructive){confirm.Classes.Remove("primary");confirm.Classes.Add("danger");}
        // Focus goes to Cancel for destructive and retry dialogs; otherwise a TextBox body gets
        // focus with its text selected.
        window.Opened+=(_,_)=>
        {
            if(destructive||action=="Tentar novamente"){cancel.Focus();return;}
            if(content is TextBox input){input.Focus();input.SelectAll();}
        };
        return await window.ShowDialog<bool>(this);
    }
    async void ImportDocuments_Click(object? sender,RoutedEventArgs e)=>await Guard(()=>ImportDocumentsAsync());
    async Task ImportDocumentsAsync()
    {
        var picker=new AppDialogWindow("Importar documentos",470){RequestedThemeVariant=ActualThemeVariant};
        picker.Body.Children.Add(new TextBlock{Text="Escolha arquivos Markdown avulsos ou uma pasta já extraída de outro aplicativo, como o Notion.",TextWrapping=TextWrapping.Wrap});
        picker.AddAction("Cancelar",()=>picker.Close(),false);
        picker.AddAction("Arquivos",()=>picker.Close("files"),false);
        picker.AddAction("Pasta exportada",()=>picker.Close("folder"),true);
        // Cancel closes with no result, so choice matches neither branch and nothing is imported.
        var choice=await picker.ShowDialog<string>(this);
        if(choice=="files")await ImportFilesAsync();
        else if(choice=="folder")await ImportExportedFolderAsync();
    }
    async Task LoadAttachments()
    {
        // Clearing first stops repeated loads from duplicating rows; the header is added before
        // the null check, so with no current note only the header shows.
        AttachmentsList.Children.Clear();
        AttachmentsList.Children.Add(new TextBlock{Text="Anexos desta nota",FontWeight=FontWeight.SemiBold});
        if(vm.Current is null)return;
        var attachments=await vm.Store.GetAttachmentsAsync(vm.Current.Id);
        if(attachments.Count==0)AttachmentsList.Children.Add(new TextBlock{Text="Nenhum anexo. Arraste um arquivo para o editor.",Foreground=Brush("Text.Tertiary")});
        foreach(var file in attachments)
        {
            var row=new Grid{ColumnDefinitions=new ColumnDefinitions("20,*,Auto,Auto"),Margin=new Thickness(0,3)};
            row.Children.Add(Glyph("\uE131"));
            var info=new StackPanel{Spacing=2,Margin=new Thickness(8,0)};
            info.Children.Add(new TextBlock{Text=file.Name,FontSize=13,TextTrimming=TextTrimming.CharacterEllipsis});
            // The extension and size are shown together: "ata.pdf" of 1536 bytes gives "PDF · 1.5
            // KB", with the decimal separator from the current culture.
            info.Children.Add(new TextBlock{Text=$"{Path.GetExtension(file.Name).TrimStart('.').ToUpperInvariant()} · {file.Size/1024d:0.#} KB",FontSize=11,Foreground=Brush("Text.Tertiary")});
            Grid.SetColumn(info,1);
            row.Children.Add(info);
            var open=new Button{Content="Abrir",VerticalAlignment=VerticalAlignment.Center};
            open.Classes.Add("secondary");
            AutomationProperties.SetName(open,"Abrir anexo "+file.Name);
            // Built from StoredName, not the display name, and captured per row for the Open
            // handler.
            var path=Path.Combine(vm.Store.LibraryPath,"anexos",vm.Current.Id,file.StoredName);
            // The file is opened off the UI thread, with errors handled by Guard.
            open.Click+=async(_,_)=>await Guard(()=>Task.Run(()=>MarkdownView.Open(path)));
            Grid.SetColumn(open,2);
            row.Children.Add(open);
            // Removing is disabled while viewing the trash.
            var remove=new Button{Content=Glyph("\uE18E"),IsEnabled=!vm.Trash,Margin=new Thickness(8,0,0,0),VerticalAlignment=VerticalAlignment.Center};
            remove.Classes.Add("tool");
            Grid.SetColumn(remove,3);
            row.Children.Add(remove);
            ToolTip.SetTip(remove,"Remover anexo");
            AutomationProperties.SetName(remove,"Remover anexo "+file.Name);
            remove.Click+=async(_,_)=>await RemoveAttachmentAsync(file);
            AttachmentsList.Children.Add(row);
        }
    }
    async void MainWindow_Closing(object? sender,WindowClosingEventArgs e)
    {
        // A close during a library restore only cancels the restore. The timers stop so nothing
        // saves mid-shutdown, and a quick note that refuses to close keeps the window open. The
        // size is stored only in the Normal state, so a maximized size never replaces the saved
        // one, and settings write errors are ignored. IO errors keep the window open with a toast.
        // If closing did not finish, finally re-enables the UI and restarts the retry and backup
        // timers.
        if(restoringLibrary){e.Cancel=true;restoreCancellation?.Cancel();return;}if(allowClose)return;e.Cancel=true;if(closingPending)return;closingPending=true;Workspace.IsEnabled=false;CommandsButton.IsEnabled=false;saveTimer.Stop();retryTimer.Stop();automaticBackupTimer.Stop();try{await automaticBackupTask;foreach(var quick in OwnedWindows.OfType<QuickNoteWindow>().ToArray())if(!await quick.CloseForOwnerAsync())return;while(!await vm.FlushLatestAsync()){var warning=new StackPanel{Spacing=12};warning.Children.Add(new TextBlock{Text="Não foi possível salvar as alterações. A janela permanecerá aberta até a gravação funcionar. Você pode salvar uma cópia do texto antes de tentar novamente. A cópia não inclui os anexos.",TextWrapping=TextWrapping.Wrap});var export=new Button{Content="Salvar cópia do texto…"};export.Click+=ExportBuffer;warning.Children.Add(export);if(!await Dialog("Alterações não salvas",warning,"Tentar novamente"))return;}preferences=preferences with{Width=WindowState==WindowState.Normal?Width:preferences.Width,Height=WindowState==WindowState.Normal?Height:preferences.Height};try{settings.Save(preferences);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}previewTimer.Stop();allowClose=true;Close();}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){ShowToast("A janela foi mantida aberta: "+ex.Message);}finally{closingPending=false;if(!allowClose){Workspace.IsEnabled=true;CommandsButton.IsEnabled=true;retryTimer.Start();automaticBackupTimer.Start();}}
    }
}
