using System.Data.Common;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Notas.Application;
using Notas.Core;

namespace Notas.Desktop;

/// <summary>
/// A small window, owned by the main window, that writes a new note: the note is saved to the
/// library as the user writes, and closing the window saves what is left.
/// </summary>
public sealed class QuickNoteWindow : Window
{
    private readonly TextBox titleInput = new() { Watermark = "Título", FontSize = 20, FontWeight = FontWeight.SemiBold };
    private readonly TextBox textInput = new() { Watermark = "Escreva a nota…", FontSize = 15, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Top };
    private readonly DispatcherTimer saveTimer = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private bool closing;

    /// <summary>True once the window has opened with the text box ready for typing.</summary>
    public bool IsReady { get; private set; }
    /// <summary>Why the window could not get ready when it opened, or null.</summary>
    public string? StartupError { get; private set; }
    public QuickNoteModel Model { get; }

    public QuickNoteWindow(INoteStore store)
    {
        Model = new QuickNoteModel(store);
        DataContext = Model;
        Title = "Nota rápida";
        Width = 440;
        Height = 340;
        MinWidth = 300;
        MinHeight = 200;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        titleInput.Classes.Add("quick-field");
        textInput.Classes.Add("quick-field");
        AutomationProperties.SetName(titleInput, "Título da nota rápida");
        AutomationProperties.SetName(textInput, "Texto da nota rápida");
        var status = new TextBlock { FontSize = 12, [!TextBlock.TextProperty] = new Binding(nameof(QuickNoteModel.SaveStatus)) };
        status.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Text.Tertiary"));
        var error = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, [!TextBlock.TextProperty] = new Binding(nameof(QuickNoteModel.Error)) };
        error.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Danger"));
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
        var footer = new StackPanel { Spacing = 2, Margin = new(0, 8, 0, 0) };
        footer.Children.Add(error);
        footer.Children.Add(status);
        var layout = new DockPanel { Margin = new(18, 14) };
        DockPanel.SetDock(titleInput, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(titleInput);
        layout.Children.Add(footer);
        layout.Children.Add(textInput);
        Content = layout;
        // Each change waits for a pause in typing before it is saved.
        titleInput.TextChanged += (_, _) => Edited();
        textInput.TextChanged += (_, _) => Edited();
        saveTimer.Tick += async (_, _) =>
        {
            saveTimer.Stop();
            // A failed save is tried again after the next pause.
            if (!await Model.FlushAsync()) saveTimer.Start();
        };
        Opened += (_, _) =>
        {
            try
            {
                textInput.Focus();
                IsReady = true;
            }
            catch (Exception ex) { StartupError = ex.Message; }
        };
        // Closed by the user, the window saves first; it stays open while the text can't be saved.
        // The closing owner saves its quick notes itself (CloseForOwnerAsync) before it closes.
        Closing += async (_, e) =>
        {
            if (closing || e.CloseReason == WindowCloseReason.OwnerWindowClosing) return;
            e.Cancel = true;
            await CloseForOwnerAsync();
        };
    }

    private void Edited()
    {
        Model.Edit(titleInput.Text ?? "", textInput.Text ?? "");
        saveTimer.Stop();
        saveTimer.Start();
    }

    /// <summary>Saves what is left and closes; false, with the window kept open, when it could not be saved.</summary>
    public async Task<bool> CloseForOwnerAsync()
    {
        saveTimer.Stop();
        if (!await Model.FlushAsync())
        {
            saveTimer.Start();
            return false;
        }
        closing = true;
        Close();
        return true;
    }
}

/// <summary>
/// The quick note's text and save state. The note is created in the library at the first text,
/// at its root, and updated by the later saves.
/// </summary>
public sealed partial class QuickNoteModel(INoteStore store) : ObservableObject
{
    private Note? note;
    private (string Title, string Text)? pending;
    private readonly SemaphoreSlim saving = new(1, 1);

    [ObservableProperty] private string saveStatus = "Nada escrito ainda";
    [ObservableProperty] private string error = "";

    /// <summary>Raised after each save, so the library's lists can show the note.</summary>
    public event Action? Saved;

    /// <summary>Takes the latest title and text; they wait for FlushAsync.</summary>
    public void Edit(string title, string text)
    {
        pending = (title, text);
        SaveStatus = "Salvando…";
    }

    /// <summary>Saves the latest title and text; false when they could not be saved.</summary>
    public async Task<bool> FlushAsync()
    {
        await saving.WaitAsync();
        try
        {
            // Text written while a save runs is saved by the next round.
            while (pending is { } edit)
            {
                var now = DateTimeOffset.Now;
                if (note is null && string.IsNullOrWhiteSpace(edit.Title) && string.IsNullOrWhiteSpace(edit.Text))
                {
                    pending = null;
                    SaveStatus = "Nada escrito ainda";
                    break;
                }
                var next = note is null
                    ? new Note(Guid.NewGuid().ToString("N"), edit.Title, edit.Text, null, now, now, false, false, null, [])
                    : note with { Title = edit.Title, Markdown = edit.Text, UpdatedAt = now };
                try { await store.SaveAsync(next); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DbException or InvalidOperationException)
                {
                    SaveStatus = "Não salvo — tentando novamente";
                    Error = "Não foi possível salvar: " + ex.Message;
                    return false;
                }
                note = next;
                if (pending == edit) pending = null;
                SaveStatus = "Salvo na biblioteca";
                Error = "";
                Saved?.Invoke();
            }
            return true;
        }
        finally { saving.Release(); }
    }
}
