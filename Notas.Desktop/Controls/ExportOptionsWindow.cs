/*
 * Builds a dialog that gathers Markdown export settings: which scope of notes to export, whether
 * to include attachments and keep folders, and a destination folder obtained through the supplied
 * choose callback. Export starts disabled and is enabled only when a destination exists and the
 * selected scope holds at least one note. Both the destination click handler and the scope
 * selection handler recompute that condition, each from its own side. Confirming closes the dialog
 * with an ExportChoice built from the selected scope's notes, the destination and the two toggle
 * states.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Notas.Core;

namespace Notas.Desktop.Controls;

public sealed class ExportOptionsWindow : AppDialogWindow
{
    public ChoiceCards Scope { get; }
    /// <summary>
    /// The Content text set here is cleared again by OptionRow, which shows the caption as a
    /// separate label.
    /// </summary>
    public ToggleSwitch Attachments { get; } = new() { IsChecked = true, Content = "Incluir anexos", OnContent = "", OffContent = "" };
    public ToggleSwitch PreserveFolders { get; } = new() { IsChecked = true, Content = "Manter a estrutura de pastas", OnContent = "", OffContent = "" };
    public string? Destination { get; private set; }
    public Button ChooseDestination { get; }
    public Button Confirm { get; }

    public ExportOptionsWindow(ExportScope[] scopes, Func<Task<string?>> choose) : base("Exportar como Markdown", 520)
    {
        Body.Children.Add(new TextBlock { Text = "O que exportar", FontSize = 12, FontWeight = FontWeight.SemiBold });
        // Each card shows its scope's note count, and a scope with no notes passes false as the
        // third CardChoice argument; index 0 starts selected.
        Scope = new ChoiceCards("O que exportar", scopes.Select(x => new CardChoice(x.Label, x.Notes.Length + " nota(s) fora da lixeira", x.Notes.Length > 0)), 0);
        Body.Children.Add(Scope);
        Body.Children.Add(OptionRow(Attachments, "Incluir anexos"));
        Body.Children.Add(OptionRow(PreserveFolders, "Manter a estrutura de pastas"));
        Body.Children.Add(new TextBlock { Text = "Anexos acompanham cada nota em uma pasta independente. Sem anexos, links locais exigirão os arquivos originais. Nomes coincidentes recebem sufixo; nada é sobrescrito.", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
        var path = new TextBlock { Text = "Escolha uma pasta…", TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0) };
        AutomationProperties.SetName(path, "Pasta de destino da exportação");
        var row = new Grid { ColumnDefinitions = new("*,Auto") };
        row.Children.Add(path);
        ChooseDestination = new Button { Content = "Escolher…" };
        Grid.SetColumn(ChooseDestination, 1);
        row.Children.Add(ChooseDestination);
        Body.Children.Add(new TextBlock { Text = "Destino", FontSize = 12, FontWeight = FontWeight.SemiBold });
        Body.Children.Add(row);
        var cancel = AddAction("Cancelar", Close, false);
        Confirm = AddAction("Exportar", () =>
        {
            // Does nothing until a destination has been picked; comparing IsChecked to true turns
            // an unset toggle into false.
            if (Destination is not null) Close(new ExportChoice(scopes[Scope.SelectedIndex].Notes, Destination, new(PreserveFolders.IsChecked == true, Attachments.IsChecked == true)));
        }, true);
        // Starts disabled because no destination has been chosen yet.
        Confirm.IsEnabled = false;
        ChooseDestination.Click += async (_, _) =>
        {
            // Disabled while the picker is awaited so a second click cannot start another; the
            // finally block re-enables it even when choose returns null or throws.
            ChooseDestination.IsEnabled = false;
            try
            {
                var value = await choose();
                // A cancelled pick leaves the earlier destination and the Confirm state unchanged.
                if (value is null) return;
                Destination = value;
                path.Text = value;
                ToolTip.SetTip(path, value);
                // A destination alone is not enough: an empty selected scope keeps Confirm
                // disabled.
                Confirm.IsEnabled = scopes[Scope.SelectedIndex].Notes.Length > 0;
            }
            finally { ChooseDestination.IsEnabled = true; }
        };
        // Uses the newly selected index so switching to an empty scope disables Confirm again.
        Scope.Selected += index => Confirm.IsEnabled = Destination is not null && scopes[index].Notes.Length > 0;
        Opened += (_, _) => cancel.Focus();
    }

    private static Control OptionRow(ToggleSwitch toggle, string title)
    {
        // Clearing Content avoids showing the caption twice, while the automation name still
        // carries it for assistive tools; the switch sits in a 52-pixel column and the label fills
        // the rest.
        toggle.Content = null;
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetName(toggle, title);
        var panel = new Grid { ColumnDefinitions = new("52,*") };
        panel.Children.Add(toggle);
        var label = new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(label, 1);
        panel.Children.Add(label);
        return panel;
    }
}
