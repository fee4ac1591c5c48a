using System.Collections.Generic;
using System.IO.Ports;

/// <summary>
/// The controller of the Legacy and Simple loggers, and the one every port is probed with first.
/// </summary>
internal sealed class SerialDeviceController : ControllerBase
{
    public SerialDeviceController()
    {
        Dispatcher = new EventDispatcher();
        Dispatcher.StatusEnabled = true;
        Port = new SerialPort();
        Port.BaudRate = 500000;
        Mode = DeviceKind.Serial;
        DeviceName = string.Empty;
        Address = string.Empty;
        Label = string.Empty;
        Description = string.Empty;
        InitializeState();
        Slots = new SlotTable[15];
        for (int slot = 0; slot < Slots.Length; slot++)
        {
            Slots[slot] = new SlotTable();
        }
    }

    // The wire. The existing code fixes PacketBuilder's requests (00 30 n and 00 32 lo hi), the
    // 0x10 blocks of StreamParser, RecordFileParser's firmware messages and the record and slot
    // layouts; the rest is this choice. The line is 500000 baud 8N1, as for the Standard logger.
    // A request is 00, the command id, then its arguments with every 0 doubled, as PacketBuilder
    // writes them, so 00 and a non-zero byte always start a request; a Standard logger ignores
    // them. The logger answers as the Standard one does (SerialController): a FrameCodec frame of
    // the same id whose first data byte is 0 when done, bulk data first as 0x10 blocks.
    //   0x30 record (1 byte, PacketBuilder.BuildFrameBytes): the record's samples as blocks
    //   0x31 header (LE16 record): the record's 4096-byte header as blocks
    //   0x32 record (LE16, PacketBuilder.BuildPacket): as 0x30, for loggers whose info says so
    //   0x33 probe: answers kind (1 Legacy, 2 Simple), DeviceName and Address (ASCII ending in 0)
    //   0x34 connect
    //   0x35 info: answers DeviceName, Address, Label, Description (ASCII ending in 0), Count and
    //        flags (bit 0 the 0x32 read, bit 1 data held)
    //   0x36 debug info, 0x37 reset the debug counters
    //   0x38 record list: answered as the Standard logger's 0x21; Size holds the samples alone
    //   0x39 slot (1 byte): answers the slot's 160 bytes
    //   0x3A write slot: index and the 177-byte record
    //   0x3B delete slots (LE16): bit n set deletes slot n
    //   0x3C name: 22 ASCII bytes
    //   0x3D erase memory
    //   0x3E enter the bootloader (Simple)
    //   0x3F firmware message: LE16 length and one message of the firmware file
    private const byte RecordId = 0x30;
    private const byte HeaderId = 0x31;
    private const byte ExtendedRecordId = 0x32;
    private const byte ProbeId = 0x33;
    private const byte ConnectId = 0x34;
    private const byte InfoId = 0x35;
    private const byte DebugInfoId = 0x36;
    private const byte ResetDebugId = 0x37;
    private const byte RecordListId = 0x38;
    private const byte SlotId = 0x39;
    private const byte WriteSlotId = 0x3A;
    private const byte DeleteSlotsId = 0x3B;
    private const byte NameId = 0x3C;
    private const byte EraseId = 0x3D;
    private const byte BootloaderId = 0x3E;
    private const byte FirmwareId = 0x3F;

    protected override bool Supports(DeviceCommand command)
    {
        switch (command)
        {
            case DeviceCommand.Reset:
            case DeviceCommand.Connect:
            case DeviceCommand.ReadInfo:
            case DeviceCommand.ReadDebugInfo:
            case DeviceCommand.ResetDebug:
            case DeviceCommand.ReadRecordList:
            case DeviceCommand.ReadHeader:
            case DeviceCommand.ReadRecord:
            case DeviceCommand.ReadRecordExtended:
            case DeviceCommand.ReadAllSlots:
            case DeviceCommand.ReadSlot:
            case DeviceCommand.WriteSlot:
            case DeviceCommand.DeleteSlots:
            case DeviceCommand.SetName:
            case DeviceCommand.EraseMemory:
            case DeviceCommand.EnterBootloader:
            case DeviceCommand.ProgramFirmware:
                return true;
        }
        return false;
    }

    protected override bool Execute(DeviceCommand command, object argument)
    {
        switch (command)
        {
            case DeviceCommand.Reset:
                // Well inside the 500 ms that the scan waits for every probe.
                List<byte> probe = Exchange(ProbeId, Request(ProbeId), 200);
                if (probe == null)
                    return false;
                Mode = probe[0] == 2 ? DeviceKind.Simple : DeviceKind.Legacy;
                int position = 1;
                DeviceName = ReadText(probe, ref position);
                Address = ReadText(probe, ref position);
                IsPresent = true;
                return true;
            case DeviceCommand.Connect:
                return Exchange(ConnectId, Request(ConnectId), 1000) != null;
            case DeviceCommand.ReadInfo:
                int flags = ReadIdentity(InfoId, Request(InfoId), 1000);
                UsesExtendedRead = (flags & 1) != 0;
                HasData = (flags & 2) != 0;
                return flags >= 0;
            case DeviceCommand.ReadDebugInfo:
                return Exchange(DebugInfoId, Request(DebugInfoId), 1000) != null;
            case DeviceCommand.ResetDebug:
                return Exchange(ResetDebugId, Request(ResetDebugId), 1000) != null;
            case DeviceCommand.ReadRecordList:
                return ReadRecordList(RecordListId, Request(RecordListId));
            case DeviceCommand.ReadHeader:
                int record = (int)argument;
                return Read(HeaderId, Request(HeaderId, (byte)record, (byte)(record >> 8)), 4096);
            case DeviceCommand.ReadRecord:
                return Read(RecordId, RequestBuilder.BuildFrameBytes((int)argument), Records[(int)argument].Size);
            case DeviceCommand.ReadRecordExtended:
                return Read(ExtendedRecordId, RequestBuilder.BuildPacket((int)argument), Records[(int)argument].Size);
            case DeviceCommand.ReadAllSlots:
                for (int slot = 0; slot < Slots.Length; slot++)
                {
                    if (SelectedSlots[slot] && !ReadSlotRecord(slot, SlotId, Request(SlotId, (byte)slot)))
                        return false;
                    SlotsRead = slot + 1;
                }
                SlotsRead = 16;
                return true;
            case DeviceCommand.ReadSlot:
                return ReadSlotRecord((int)argument, SlotId, Request(SlotId, (byte)(int)argument));
            case DeviceCommand.WriteSlot:
                List<byte> slotRecord = SlotRecord(SlotIndex);
                return slotRecord != null && Exchange(WriteSlotId, Request(WriteSlotId, slotRecord.ToArray()), 2000) != null;
            case DeviceCommand.DeleteSlots:
                int mask = 0;
                for (int slot = 0; slot < SelectedSlots.Length; slot++)
                {
                    if (SelectedSlots[slot])
                        mask |= 1 << slot;
                }
                return Exchange(DeleteSlotsId, Request(DeleteSlotsId, (byte)mask, (byte)(mask >> 8)), 2000) != null;
            case DeviceCommand.SetName:
                string name = DeviceName.PadRight(22).Substring(0, 22);
                return Exchange(NameId, Request(NameId, System.Text.Encoding.ASCII.GetBytes(name)), 2000) != null;
            case DeviceCommand.EraseMemory:
                return Exchange(EraseId, Request(EraseId), 30000) != null;
            case DeviceCommand.EnterBootloader:
                return Exchange(BootloaderId, Request(BootloaderId), 2000) != null;
            case DeviceCommand.ProgramFirmware:
                Firmware = (RecordFileParser)argument;
                for (int message = 0; message < Firmware.Messages.Count && IsRunning; message++)
                {
                    List<byte> data = new List<byte> { (byte)Firmware.Messages[message].Count, (byte)(Firmware.Messages[message].Count >> 8) };
                    data.AddRange(Firmware.Messages[message]);
                    if (Exchange(FirmwareId, Request(FirmwareId, data.ToArray()), 5000) == null)
                        return false;
                    Progress = (message + 1) * 100 / Firmware.Messages.Count;
                }
                return IsRunning;
        }
        return false;
    }

    /// <summary>
    /// ReadBuffer gets the blocks joined, and ReadLength the number of bytes that count.
    /// </summary>
    private bool Read(byte id, byte[] request, int size)
    {
        List<byte> bytes = ReadBlocks(id, request, size);
        if (bytes == null)
            return false;
        ReadBuffer = bytes.ToArray();
        return true;
    }

    /// <summary>
    /// 00 and the id, then the arguments with every 0 doubled, as PacketBuilder writes them.
    /// </summary>
    private static byte[] Request(byte id, params byte[] arguments)
    {
        List<byte> request = new List<byte> { 0, id };
        foreach (byte argument in arguments)
        {
            request.Add(argument);
            if (argument == 0)
                request.Add(0);
        }
        return request.ToArray();
    }
}
