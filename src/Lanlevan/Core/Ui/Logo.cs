/*
 * The mark in the title bar. There is no logo art: the binding serves a blank placeholder image
 * made in code.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanlevan.Core.Ui;

public static class Logo
{
    static readonly ImageSource Blank = MakeBlank();

    public static System.Windows.Data.Binding Binding() => new() { Source = Blank };

    static ImageSource MakeBlank()
    {
        BitmapSource blank = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
        blank.Freeze();
        return blank;
    }
}
