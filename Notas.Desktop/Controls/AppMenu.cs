/*
 * Builds a themed menu item with the label on the left, an optional shortcut in a monospace column
 * on the right, and a glyph icon. Colours are bound to theme resources, so they follow theme
 * changes. The danger flag switches the label and icon to the "Danger" resource and adds a style
 * class. A click awaits the supplied task.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace Notas.Desktop.Controls;

public static class AppMenu
{
    public static MenuItem Item(string label, string glyph, Func<Task> execute, string shortcut = "", bool danger = false)
    {
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinWidth = 140 };
        var text = new TextBlock
        {
            Text = label,
            MaxWidth = 200,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        layout.Children.Add(text);
        var shortcutBlock = new TextBlock
        {
            Text = shortcut,
            FontSize = 11,
            FontFamily = new FontFamily("avares://Notas.Desktop/Assets/Fonts#IBM Plex Mono"),
            Margin = new Avalonia.Thickness(string.IsNullOrEmpty(shortcut) ? 0 : 12, 0, 0, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        shortcutBlock.Bind(TextBlock.ForegroundProperty, shortcutBlock.GetResourceObservable("Text.Tertiary"));
        Grid.SetColumn(shortcutBlock, 1);
        layout.Children.Add(shortcutBlock);
        var iconBlock = AppDialogWindow.Glyph(glyph);
        var item = new MenuItem { Header = layout, Icon = iconBlock, Height = 30, Padding = new Avalonia.Thickness(8, 3) };
        AutomationProperties.SetName(item, label);
        // Resources are looked up through the item, so they resolve from the item's place in the
        // visual tree and its theme.
        text.Bind(TextBlock.ForegroundProperty, item.GetResourceObservable(danger ? "Danger" : "Text.Primary"));
        iconBlock.Bind(TextBlock.ForegroundProperty, item.GetResourceObservable(danger ? "Danger" : "Text.Secondary"));
        if (danger) item.Classes.Add("danger-action");
        item.Click += async (_, _) => await execute();
        return item;
    }
}
