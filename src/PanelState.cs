using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// The text lines drawn over the map: they start at Location and step down by Index pixels.
/// </summary>
public struct PanelState
{
    public bool IsVisible;

    public Point Location;

    public int Index;

    public Font Font;

    public List<string> Items;

    public Brush Brush;
}
