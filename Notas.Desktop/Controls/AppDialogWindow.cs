/*
 * Builds a borderless, fixed-width dialog window whose content is a DockPanel: a header with the
 * title and a close button docked at the top, a right-aligned row of action buttons docked at the
 * bottom, and a scrolling body filling the rest. Callers put content into Body and add buttons
 * through AddAction. The close button, the Escape key and header dragging are wired in the
 * constructor. When the window opens, its height is capped to the screen so the body scrolls
 * instead of growing past it.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Notas.Desktop.Controls;

public class AppDialogWindow : Window {
    public StackPanel Body { get; }
    public StackPanel Actions { get; }
    public ScrollViewer BodyScroll { get; }

    /// <summary>
    /// A modal dialog without system chrome: a header with the title and a close button, the
    /// scrolling Body, and the Actions row at the bottom. Its height follows the content.
    /// </summary>
    public AppDialogWindow(string title, double width) {
        Title = title;
        Width = width;
        // Width stays at the value passed in, and height is measured from the content up to the
        // MaxHeight set in Window_Opened.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
        // The title takes the remaining width and trims with an ellipsis, while the close button
        // keeps its natural width in the Auto column. The transparent background makes empty
        // header areas hit-testable, so presses there still reach the drag handler.
        var header = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(20, 14, 12, 4), Background = Brushes.Transparent };
        header.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        var close = new Button { Content = Glyph("\uE1B2") };
        close.Classes.Add("tool");
        ToolTip.SetTip(close, "Fechar (Esc)");
        AutomationProperties.SetName(close, "Fechar");
        close.Click += Cancel_Click;
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        // Without a system title bar the header is where the dialog is dragged.
        header.PointerPressed += (_, e) => BeginMoveDrag(e);
        Body = new StackPanel { Spacing = 12, Margin = new(20, 8) };
        BodyScroll = new ScrollViewer { Content = Body };
        Actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(20, 12, 20, 18) };
        // DockPanel fills its remaining space with the last child by default, so BodyScroll must
        // be added after the header and Actions.
        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(Actions, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(Actions);
        layout.Children.Add(BodyScroll);
        // Key events bubble up from the focused control, so Escape closes the dialog from any
        // child; marking the event handled stops further routing.
        layout.KeyDown += Content_KeyDown;
        Content = layout;
        Opened += Window_Opened;
    }
    /// <summary>
    /// Buttons appear left to right in call order. The button is returned so the caller can change
    /// it later, for example its IsEnabled state.
    /// </summary>
    public Button AddAction(string caption, Action run, bool primary = false) {
        var control = new Button { Content = caption, MinHeight = 32 };
        control.Classes.Add(primary ? "primary" : "secondary");
        control.Click += (_, _) => run();
        Actions.Children.Add(control);
        return control;
    }
    public static TextBlock Glyph(string glyph) => new() { Text = glyph, FontFamily = new("avares://Notas.Desktop/Assets/Fonts#lucide"), FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close();
    private void Content_KeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } }
    private void Window_Opened(object? sender, EventArgs e) {
        var screen = Screens.ScreenFromWindow(this);
        if (screen is not null) {
            // Example: a working area of 1080 pixels at scaling 1.5 is 720 units, minus 32 gives
            // 688, so MaxHeight is 688 and the body gets 558. The body never goes below 120.
            MaxHeight = Math.Min(700, screen.WorkingArea.Height / RenderScaling - 32);
            BodyScroll.MaxHeight = Math.Max(120, MaxHeight - 130);
        }
    }
}
