using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

internal partial class ControllerBase : ICloneable
{
    public DeviceKind Mode;

    public string Name;

    public ChannelGroup CommandStatus;

    protected Thread ReaderThread;

    protected DeviceCommand CurrentCommand = DeviceCommand.None;

    protected object SyncRoot;

    protected bool IsRunning;

    public bool IsPresent;

    internal SerialPort Port;

    public byte[] ReadBuffer;

    public byte[] WriteBuffer;

    public string DeviceName;

    public string Address;

    public string Label;

    public string Description;

    public int RecordCount = -1;

    public int Priority = -1;

    public bool HasData;

    public int Index;

    public int Count;

    public List<ChartLayout> Records;

    public int ReadLength;

    internal bool IsConnected;

    internal int RetryCount;

    public bool IsBusy;

    public bool IsReady;

    /// <summary>
    /// 16777216 bytes is 16 MiB (2^24).
    /// </summary>
    public int MaxBytes = 16777216;

    public bool AutoRetry = true;

    internal StreamParser BlockParser = new StreamParser();

    internal PacketBuilder RequestBuilder = new PacketBuilder();

    /// <summary>
    /// 4096 is only the starting capacity; the list grows past it.
    /// </summary>
    public List<byte> DumpBytes = new List<byte>(4096);

    public bool UsesExtendedRead;

    internal DataMode Format;

    public bool IsActive;

    internal RecordFileParser Firmware;

    public int Progress;

    public bool IsLocked;

    public int SlotIndex = -1;

    public SlotTable[] Slots;

    public bool[] SelectedSlots;

    public EventDispatcher Dispatcher;

    public string Prefix = string.Empty;

    public List<string> Tags;

    public int SlotsRead;

    public SlotTable Primary;

    public bool IsDirty;

    public bool IsSaved;

    public bool WithHeader;

    /// <summary>
    /// Shallow copy: the clone shares Port, SyncRoot, ReaderThread, both buffers, DumpBytes, Slots
    /// and every other list or array with the original, so closing the port or editing a list
    /// through one affects both.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }

    /// <summary>
    /// Starts the command's exchange on the worker thread and returns at once: Accepted with the
    /// status already Busy, or Failed (status Failed too) when the command is refused. Reset and
    /// ResetStandard are taken while busy and stop the running exchange first.
    /// </summary>
    public ChannelGroup SendCommand(DeviceCommand command, object argument)
    {
        bool abort = command == DeviceCommand.Reset || command == DeviceCommand.ResetStandard;
        if (GetStatus() == ChannelGroup.Busy && !abort)
        {
            return ChannelGroup.Failed;
        }
        StopWorker();
        lock (SyncRoot)
        {
            if (!Supports(command))
            {
                CommandStatus = ChannelGroup.Failed;
                return ChannelGroup.Failed;
            }
            CommandStatus = ChannelGroup.Busy;
            CurrentCommand = command;
            IsRunning = true;
            ReaderThread = new Thread(() => RunCommand(command, argument));
            ReaderThread.IsBackground = true;
            ReaderThread.Start();
            return ChannelGroup.Accepted;
        }
    }

    /// <summary>
    /// Busy while a command runs, then Done or Failed; never Accepted.
    /// </summary>
    public ChannelGroup GetStatus()
    {
        lock (SyncRoot)
        {
            return CommandStatus;
        }
    }

    /// <summary>
    /// Stops the worker and closes the port; a second call, or one on a port never opened, does
    /// nothing.
    /// </summary>
    public void Disconnect()
    {
        StopWorker();
        lock (SyncRoot)
        {
            if (Port != null && Port.IsOpen)
            {
                Port.Close();
            }
        }
    }

    protected void InitializeState()
    {
        SyncRoot = new object();
        Records = new List<ChartLayout>();
        Tags = new List<string>();
        SelectedSlots = new bool[15];
        ReadLength = 0;
        Progress = 0;
        SlotsRead = 0;
        Count = 0;
    }

    /// <summary>
    /// Whether this controller has an exchange for the command; a command without one is refused.
    /// </summary>
    protected virtual bool Supports(DeviceCommand command)
    {
        return false;
    }

    /// <summary>
    /// Runs the command's exchange on the worker thread; true is Done, false or a throw Failed. A
    /// long exchange ends early once IsRunning turns false.
    /// </summary>
    protected virtual bool Execute(DeviceCommand command, object argument)
    {
        return false;
    }

    private void RunCommand(DeviceCommand command, object argument)
    {
        bool done;
        try
        {
            if (Port != null && !Port.IsOpen)
            {
                Port.PortName = Name;
                Port.Open();
            }
            done = Execute(command, argument);
        }
        catch (Exception)
        {
            done = false;
        }
        lock (SyncRoot)
        {
            if (ReaderThread == Thread.CurrentThread)
            {
                CommandStatus = done ? ChannelGroup.Done : ChannelGroup.Failed;
                CurrentCommand = DeviceCommand.None;
                IsRunning = false;
            }
        }
    }

    private void StopWorker()
    {
        Thread worker;
        lock (SyncRoot)
        {
            IsRunning = false;
            worker = ReaderThread;
            ReaderThread = null;
        }
        if (worker != null && worker != Thread.CurrentThread)
        {
            worker.Join(1000);
        }
    }

    private readonly FrameCodec answerCodec = new FrameCodec();

    protected static string ReadText(List<byte> data, ref int position)
    {
        int end = data.IndexOf(0, position);
        string text = System.Text.Encoding.ASCII.GetString(data.GetRange(position, end - position).ToArray());
        position = end + 1;
        return text;
    }

    /// <summary>
    /// Sends the request and waits for its answer; null when the logger refuses it, or says
    /// nothing in time.
    /// </summary>
    protected List<byte> Exchange(byte id, byte[] request, int timeout, List<byte> received = null)
    {
        Port.DiscardInBuffer();
        Port.Write(request, 0, request.Length);
        answerCodec.Reset();
        DateTime end = DateTime.Now.AddMilliseconds(timeout);
        while (IsRunning && DateTime.Now < end)
        {
            int available = Port.BytesToRead;
            if (available == 0)
            {
                Thread.Sleep(1);
                continue;
            }
            byte[] bytes = new byte[available];
            Port.Read(bytes, 0, available);
            for (int i = 0; i < available; i++)
            {
                if (received != null)
                    received.Add(bytes[i]);
                if (answerCodec.DecodeByte(bytes[i]) == id)
                {
                    List<byte> answer = new List<byte>(answerCodec.CurrentFrame.Payload);
                    if (answer.Count == 0 || answer[0] != 0)
                        return null;
                    answer.RemoveAt(0);
                    return answer;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Sends a request whose data comes as blocks before its answer, and joins the blocks;
    /// ReadLength follows the bytes received.
    /// </summary>
    protected List<byte> ReadBlocks(byte id, byte[] request, int size)
    {
        BlockParser.Reset();
        ReadLength = 0;
        Timer progress = new Timer(state => ReadLength = Math.Min(BlockParser.RawBytes.Count * 1024 / 1035, size), null, 100, 100);
        List<byte> answer = Exchange(id, request, 10000 + size / 20, BlockParser.RawBytes);
        progress.Dispose();
        if (answer == null)
            return null;
        BlockParser.ParseRecords();
        if (BlockParser.LastBlock < 0 || BlockParser.LastBlock == 9999 || BlockParser.ContiguousBlocks <= BlockParser.LastBlock)
            return null;
        List<byte> joined = new List<byte>((BlockParser.LastBlock + 1) * 1024);
        for (int block = 0; block <= BlockParser.LastBlock; block++)
            joined.AddRange(BlockParser.Blocks[block].Payload);
        ReadLength = size;
        return joined.Count < size ? null : joined;
    }

    /// <summary>
    /// Reads DeviceName, Address, Label, Description and Count from the answer; gives the flag byte
    /// after them, or -1 when there is no answer.
    /// </summary>
    protected int ReadIdentity(byte id, byte[] request, int timeout)
    {
        List<byte> answer = Exchange(id, request, timeout);
        if (answer == null)
            return -1;
        int position = 0;
        DeviceName = ReadText(answer, ref position);
        Address = ReadText(answer, ref position);
        Label = ReadText(answer, ref position);
        Description = ReadText(answer, ref position);
        Count = answer[position];
        return answer[position + 1];
    }

    protected bool ReadRecordList(byte id, byte[] request)
    {
        List<byte> answer = Exchange(id, request, 2000);
        if (answer == null)
            return false;
        Records = new List<ChartLayout>();
        Tags = new List<string>();
        int count = answer[0] + (answer[1] << 8);
        int position = 2;
        for (int i = 0; i < count; i++)
        {
            ChartLayout entry = new ChartLayout();
            entry.Year = answer[position] + (answer[position + 1] << 8);
            entry.Month = answer[position + 2];
            entry.Day = answer[position + 3];
            entry.Hour = answer[position + 4];
            entry.Minute = answer[position + 5];
            entry.Second = answer[position + 6];
            entry.Kind = answer[position + 7];
            entry.IsSelectable = (answer[position + 8] & 1) != 0;
            entry.UsesMiles = (answer[position + 8] & 2) != 0;
            entry.Size = BitConverter.ToInt32(answer.GetRange(position + 9, 4).ToArray(), 0);
            position += 13;
            string tag = ReadText(answer, ref position);
            Records.Add(entry);
            Tags.Add(tag.Length == 0 ? null : tag);
        }
        RecordCount = count;
        return true;
    }

    protected bool ReadSlotRecord(int index, byte id, byte[] request)
    {
        List<byte> answer = Exchange(id, request, 2000);
        if (answer == null || answer.Count != 160)
            return false;
        // An erased slot (0xFF filler) does not load and reads as an empty slot.
        SlotTable slot = new SlotTable();
        if (slot.LoadFromBytes(answer.ToArray()))
        {
            slot.CompactSlots();
            slot.UpdateSlotLabels();
        }
        else
            slot = new SlotTable();
        Slots[index] = slot;
        SlotsRead = index + 1;
        return true;
    }

    /// <summary>
    /// The slot's index and its 177-byte record, or null when it cannot be built.
    /// </summary>
    protected List<byte> SlotRecord(int index)
    {
        SlotTable copy = Slots[index].DeepCopy();
        if (!copy.PromoteFirstSlot() || !copy.BuildRecord())
            return null;
        List<byte> record = new List<byte> { (byte)index };
        record.AddRange(copy.RecordBytes);
        return record;
    }
}
