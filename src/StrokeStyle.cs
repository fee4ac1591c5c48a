using System.Drawing;

/// <summary>
/// The line drawn on the map while a track is shifted, from Start to End.
/// </summary>
public struct StrokeStyle
{
    public PointD Start;

    public PointD End;

    public Color Color;

    public int TrackIndex;

    public bool Visible;
}
