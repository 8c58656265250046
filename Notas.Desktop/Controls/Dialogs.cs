/*
 * Provides a wrapping card panel and two modal import dialogs. The panel lays cards out left to
 * right in rows and gives heading rows the full width. It makes one pass to measure the total
 * height and the same pass again to place the children. Each dialog builds its controls into the
 * inherited Body and adds buttons with AddAction. Confirming closes the dialog with a result
 * record built from the chosen destination folder and checkboxes; cancelling calls Close without a
 * value.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Text.Json;
using Notas.Core;
using Notas.Infrastructure;

namespace Notas.Desktop.Controls;

/// <summary>
/// Flow panel for note cards: cards share rows until the width runs out, and heading rows always
/// occupy a full-width line of their own.
/// </summary>
public sealed class GroupedCardPanel : Panel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width, as inside a horizontally scrolling parent, falls back to 520 so rows
        // still have a wrap point.
        double width = double.IsFinite(availableSize.Width) ? availableSize.Width : 520;
        // Infinite height lets each child report its natural height in DesiredSize, which Layout
        // then reads.
        foreach (Control child in Children)
            child.Measure(new(width, double.PositiveInfinity));
        // Layout runs without arranging here, only to sum up the height the rows need.
        return new(width, Layout(width, false));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, true);
        return finalSize;
    }

    /// <summary>
    /// Walks the visible children once and returns the total height; arrange selects whether
    /// children are also placed. Example at width 500 with 200-wide cards: cards land at x=0 and
    /// x=200, and the third would end at 600 &gt; 500, so it wraps to a new row at y plus the
    /// tallest card of the first row.
    /// </summary>
    private double Layout(double width, bool arrange)
    {
        double x = 0;
        double y = 0;
        double rowHeight = 0;
        foreach (Control child in Children)
        {
            if (!child.IsVisible) continue;
            Size size = child.DesiredSize;
            bool heading = child.DataContext is ViewModels.NoteListRow row && row.IsHeading;
            if (heading)
            {
                // A heading closes any partly filled card row first, so it never sits beside
                // cards.
                if (x > 0)
                {
                    y += rowHeight;
                    x = rowHeight = 0;
                }
                if (arrange) child.Arrange(new(0, y, width, size.Height));
                y += size.Height;
                continue;
            }
            // The x > 0 test keeps a card wider than the panel on its own row instead of wrapping
            // again; its arranged width is then clamped to the panel width.
            if (x > 0 && x + size.Width > width)
            {
                y += rowHeight;
                x = rowHeight = 0;
            }
            if (arrange) child.Arrange(new(x, y, Math.Min(width, size.Width), size.Height));
            x += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        // Adds the height of the last row, which no later wrap has counted yet.
        return y + rowHeight;
    }
}

/// <summary>Modal guiado para importar pastas de documentos sem substituir a mesma pasta de origem.</summary>
public sealed class ImportFolderWindow : AppDialogWindow
{
    /// <summary>
    /// Shows the scan summary and closes with an ImportFolderChoice holding the destination id and
    /// the attachment flag.
    /// </summary>
    public ImportFolderWindow(ImportFolderScan scan, IEnumerable<Folder> folders, string? selectedFolder)
        : base("Importar pasta de documentos", 580)
    {
        Body.Children.Add(new TextBlock
        {
            Text = "Originais permanecem intactos. As subpastas serão criadas dentro de uma nova pasta «Importado», sem substituir notas existentes.",
            TextWrapping = TextWrapping.Wrap
        });
        Body.Children.Add(new TextBlock
        {
            Text = $"{scan.MarkdownFiles.Length} documento(s) Markdown/texto · {scan.UnsupportedDocuments.Length} CSV/HTML não importado(s)",
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        // Lists at most eight paths relative to the scan root; with 11 files, eight lines appear
        // followed by "… e mais 3 documento(s).".
        string preview = string.Join("\n", scan.MarkdownFiles.Take(8).Select(x =>
            $"• {Path.GetRelativePath(scan.Root, x)}"));
        if (scan.MarkdownFiles.Length > 8) preview += $"\n… e mais {scan.MarkdownFiles.Length - 8} documento(s).";
        Body.Children.Add(new TextBlock { Text = preview, TextWrapping = TextWrapping.Wrap, FontSize = 12 });

        Body.Children.Add(new TextBlock { Text = "Criar dentro de", FontWeight = FontWeight.SemiBold });
        // An entry with an empty Id for the library root is prepended, so the combo is never empty
        // and First() always has an item when selectedFolder matches no folder.
        var destination = new ComboBox
        {
            ItemsSource = new[] { new Folder("", "Raiz da biblioteca", null) }.Concat(folders).ToArray(),
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(Folder.Name))
        };
        destination.SelectedItem = destination.ItemsSource!.Cast<Folder>().FirstOrDefault(x => x.Id == selectedFolder)
            ?? destination.ItemsSource!.Cast<Folder>().First();
        AutomationProperties.SetName(destination, "Pasta de destino da migração");
        Body.Children.Add(destination);

        var attachments = new CheckBox { Content = "Copiar anexos locais referenciados", IsChecked = true };
        Body.Children.Add(attachments);
        Body.Children.Add(new TextBlock
        {
            Text = "Se for uma exportação do Notion, extraia o ZIP antes. CSV/bases de dados, " +
                   "propriedades, permissões, automações e vínculos entre páginas não serão " +
                   "reconstruídos. Só anexos referenciados pelo Markdown serão copiados; " +
                   "arquivos soltos permanecem na origem. Links inválidos e falhas serão " +
                   "listados no relatório. Faça backup antes de migrar dados importantes.",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        });
        AddAction("Cancelar", Close, false);
        // The root entry's empty Id becomes null, which the result uses to mean no parent folder.
        AddAction("Importar documentos", () => Close(new ImportFolderChoice(
            string.IsNullOrEmpty((destination.SelectedItem as Folder)?.Id) ? null : ((Folder)destination.SelectedItem!).Id,
            attachments.IsChecked == true)), primary: true);
        Opened += delegate { destination.Focus(); };
    }
}

public sealed class ImportOptionsWindow : AppDialogWindow
{
    public ComboBox Destination { get; }
    public ChoiceCards Conflicts { get; }
    public CheckBox CopyAttachments { get; }

    /// <summary>
    /// Lists the chosen files with a per-file status and closes with ImportOptions; the rows are
    /// recomputed whenever the destination changes.
    /// </summary>
    public ImportOptionsWindow(ImportPreview[] files, IEnumerable<Folder> folders,
        IEnumerable<Note> notes, string? folderId)
        : base("Importar arquivos Markdown", 540)
    {
        CopyAttachments = new CheckBox { Content = "Copiar anexos locais referenciados", IsChecked = true };
        var rows = new StackPanel { Spacing = 4 };
        Body.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 168 });
        Destination = new ComboBox
        {
            ItemsSource = new[] { new Folder("", "Sem pasta", null) }.Concat(folders).ToArray(),
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(Folder.Name)), HorizontalAlignment = HorizontalAlignment.Stretch
        };
        Destination.SelectedItem = Destination.ItemsSource!.Cast<Folder>().FirstOrDefault(x => x.Id == folderId)
            ?? Destination.ItemsSource!.Cast<Folder>().First();
        AutomationProperties.SetName(Destination, "Importar para a pasta");
        // Notes are copied to an array once, so each rerun of Validate does not enumerate the
        // source again.
        var existing = notes.ToArray();
        // Rebuilds every row. The known set starts with the titles already in the target folder,
        // compared without case, and known.Add also catches duplicates within the selection: two
        // files titled "Ideias" into an empty folder mark only the second as a conflict.
        void Validate()
        {
            rows.Children.Clear();
            // An empty Id becomes null so it matches notes whose FolderId is null.
            string? target = (Destination.SelectedItem as Folder)?.Id is { Length: > 0 } x ? x : null;
            var known = existing.Where(n => n.FolderId == target).Select(n => n.Title)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                bool conflict = !known.Add(file.Title);
                var row = new Grid { ColumnDefinitions = new("18,*,Auto"), Margin = new(10, 6) };
                row.Children.Add(Glyph(file.Error != null || conflict ? "\uE193" : "\uE0D0"));
                var title = new TextBlock
                    { Text = Path.GetFileName(file.File), VerticalAlignment = VerticalAlignment.Center,
                      Margin = new(6, 0), TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(title, 1);
                row.Children.Add(title);
                var meta = new TextBlock
                    { VerticalAlignment = VerticalAlignment.Center, FontSize = 11,
                      Text = file.Error != null ? "erro de leitura" :
                          conflict ? "título já existente" :
                          $"{Math.Ceiling(file.Bytes / 1024.0):0} KB · {file.LocalLinks} links locais" };
                Grid.SetColumn(meta, 2);
                row.Children.Add(meta);
                var border = new Border
                    { Child = row, CornerRadius = new(6), BorderThickness = new(1) };
                border.Bind(Border.BorderBrushProperty,
                    this.GetResourceObservable(conflict || file.Error != null ? "Danger" : "Border.Subtle"));
                ToolTip.SetTip(border, file.Error ?? (conflict
                    ? "O conflito depende do título e da pasta escolhida; será conferido novamente ao importar."
                    : file.Title));
                rows.Children.Add(border);
            }
        }
        Destination.SelectionChanged += delegate { Validate(); };
        // Runs once before the controls are added, so the list is filled when the dialog first
        // shows.
        Validate();
        Body.Children.Add(new TextBlock { Text = "Importar para", FontSize = 12, FontWeight = FontWeight.SemiBold });
        Body.Children.Add(Destination);
        Body.Children.Add(new TextBlock { Text = "Quando o título já existir", FontSize = 12, FontWeight = FontWeight.SemiBold });
        // Card order must follow the ImportConflictPolicy values, because SelectedIndex is cast
        // straight to that enum when the result is built; reordering the cards changes which
        // policy a choice sends.
        Conflicts = new ChoiceCards("Política de conflitos", new[]
        {
            new CardChoice("Manter ambas", "Cria uma nova nota, sem alterar a existente.", true),
            new CardChoice("Substituir a existente", "Pré-backup antes de importar; recusa títulos ambíguos.", true),
            new CardChoice("Ignorar arquivo", "Não importa um título já existente nesta pasta.", true)
        }, 0, true);
        Body.Children.Add(Conflicts);
        Body.Children.Add(CopyAttachments);
        Body.Children.Add(new TextBlock
        {
            Text = "Originais não são alterados. Anexos devem estar dentro da pasta do Markdown. Links locais não garantem arquivos válidos; ausentes/rejeitados e erros aparecem no relatório. A prévia não reserva títulos.",
            TextWrapping = TextWrapping.Wrap, FontSize = 12
        });
        var cancel = AddAction("Cancelar", () => Close(), false);
        // The count in the label includes files that show a read error or a conflict.
        AddAction($"Importar {files.Length} arquivos", () => Close(new ImportOptions(
            string.IsNullOrEmpty((Destination.SelectedItem as Folder)?.Id) ? null : ((Folder)Destination.SelectedItem!).Id,
            (ImportConflictPolicy)Conflicts.SelectedIndex, CopyAttachments.IsChecked == true)), primary: true);
        // Focus starts on Cancel rather than on the import button.
        Opened += delegate { cancel.Focus(); };
    }
}
