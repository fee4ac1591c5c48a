/// <summary>
/// Which memory the dump dialog asks for: None when it was closed without a choice.
/// </summary>
public enum ChunkBuffer
{
    None,
    Flash
}
