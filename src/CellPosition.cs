/// <summary>
/// Holds two ints: the constructor stores row in First and size in Second.
/// </summary>
public struct CellPosition
{
    public int First;
    public int Second;

    public CellPosition(int row, int size)
    {
        First = row;
        Second = size;
    }
}
