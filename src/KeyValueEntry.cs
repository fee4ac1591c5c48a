using System.Collections.Generic;

public sealed class KeyValueEntry
{
    public string Key = string.Empty;
    /// <summary>
    /// Key starts empty, not null. 32 is initial capacity, not a limit.
    /// </summary>
    public List<string> Values = new List<string>(32);

    public KeyValueEntry()
    {
    }
}
