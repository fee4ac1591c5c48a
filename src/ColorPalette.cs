/*
 * Keeps two colour lists filled in step by AddColorPair and hands out entries in turn through one
 * index shared by every getter, so a track colour and a lap colour read without moving on come
 * from the same pair.
 */
using System.Collections.Generic;
using System.Drawing;

internal sealed partial class ColorPalette
{
    private List<Color> primaryColors;

    private List<Color> secondaryColors;

    private List<Color> extraColors;

    /// <summary>
    /// Position of the next pair, kept between 0 and the list size minus one by Next; Reset sets it
    /// back to 0.
    /// </summary>
    private int nextIndex;

    public ColorPalette()
    {
        primaryColors = new List<Color>(0);
        secondaryColors = new List<Color>(0);
        extraColors = new List<Color>(0);
        // Six pairs, so the seventh call that moves on returns the first pair again.
        AddColorPair(255, 124, 124, 255, 0, 0);
        AddColorPair(165, 231, 28, 0, 160, 0);
        AddColorPair(101, 160, 255, 0, 0, 255);
        AddColorPair(255, 181, 78, 255, 120, 0);
        AddColorPair(255, 140, 230, 175, 36, 175);
        AddColorPair(125, 250, 250, 0, 196, 196);
    }

    public void AddColorPair(int r1, int g1, int b1, int r2, int g2, int b2)
    {
        primaryColors.Add(Color.FromArgb(r1, g1, b1));
        secondaryColors.Add(Color.FromArgb(r2, g2, b2));
    }

    /// <summary>
    /// The getters share one position: true peeks the current pair, false returns it and moves on
    /// to the next, wrapping after the last.
    /// </summary>
    public Color TrackColor(bool peek)
    {
        return Next(primaryColors, peek);
    }

    public Color LapColor(bool peek)
    {
        return Next(secondaryColors, peek);
    }

    public Color MarkerColor(bool peek)
    {
        return Next(secondaryColors, peek);
    }

    public void Reset()
    {
        nextIndex = 0;
    }

    private Color Next(List<Color> colors, bool peek)
    {
        // The modulo keeps the index inside the list; an empty list would divide by zero, but the
        // six constructor pairs keep both lists filled.
        Color color = colors[nextIndex % colors.Count];
        if (!peek)
        {
            nextIndex = (nextIndex + 1) % colors.Count;
        }
        return color;
    }
}
