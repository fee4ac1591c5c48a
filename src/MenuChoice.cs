/// <summary>
/// The answer to the status notice: bf is none yet, be opens the site, bd is "don't show again",
/// Undecided is closed without a choice.
/// </summary>
public enum MenuChoice
{
    bf,
    be,
    bd,
    Undecided
}
