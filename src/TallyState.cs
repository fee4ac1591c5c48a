/// <summary>
/// Holds a chunk buffer together with two counts.
/// </summary>
public sealed class TallyState
{
    /// <summary>
    /// The chunk buffer the counts refer to.
    /// </summary>
    public ChunkBuffer Source;
    /// <summary>
    /// The first count.
    /// </summary>
    public int FirstCount;
    /// <summary>
    /// The second count.
    /// </summary>
    public int SecondCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="TallyState"/> class.
    /// </summary>
    public TallyState()
    {
    }
}
