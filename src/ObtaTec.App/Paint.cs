using System.Windows.Media;

namespace ObtaTec.App;

/// <summary>As cores de texto e de linha da casa, usadas pela janela principal e pelas da licença.</summary>
internal static class Paint
{
    public static readonly Brush Muted = Pincel(0x6B, 0x72, 0x80);
    public static readonly Brush Blue = Pincel(0x1D, 0x4E, 0xD8);
    public static readonly Brush Line = Pincel(0xD1, 0xD5, 0xDB);
    public static readonly Brush ErrFg = Pincel(0xB9, 0x1C, 0x1C);
    public static readonly Brush Text = Pincel(0x11, 0x18, 0x27);

    private static Brush Pincel(byte r, byte g, byte b)
    {
        var p = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush is read-only and can be shared across threads. These static brushes are
        // shared by every window that uses them.
        p.Freeze();
        return p;
    }
}
