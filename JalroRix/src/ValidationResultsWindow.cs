/*
 * Builds a resizable white window that shows a heading, a list of issue strings and a Close
 * button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalroRix;

sealed class ValidationResultsWindow : Window
{
    internal ValidationResultsWindow(string heading, string[] issues)
    {
        Title = "Question Check";
        Width = 900;
        Height = 620;
        MinWidth = 700;
        MinHeight = 450;
        Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(20) };
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true, Width = 100, Height = 36, HorizontalAlignment = HorizontalAlignment.Right };
        // Close and the heading are docked before the ListBox is added because the DockPanel lets
        // its last child fill the leftover space, so reordering would stretch the wrong element.
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        var lead = new TextBlock { Text = heading, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(lead, Dock.Top);
        root.Children.Add(lead);
        // An empty issues array shows one success line instead of a blank list.
        root.Children.Add(new ListBox { ItemsSource = issues.Length == 0 ? new[] { "All database questions look fine!" } : issues, FontSize = 15, Padding = new Thickness(8) });
        Content = root;
    }
}
