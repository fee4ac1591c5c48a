using System.Drawing;

/// <summary>
/// Stand-in for the program's hidden resources: the timeline row's background picture is not
/// available, so a blank bitmap of the row's size (216 x 115), filled with the row's panel
/// colour, takes its place.
/// </summary>
internal static class ResourceAccessor
{
    public static Bitmap GetBitmap()
    {
        Bitmap bitmap = new Bitmap(216, 115);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.FromArgb(0, 32, 67));
        }
        return bitmap;
    }
}
