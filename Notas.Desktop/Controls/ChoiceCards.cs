/*
 * Shows mutually exclusive options as card-styled radio buttons, one per CardChoice, all in one
 * group. Checking a card stores its position in SelectedIndex and raises Selected. The constructor
 * ends by applying the initial selection. That raises Selected before any outside handler can
 * subscribe, so callers read SelectedIndex for the starting value. If the requested card is
 * disabled or out of range, nothing is checked and SelectedIndex stays at its default of 0.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace Notas.Desktop.Controls;

public sealed record CardChoice(string Title, string Description, bool Enabled = true);

// Escolha exclusiva em tratamento de cartão: lista vertical por padrão; compacta usa layout horizontal.
public sealed class ChoiceCards : StackPanel
{
    /// <summary>
    /// Kept in the same order as Children, so a card's position here is the index reported by
    /// Selected.
    /// </summary>
    readonly List<RadioButton> choices = new();
    public int SelectedIndex { get; private set; }
    public event Action<int>? Selected;

    public ChoiceCards(string name, IEnumerable<CardChoice> options, int selected = 0, bool compact = false)
    {
        Spacing = 6; Orientation = compact ? Orientation.Horizontal : Orientation.Vertical;
        AutomationProperties.SetName(this, name);
        // A fresh group name per instance means two ChoiceCards in one window don't uncheck each
        // other's cards.
        var group = Guid.NewGuid().ToString("N");
        foreach (var option in options)
        {
            // The count is read before the card is added, so the first card captures 0, the second
            // 1, and so on.
            int index = choices.Count;
            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(new TextBlock { Text = option.Title, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap });
            // Compact mode hides the description visually, but it is still exposed as help text
            // for assistive tools.
            var description = new TextBlock { Text = option.Description, FontSize = 12, TextWrapping = TextWrapping.Wrap, IsVisible = !compact };
            description.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("Text.Secondary"));
            content.Children.Add(description);
            var radio = new RadioButton
            {
                Content = content, GroupName = group, IsEnabled = option.Enabled,
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = compact ? new Avalonia.Thickness(6, 7) : new Avalonia.Thickness(12, 10),
                BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(8),
                FontSize = compact ? 11.5 : 13
            };
            radio.Classes.Add("choice-card");
            AutomationProperties.SetName(radio, option.Title);
            AutomationProperties.SetHelpText(radio, option.Description);
            // Reacts only when this card becomes checked; the previously checked card becoming
            // unchecked raises nothing.
            radio.IsCheckedChanged += (_, _) => { if (radio.IsChecked == true) { SelectedIndex = index; Selected?.Invoke(index); } };
            choices.Add(radio);
            Children.Add(radio);
        }
        Select(selected);
    }

    public void Select(int index)
    {
        // Out-of-range or disabled indexes are ignored: with three options, Select(5) or
        // Select(-1) leaves the current card checked.
        if (index >= 0 && index < choices.Count && choices[index].IsEnabled) choices[index].IsChecked = true;
    }
}
