/// <summary>
/// PC7300 is an alias of TrackShift, so both equal 3; Idle is the default.
/// </summary>
public enum SessionState
{
    Idle,
    Playing,
    MarkerEdit,
    TrackShift,
    PC7300 = TrackShift
}
