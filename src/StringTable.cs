using System.Globalization;

/// <summary>
/// Stand-in for the program's hidden string table. It decodes nothing: every id gives the
/// placeholder "s" + id, which is distinct for each id and a valid XML name. wp and Get are one
/// accessor under two names.
/// </summary>
internal static class StringTable
{
    public static string wp(int id)
    {
        return Get(id);
    }

    public static string Get(int id)
    {
        return "s" + id.ToString(CultureInfo.InvariantCulture);
    }
}
