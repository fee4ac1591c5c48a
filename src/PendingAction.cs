/// <summary>
/// None is 0 and the default, followed by ten device tasks numbered 1 to 10.
/// </summary>
internal enum PendingAction
{
    None,
    ReadAllSlots,
    WriteSlot,
    WriteAllSlots,
    ReadSlot,
    SaveRecords,
    RenameDevice,
    EraseMemory,
    DeleteSlots,
    UpdateFirmware,
    DumpMemory
}
