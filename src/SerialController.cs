using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

internal sealed partial class SerialController : ControllerBase
{
    public SlotTable[] Channels2;
    public bool[] Selected;
    public int Status = -1;
    public string Notes = string.Empty;
    public List<string> Tags2;
    public int Capacity;
    public SlotTable Primary2;
    public bool IsRunning2;
    public bool IsOpen = true;
    private string pendingLine;
    private ResetCommand resetCommand = new ResetCommand();
    private DeviceInfoResponse deviceInfoResponse = new DeviceInfoResponse();
    private ThresholdCommand thresholdCommand = new ThresholdCommand();
    private ProbeResponse probeResponse = new ProbeResponse();
    private ClearBufferCommand clearBufferCommand = new ClearBufferCommand();
    private LapTableResponse lapTableResponse = new LapTableResponse();
    private NameCommand nameCommand = new NameCommand();
    private ModelResponse modelResponse = new ModelResponse();
    private IdentityCommand identityCommand = new IdentityCommand();
    private IdentityResponse identityResponse = new IdentityResponse();
    private DataBlockCommand dataBlockCommand = new DataBlockCommand();
    private StatusResponse statusResponse = new StatusResponse();
    private ConfigCommand configCommand = new ConfigCommand();
    private NotificationResponse notificationResponse = new NotificationResponse();
    private FirmwareUploadCommand firmwareUploadCommand = new FirmwareUploadCommand();
    private FirmwareResponse firmwareResponse = new FirmwareResponse();
    private NestedFrameCommand nestedFrameCommand = new NestedFrameCommand();
    private CounterResponse counterResponse = new CounterResponse();
    private ModeCommand modeCommand = new ModeCommand();
    private ModeResponse modeResponse = new ModeResponse();
    public byte[] Header = new byte[0];
    public byte[] Footer = new byte[0];
    private FrameCodec frameCodec = new FrameCodec();
    /// <summary>
    /// Sets up the port as 500000 baud, 8 data bits, no parity, one stop bit; the device must use
    /// the same framing.
    /// </summary>
    public SerialController()
    {
        Dispatcher = new EventDispatcher();
        Dispatcher.StatusEnabled = true;
        Port = new SerialPort(StringTable.Get(-23640012), 500000, Parity.None, 8, StopBits.One);
        // 4 MiB receive buffer. At 500000 baud (about 50,000 bytes/s with start and stop bits) it
        // holds roughly 84 s of unread data. SerialPort accepts this only before the port is
        // opened.
        Port.ReadBufferSize = 4194304;
        Mode = DeviceKind.Serial;
        Address = string.Empty;
        Label = string.Empty;
        Description = string.Empty;
        // Runs after the identity strings are set to empty, so they are non-null when it runs.
        InitializeState();
        Selected = new bool[15];
        for (int index = 0; index < Selected.Length; index++)
        {
            Selected[index] = false;
        }
        Tags2 = new List<string>();
        // Fifteen slots, matching Selected; each slot gets its own SlotTable and is never null.
        Slots = new SlotTable[15];
        for (int slot = 0; slot < Slots.Length; slot++)
        {
            Slots[slot] = new SlotTable();
        }
    }

    // The wire. The existing code fixes the FrameCodec frames, the 0x10 blocks of StreamParser and
    // the record and slot layouts; the rest is this choice. A command is a frame with one of the
    // ids below. The logger answers with a frame of the same id whose first data byte is 0 when
    // the command is done (anything else refuses it), followed by the answer's data. Bulk data
    // comes first as 0x10 blocks of 1024 bytes, numbered from 0, the last one flagged.
    //   0x20 identity: answers DeviceName, Address, Label, Description (each ASCII ending in 0),
    //        Count and 1 for a logger in its bootloader, else 0
    //   0x21 record list: answers a LE16 count, then each record: LE16 year, month, day, hour,
    //        minute, second, kind (2 = with its 4096-byte header), flags (bit 0 selectable, bit 1
    //        miles), LE32 size in bytes and its tag (ASCII ending in 0)
    //   0x22 record: LE16 record, header flag; the record comes as blocks
    //   0x23 slot: index; answers the slot's 160 bytes (all 0xFF when it is empty)
    //   0x24 write slot: index and the 177-byte record; the logger keeps the first 160 bytes
    //   0x25 delete slot: index
    //   0x26 name: 22 ASCII bytes
    //   0x27 erase memory
    //   0x28 mode: 0 enter the bootloader, 1 prepare a dump, 2 reset the debug counters
    //   0x29 dump: LE16 first and last 4096-byte unit; the units come as blocks
    // A firmware segment is sent as its own frame and answered under its own id.
    private const byte IdentityId = 0x20;
    private const byte RecordListId = 0x21;
    private const byte RecordId = 0x22;
    private const byte SlotId = 0x23;
    private const byte WriteSlotId = 0x24;
    private const byte DeleteSlotId = 0x25;
    private const byte NameId = 0x26;
    private const byte EraseId = 0x27;
    private const byte ModeId = 0x28;
    private const byte DumpId = 0x29;

    protected override bool Supports(DeviceCommand command)
    {
        switch (command)
        {
            case DeviceCommand.ResetStandard:
            case DeviceCommand.ConnectStandard:
            case DeviceCommand.ReadDebugInfo:
            case DeviceCommand.ResetDebug:
            case DeviceCommand.ReadRecordStandard:
            case DeviceCommand.ReadAllSlotsStandard:
            case DeviceCommand.ReadSlot:
            case DeviceCommand.WriteSlotStandard:
            case DeviceCommand.DeleteSlotStandard:
            case DeviceCommand.SetNameStandard:
            case DeviceCommand.EraseMemoryStandard:
            case DeviceCommand.EnterBootloaderStandard:
            case DeviceCommand.ProgramSegments:
            case DeviceCommand.PrepareDump:
            case DeviceCommand.DumpMemory:
                return true;
        }
        return false;
    }

    protected override bool Execute(DeviceCommand command, object argument)
    {
        switch (command)
        {
            case DeviceCommand.ResetStandard:
            case DeviceCommand.ReadDebugInfo:
                return ReadIdentity();
            case DeviceCommand.ConnectStandard:
                return ReadIdentity() && ReadRecordList(RecordListId, frameCodec.Encode(RecordListId, new List<byte>()));
            case DeviceCommand.ResetDebug:
                return Exchange(ModeId, new List<byte> { 2 }, 1000) != null;
            case DeviceCommand.ReadRecordStandard:
                int record = (int)argument;
                List<byte> recordBytes = ReadBlocks(RecordId, frameCodec.Encode(RecordId, new List<byte> { (byte)record, (byte)(record >> 8), (byte)(WithHeader ? 1 : 0) }), Records[record].Size);
                if (recordBytes == null)
                    return false;
                ReadBuffer = recordBytes.GetRange(0, Records[record].Size).ToArray();
                return true;
            case DeviceCommand.ReadAllSlotsStandard:
                for (int slot = 0; slot < Slots.Length; slot++)
                {
                    if (!ReadSlotRecord(slot))
                        return false;
                }
                return true;
            case DeviceCommand.ReadSlot:
                return ReadSlotRecord((int)argument);
            case DeviceCommand.WriteSlotStandard:
                List<byte> slotRecord = SlotRecord((int)argument);
                return slotRecord != null && Exchange(WriteSlotId, slotRecord, 2000) != null;
            case DeviceCommand.DeleteSlotStandard:
                return Exchange(DeleteSlotId, new List<byte> { (byte)(int)argument }, 2000) != null;
            case DeviceCommand.SetNameStandard:
                string name = ((string)argument).PadRight(22).Substring(0, 22);
                return Exchange(NameId, new List<byte>(System.Text.Encoding.ASCII.GetBytes(name)), 2000) != null;
            case DeviceCommand.EraseMemoryStandard:
                return Exchange(EraseId, new List<byte>(), 30000) != null;
            case DeviceCommand.EnterBootloaderStandard:
                return Exchange(ModeId, new List<byte> { 0 }, 2000) != null;
            case DeviceCommand.PrepareDump:
                return Exchange(ModeId, new List<byte> { 1 }, 2000) != null;
            case DeviceCommand.ProgramSegments:
                List<Frame> segments = ((SegmentList)argument).Segments;
                for (int segment = 0; segment < segments.Count && IsRunning; segment++)
                {
                    if (Exchange(segments[segment].Id, segments[segment].Payload, 5000) == null)
                        return false;
                    Progress = (segment + 1) * 100 / segments.Count;
                }
                return IsRunning;
            case DeviceCommand.DumpMemory:
                return Dump((TallyState)argument);
        }
        return false;
    }

    private bool ReadIdentity()
    {
        int flag = ReadIdentity(IdentityId, frameCodec.Encode(IdentityId, new List<byte>()), 300);
        if (flag > 0)
            Mode = DeviceKind.Bootloader;
        return flag >= 0;
    }

    private bool ReadSlotRecord(int index)
    {
        return ReadSlotRecord(index, SlotId, frameCodec.Encode(SlotId, new List<byte> { (byte)index }));
    }

    /// <summary>
    /// One request takes at most 4095 blocks, so a dump asks for up to 1023 units at a time.
    /// </summary>
    private bool Dump(TallyState range)
    {
        DumpBytes.Clear();
        for (int first = range.FirstUnit; first <= range.LastUnit && IsRunning; first += 1023)
        {
            int last = Math.Min(first + 1022, range.LastUnit);
            List<byte> units = ReadBlocks(DumpId, frameCodec.Encode(DumpId, new List<byte> { (byte)first, (byte)(first >> 8), (byte)last, (byte)(last >> 8) }), (last - first + 1) * 4096);
            if (units == null)
                return false;
            DumpBytes.AddRange(units.GetRange(0, (last - first + 1) * 4096));
            Progress = (last - range.FirstUnit + 1) * 100 / (range.LastUnit - range.FirstUnit + 1);
        }
        return IsRunning;
    }

    private List<byte> Exchange(byte id, List<byte> data, int timeout)
    {
        return Exchange(id, frameCodec.Encode(id, data), timeout);
    }
}
