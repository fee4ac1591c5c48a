using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// The text lines drawn over the map: they start at Location and step down by LineStep pixels.
/// </summary>
public struct PanelState
{
    public bool IsVisible;

    public Point Location;

    public int LineStep;

    public Font Font;

    public List<string> Items;

    public Brush Brush;
}
