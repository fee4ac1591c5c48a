using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

internal partial class ControllerBase : ICloneable
{
    public DeviceKind Mode;

    public string Name;

    public ChannelGroup Channel;

    protected Thread ReaderThread;

    protected DeviceCommand Protocol = DeviceCommand.None;

    protected object SyncRoot;

    protected bool IsRunning;

    public bool IsEnabled;

    internal SerialPort Port;

    public byte[] ReadBuffer;

    public byte[] WriteBuffer;

    public string Version;

    public string Address;

    public string Label;

    public string Description;

    public int Timeout = -1;

    public int Priority = -1;

    public bool HasData;

    public int Index;

    public int Count;

    public List<ChartLayout> Samples;

    public int Offset;

    internal bool IsConnected;

    internal int RetryCount;

    public bool IsBusy;

    public bool IsReady;

    /// <summary>
    /// 16777216 bytes is 16 MiB (2^24).
    /// </summary>
    public int MaxBytes = 16777216;

    public bool AutoRetry = true;

    internal StreamParser Buffer = new StreamParser();

    internal PacketBuilder Clock = new PacketBuilder();

    /// <summary>
    /// 4096 is only the starting capacity; the list grows past it.
    /// </summary>
    public List<byte> Pending = new List<byte>(4096);

    public bool IsValid;

    internal DataMode Format;

    public bool IsActive;

    internal RecordFileParser Logger;

    public int Level;

    public bool IsLocked;

    public int Anchor = -1;

    public SlotTable[] Channels;

    public bool[] ChannelFlags;

    public EventDispatcher Config;

    public string Prefix = string.Empty;

    public List<string> Tags;

    public int Limit;

    public SlotTable Primary;

    public bool IsDirty;

    public bool IsSaved;

    public bool IsLoaded;

    /// <summary>
    /// Shallow copy: the clone shares Port, SyncRoot, ReaderThread, both buffers, Pending, Channels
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
                Channel = ChannelGroup.Failed;
                return ChannelGroup.Failed;
            }
            Channel = ChannelGroup.Busy;
            Protocol = command;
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
            return Channel;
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
        Samples = new List<ChartLayout>();
        Tags = new List<string>();
        ChannelFlags = new bool[15];
        Offset = 0;
        Level = 0;
        Limit = 0;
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
                Channel = done ? ChannelGroup.Done : ChannelGroup.Failed;
                Protocol = DeviceCommand.None;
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
}
