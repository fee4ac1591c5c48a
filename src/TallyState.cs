/// <summary>
/// The memory and the range of 4096-byte units that the dump dialog asks for.
/// </summary>
public sealed class TallyState
{
    /// <summary>
    /// The memory the units are read from.
    /// </summary>
    public ChunkBuffer Source;
    /// <summary>
    /// The first unit.
    /// </summary>
    public int FirstUnit;
    /// <summary>
    /// The last unit, included.
    /// </summary>
    public int LastUnit;

    /// <summary>
    /// Initializes a new instance of the <see cref="TallyState"/> class.
    /// </summary>
    public TallyState()
    {
    }
}
