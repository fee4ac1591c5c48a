/*
 * Holds an activity flag and a SessionState timeline, both publicly writable.
 */
#pragma warning disable 1591

public sealed class PlaybackState
{
    #region private member variables

    public bool IsActive;

    public SessionState Timeline;
    #endregion
}
