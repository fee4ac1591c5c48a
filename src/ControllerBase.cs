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
}
