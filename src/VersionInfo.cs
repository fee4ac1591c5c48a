/// <summary>
/// Returns the fixed build number 9 and a product name taken from StringTable.
/// </summary>
internal sealed class VersionInfo
{
    public VersionInfo()
    {
    }

    public int GetBuildNumber()
    {
        return 9;
    }

    public string GetProductName()
    {
        return StringTable.Get(-23635752);
    }
}
