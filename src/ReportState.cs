/// <summary>
/// Two states: bf is 0 and the default, and be is 1.
/// </summary>
public enum ReportState
{
    bf,
    be
}
