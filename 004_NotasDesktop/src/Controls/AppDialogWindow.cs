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
    /// <summary>
    /// Sizes are capped once when opened, using the screen the window is on.
    /// </summary>
    private void Window_Opened(object? sender, EventArgs e) {
        var screen = Screens.ScreenFromWindow(this);
        if (screen is not null) {
            // WorkingArea is in physical pixels, so dividing by RenderScaling gives layout units;
            // at 2× a 1400-pixel-tall area becomes 700 - 32 = 668.
            MaxHeight = Math.Min(700, screen.WorkingArea.Height / RenderScaling - 32);
            // Leaves 130 units for the rest of the dialog but never shrinks the body below 120.
            BodyScroll.MaxHeight = Math.Max(120, MaxHeight - 130);
        }
    }
}
