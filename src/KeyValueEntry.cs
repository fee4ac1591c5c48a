using System.Collections.Generic;

public sealed class KeyValueEntry
{
    public string Title = string.Empty;
    /// <summary>
    /// Title starts empty, not null. 32 is initial capacity, not a limit.
    /// </summary>
    public List<string> Tags = new List<string>(32);

    public KeyValueEntry()
    {
    }
}
