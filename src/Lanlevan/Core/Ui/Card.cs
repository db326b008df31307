/*
 * A choice the user clicks to switch on and off: a tile (side by side on the choice page) or a row
 * (stacked on the finish page). A tick box shows the state and Changed fires on each switch.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

public sealed class Card : Border
{
    /// <summary>
    /// The tick box; Paint fills it with the text colour when the card is on and leaves it empty
    /// when off.
    /// </summary>
    readonly Border _box;

    public bool IsOn { get; private set; }

    public event Action? Changed;

    public Card(string title, string? hint, bool isOn, bool tile)
    {
        CornerRadius = new CornerRadius(5);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(12);
        Background = Brushes.Transparent;
        Cursor = Cursors.Hand;
        // Tiles are 150 wide with 5 on each side so they sit in a row; rows are 300 wide with 8
        // below so they stack.
        Width = tile ? 150 : 300;
        Margin = tile ? new Thickness(5, 0, 5, 0) : new Thickness(0, 0, 0, 8);

        _box = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            BorderBrush = Look.Outline,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = tile ? new Thickness(0, 0, 0, 10) : new Thickness(0, 2, 12, 0)
        };

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 15, Foreground = Look.Text, TextWrapping = TextWrapping.Wrap });
        if (hint is not null)
            text.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 12,
                Foreground = Look.TextSecondary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });

        var layout = new DockPanel();
        // A tile puts the tick box above the text and a row puts it to the left.
        DockPanel.SetDock(_box, tile ? Dock.Top : Dock.Left);
        layout.Children.Add(_box);
        // The text goes in last, so the DockPanel's last-child fill gives it the remaining space.
        layout.Children.Add(text);
        Child = layout;

        // A click repaints with the opposite state before raising Changed, so handlers already
        // read the new IsOn.
        MouseLeftButtonUp += (_, _) =>
        {
            Paint(!IsOn);
            Changed?.Invoke();
        };
        // The first paint sets IsOn and the colours without raising Changed.
        Paint(isOn);
    }

    /// <summary>
    /// Paint is the only setter of IsOn, so the state and the colours stay in step.
    /// </summary>
    void Paint(bool isOn)
    {
        IsOn = isOn;
        BorderBrush = isOn ? Look.Text : Look.Outline;
        _box.Background = isOn ? Look.Text : Brushes.Transparent;
    }
}
