using System.Collections.Generic;

/// <summary>
/// The name-to-case tables SlotTable builds on first use and keeps for later calls.
/// </summary>
internal static class CodeTables
{
    public static Dictionary<string, int> Sections;

    public static Dictionary<string, int> HeaderFields;
}
