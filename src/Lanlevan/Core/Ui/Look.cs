/*
 * The shared dark look: colours, the font, the close glyph and the text and button pieces every
 * page is built from.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanlevan.Core.Ui;

public static class Look
{
    /// <summary>
    /// Each brush comes from Solid and is frozen, so one instance can be shared by every control on
    /// every page.
    /// </summary>
    public static readonly Brush Bg = Solid(0x0F, 0x10, 0x13);
    public static readonly Brush Active = Solid(0x1B, 0x1D, 0x22);
    public static readonly Brush Outline = Solid(0x34, 0x37, 0x3F);
    public static readonly Brush Text = Solid(0xF2, 0xF3, 0xF5);
    public static readonly Brush TextSecondary = Solid(0x9A, 0x9E, 0xA8);
    public static readonly Brush TextFootnote = Solid(0x62, 0x66, 0x70);
    public static readonly Brush Danger = Solid(0xF0, 0x5A, 0x5A);

    public static readonly FontFamily Font = new("Segoe UI");

    /// <summary>A filled X in a 24x24 box: two crossed bars drawn as one closed outline.</summary>
    public static readonly Geometry Close = Frozen(Geometry.Parse(
        "M7.05 5.64 L12 10.59 L16.95 5.64 L18.36 7.05 L13.41 12 L18.36 16.95 L16.95 18.36 " +
        "L12 13.41 L7.05 18.36 L5.64 16.95 L10.59 12 L5.64 7.05 Z"));

    /// <summary>
    /// Each call builds a new TextBlock, since one element can have only one parent; the title is
    /// centred and wraps inside 20 of margin on each side.
    /// </summary>
    public static TextBlock StepTitle(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Foreground = Text,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(20, 0, 20, 6)
    };

    /// <summary>
    /// This uses the same centred, wrapping layout as StepTitle, in smaller secondary text with
    /// slightly wider side margins.
    /// </summary>
    public static TextBlock StepHint(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = TextSecondary,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(24, 0, 24, 4)
    };

    /// <summary>A rounded button; the primary one is filled, the other only outlined. Disabled shows faded.</summary>
    public static Button OutlineButton(string text, bool primary)
    {
        // The template replaces the default button chrome with one rounded Border: filled and
        // edged with the text colour when primary, and only outlined when not.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.PaddingProperty, new Thickness(20, 7, 20, 7));
        border.SetValue(Border.BorderBrushProperty, primary ? Text : Outline);
        border.SetValue(Border.BackgroundProperty, primary ? Text : Brushes.Transparent);
        // The ContentPresenter shows the button's Content string, centred inside the border's
        // padding.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(presenter);

        var button = new Button
        {
            Content = text,
            MinWidth = 110,
            Foreground = primary ? Bg : Text,
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border }
        };
        // The custom template has no disabled look, so the button fades to 0.4 opacity while
        // disabled and returns to full opacity when enabled again.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.4;
        return button;
    }

    static Brush Solid(byte r, byte g, byte b) => Frozen(new SolidColorBrush(Color.FromRgb(r, g, b)));

    /// <summary>
    /// This freezes the object in place and returns that same object, so it can be used inline in
    /// field initialisers such as Solid and Close.
    /// </summary>
    static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
