using System.Collections.Generic;

public sealed class KeyValueEntry
{
    public string uv = string.Empty;
    /// <summary>
    /// uv starts empty, not null. 32 is initial capacity, not a limit.
    /// </summary>
    public List<string> uw = new List<string>(32);

    public KeyValueEntry()
    {
    }
}
