/*
 * A dialog that filters a fixed list of palette entries as the user types, keeping entries whose
 * label contains every search term. Results are ordered actions, then folders, then everything
 * else, capped at 50. Each refresh records the first entry of each Kind so the item template can
 * draw a group header band above it. The dialog closes with the chosen entry when a row is clicked
 * or Enter is pressed on the highlighted one; Escape closes with no result. Up and Down move the
 * highlight while typing focus stays in the query box.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using Notas.Core;
using Notas.Application;
using System.Linq;

namespace Notas.Desktop.Controls;

public sealed class CommandPaletteWindow : AppDialogWindow
{
    public TextBox Query { get; }
    public ListBox Results { get; }

    /// <summary>
    /// Must be rebuilt before ItemsSource is assigned, because BuildEntry reads it while the list
    /// creates rows.
    /// </summary>
    readonly HashSet<PaletteEntry> groupStarts = new();
    PaletteEntry[] filtered = Array.Empty<PaletteEntry>();
    PaletteEntry[] all = Array.Empty<PaletteEntry>();
    /// <summary>
    /// Shown in place of the list whenever the filter leaves nothing.
    /// </summary>
    TextBlock empty = new();

    /// <summary>
    /// Lists the entries under a query box; the dialog's result is the chosen entry, or null.
    /// </summary>
    public CommandPaletteWindow(IEnumerable<PaletteEntry> entries, string title = "Comandos", double width = 560) : base(title, width)
    {
        all = entries.ToArray();
        Query = new TextBox { Watermark = "Buscar ações, pastas e notas", MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(Query, "Buscar ações, pastas e notas");
        Results = new ListBox { ItemTemplate = new FuncDataTemplate<PaletteEntry>(BuildEntry), MaxHeight = 420, Background = Brushes.Transparent };
        AutomationProperties.SetName(Results, "Resultados");
        empty.Text = "Nada encontrado.";
        empty.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Text.Tertiary"));
        Body.Children.Add(Query);
        Body.Children.Add(Results);
        Body.Children.Add(empty);
        Query.TextChanged += OnQueryChanged;
        Opened += FocusQuery;
        // Tunnelling sees Up, Down and Enter before the query box and the list handle them.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Fills the list for the initial empty query so the dialog opens populated.
        Refresh();
    }

    /// <summary>
    /// Posted to the UI thread so focus is set after the Opened handling finishes.
    /// </summary>
    void FocusQuery(object? _, EventArgs __) => Dispatcher.UIThread.Post(() => Query.Focus());
    void FocusQuery() => Query.Focus();

    /// <summary>
    /// Any kind other than "Ação" or "Pasta" sorts last alongside notes; OrderBy is stable, so
    /// entries keep their input order within a rank.
    /// </summary>
    static int KindOrder(PaletteEntry x) => x.Kind switch { "Ação" => 0, "Pasta" => 1, _ => 2 };

    Control BuildEntry(PaletteEntry? entry, INameScope _)
    {
        if (entry is null) return new TextBlock();
        var stack = new StackPanel();
        if (groupStarts.Contains(entry))
        {
            var header = new TextBlock
            {
                Text = entry.Kind switch { "Ação" => "Ações", "Pasta" => "Pastas", _ => "Notas" },
                FontSize = 11.5, FontWeight = FontWeight.Medium, Margin = new Avalonia.Thickness(10, 6, 10, 6)
            };
            header.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Text.Tertiary"));
            // The negative horizontal margin stretches the band 8 units past each side of the row.
            var band = new Border { Child = header, Margin = new Avalonia.Thickness(-8, 0) };
            band.Bind(Border.BackgroundProperty, this.GetResourceObservable("Bg.Sunken"));
            stack.Children.Add(band);
        }
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*,Auto"), Height = 34 };
        // Entries without their own glyph get a fixed one chosen by Kind, with a shared fallback
        // for unrecognised kinds.
        var glyph = string.IsNullOrEmpty(entry.Glyph)
            ? entry.Kind switch { "Pasta" => "\uE0DC", "Nota" => "\uE0D0", _ => "\uE176" }
            : entry.Glyph;
        row.Children.Add(AppDialogWindow.Glyph(glyph));
        var label = new TextBlock
        {
            Text = entry.Label, Margin = new Avalonia.Thickness(8, 0),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        var shortcut = new TextBlock
        {
            Text = entry.Shortcut, FontFamily = new FontFamily("avares://Notas.Desktop/Assets/Fonts#IBM Plex Mono"), FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        shortcut.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Text.Tertiary"));
        Grid.SetColumn(shortcut, 2);
        row.Children.Add(shortcut);
        var button = new Button
        {
            Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Avalonia.Thickness(0), BorderThickness = new Avalonia.Thickness(0), Height = 34,
            Background = Brushes.Transparent
        };
        AutomationProperties.SetName(button, entry.Label);
        // For Kind "Nota" with shortcut "Ctrl+N" this reads "Nota · Ctrl+N"; an empty shortcut
        // leaves just "Nota".
        AutomationProperties.SetHelpText(button, entry.Kind + (entry.Shortcut.Length > 0 ? " · " + entry.Shortcut : ""));
        button.Click += (_, _) => Close(entry);
        stack.Children.Add(button);
        return stack;
    }

    void Refresh()
    {
        var terms = SearchText.Terms(Query.Text ?? "");
        // Filtering happens before sorting and sorting before Take. With 3 matching actions and 60
        // matching notes, the list shows the 3 actions plus the first 47 notes. If the query
        // yields no terms, All over an empty sequence is true, so every entry passes.
        filtered = all.Where(x => terms.All(term => SearchText.Find(x.Label, term).Count > 0)).OrderBy(KindOrder).Take(50).ToArray();
        groupStarts.Clear();
        // GroupBy keeps first-occurrence order, so First() is the topmost filtered entry of each
        // Kind.
        foreach (var group in filtered.GroupBy(x => x.Kind)) groupStarts.Add(group.First());
        Results.ItemsSource = filtered;
        // Each keystroke moves the highlight back to the top result, or clears it when nothing
        // matches.
        Results.SelectedIndex = filtered.Length != 0 ? 0 : -1;
        empty.IsVisible = filtered.Length == 0;
        Results.IsVisible = filtered.Length != 0;
    }

    void OnQueryChanged(object? _, TextChangedEventArgs __) => Refresh();

    void OnKeyDown(object? _, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        // Enter closes with the highlighted entry; with no highlight it falls through.
        if (e.Key == Key.Enter && Results.SelectedItem is PaletteEntry chosen) { Close(chosen); e.Handled = true; return; }
        // Arrows are taken over only while focus is in the query box; otherwise the list handles
        // them itself.
        if (Query.IsKeyboardFocusWithin && (e.Key is Key.Up or Key.Down) && filtered.Length != 0)
        {
            // Clamping pins the highlight at the ends: with 3 results, Down at index 2 gives 3,
            // which is clamped back to 2.
            Results.SelectedIndex = Math.Clamp(Results.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, filtered.Length - 1);
            Results.ScrollIntoView(Results.SelectedItem!);
            e.Handled = true;
        }
    }
}
