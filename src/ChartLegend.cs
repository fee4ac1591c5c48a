/// <summary>
/// The unit choice of the options dialog: the dialog names it by view, the config file by its
/// stored mode, the main window by unit.
/// </summary>
public enum ChartLegend
{
    Auto,
    TopView = Auto,
    Parity = Auto,
    Metric,
    EndView = Metric,
    Checksum = Metric,
    Imperial,
    SideView = Imperial,
    None = Imperial
}
