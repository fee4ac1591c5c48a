using System.Collections.Generic;
using System.Drawing;

internal sealed partial class ColorPalette
{
    private List<Color> primaryColors;

    private List<Color> secondaryColors;

    private List<Color> extraColors;

    private int nextIndex;

    /// <summary>
    /// Six built-in pairs, each passed as two R,G,B triples; in every pair the first triple is a
    /// paler tint of the second.
    /// </summary>
    public ColorPalette()
    {
        primaryColors = new List<Color>(0);
        secondaryColors = new List<Color>(0);
        extraColors = new List<Color>(0);
        AddColorPair(255, 124, 124, 255, 0, 0);
        AddColorPair(165, 231, 28, 0, 160, 0);
        AddColorPair(101, 160, 255, 0, 0, 255);
        AddColorPair(255, 181, 78, 255, 120, 0);
        AddColorPair(255, 140, 230, 175, 36, 175);
        AddColorPair(125, 250, 250, 0, 196, 196);
    }
}
