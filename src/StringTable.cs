using System.Globalization;

/// <summary>
/// Stand-in for the program's hidden string table. It decodes nothing: every id gives the
/// placeholder "s" + id, which is distinct for each id and a valid XML name.
/// </summary>
internal static class StringTable
{
    public static string Get(int id)
    {
        return "s" + id.ToString(CultureInfo.InvariantCulture);
    }
}
