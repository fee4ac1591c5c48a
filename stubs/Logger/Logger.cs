using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// Stand-in for the GPS data logger: not the device, but a small program that answers the device
/// window's Standard protocol (the wire written down in SerialController) on its standard input
/// and output, which socat joins to a pseudo-terminal. It holds what its folder gives: the
/// records (records/YYYYMMDD-hhmmss[-tag].bin, each the 4096-byte header and 16-byte sample rows),
/// the 15 slots (slots/NN.bin, 160 bytes each, 01 to 15), the name (name), the address (address)
/// and the firmware version (firmware). Renames, erases and slot writes stay while it runs;
/// every answer is computed from that state. With --bootloader it starts in its bootloader.
/// With --legacy or --simple it is a Legacy or a Simple logger instead and answers their protocol
/// (the wire written down in SerialDeviceController); a Legacy logger whose firmware version is 2
/// or more says it takes the extended record read. A Simple logger takes firmware only in its
/// bootloader.
/// </summary>
internal static class Logger
{
    private sealed class Record
    {
        public string File;
        public byte[] Bytes;
        public DateTime Time;
        public string Tag;
    }

    private const int Capacity = 4 * 1024 * 1024;
    private static readonly FrameCodec codec = new FrameCodec();
    private static Stream output;
    private static string name;
    private static string address;
    private static string firmware;
    private static readonly List<Record> records = new List<Record>();
    private static readonly byte[][] slots = new byte[15][];
    private static bool bootloader;
    private static int segments;
    private static bool legacy;
    private static bool simple;
    private static bool lead;
    private static byte command;
    private static readonly List<byte> arguments = new List<byte>();

    private static void Main(string[] args)
    {
        string folder = args[0];
        bootloader = args.Contains("--bootloader");
        legacy = args.Contains("--legacy");
        simple = args.Contains("--simple");
        name = ReadText(folder, "name", "LOGGER");
        address = ReadText(folder, "address", "0001");
        firmware = ReadText(folder, "firmware", "1.0");
        string recordFolder = Path.Combine(folder, "records");
        if (Directory.Exists(recordFolder))
        {
            foreach (string file in Directory.GetFiles(recordFolder, "*.bin").OrderBy(f => f, StringComparer.Ordinal))
            {
                string[] parts = Path.GetFileNameWithoutExtension(file).Split(new[] { '-' }, 3);
                records.Add(new Record
                {
                    File = file,
                    Bytes = File.ReadAllBytes(file),
                    Time = DateTime.ParseExact(parts[0] + parts[1], "yyyyMMddHHmmss", null),
                    Tag = parts.Length > 2 ? parts[2] : string.Empty
                });
            }
        }
        for (int slot = 0; slot < 15; slot++)
        {
            string file = Path.Combine(folder, "slots", (slot + 1).ToString("00") + ".bin");
            slots[slot] = File.Exists(file) ? File.ReadAllBytes(file) : Empty();
        }
        Stream input = Console.OpenStandardInput();
        output = Console.OpenStandardOutput();
        // Said once the logger reads, which is later than socat makes the link.
        Console.Error.WriteLine("ready");
        byte[] buffer = new byte[4096];
        int count;
        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (int i = 0; i < count; i++)
            {
                if (legacy || simple)
                {
                    Take(buffer[i]);
                    continue;
                }
                byte id = codec.DecodeByte(buffer[i]);
                if (id != 0)
                    Handle(id, new List<byte>(codec.CurrentFrame.Payload));
            }
        }
    }

    private static string ReadText(string folder, string file, string value)
    {
        string path = Path.Combine(folder, file);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : value;
    }

    private static byte[] Empty()
    {
        return Enumerable.Repeat((byte)0xFF, 160).ToArray();
    }

    private static void Handle(byte id, List<byte> data)
    {
        if (bootloader && id != 0x20)
        {
            // In the bootloader every frame but the identity is a firmware segment.
            segments++;
            Answer(id, new List<byte>());
            return;
        }
        switch (id)
        {
            case 0x20:
                // A programmed bootloader restarts into the logger.
                if (segments > 0)
                    bootloader = false;
                List<byte> identity = new List<byte>();
                foreach (string text in new[] { name, address, "Logger", firmware })
                {
                    identity.AddRange(Encoding.ASCII.GetBytes(text));
                    identity.Add(0);
                }
                int used = records.Sum(r => r.Bytes.Length);
                identity.Add((byte)(100 - used * 100L / Capacity));
                identity.Add((byte)(bootloader ? 1 : 0));
                Answer(id, identity);
                break;
            case 0x21:
                Answer(id, RecordList(0));
                break;
            case 0x22:
                int index = data[0] + (data[1] << 8);
                if (index >= records.Count)
                {
                    Refuse(id);
                    break;
                }
                SendBlocks(records[index].Bytes);
                Answer(id, new List<byte>());
                break;
            case 0x23:
                Answer(id, new List<byte>(slots[data[0]]));
                break;
            case 0x24:
                slots[data[0]] = data.GetRange(1, 160).ToArray();
                Answer(id, new List<byte>());
                break;
            case 0x25:
                slots[data[0]] = Empty();
                Answer(id, new List<byte>());
                break;
            case 0x26:
                name = Encoding.ASCII.GetString(data.ToArray()).TrimEnd();
                Answer(id, new List<byte>());
                break;
            case 0x27:
                records.Clear();
                Answer(id, new List<byte>());
                break;
            case 0x28:
                if (data[0] == 0)
                    bootloader = true;
                Answer(id, new List<byte>());
                break;
            case 0x29:
                // The memory holds the records one after another; the rest is erased (0xFF).
                int first = data[0] + (data[1] << 8), last = data[2] + (data[3] << 8);
                byte[] memory = Enumerable.Repeat((byte)0xFF, (last + 1) * 4096).ToArray();
                int position = 0;
                foreach (Record record in records)
                {
                    Array.Copy(record.Bytes, 0, memory, position, Math.Min(record.Bytes.Length, Math.Max(0, memory.Length - position)));
                    position += record.Bytes.Length;
                }
                SendBlocks(memory.Skip(first * 4096).ToArray());
                Answer(id, new List<byte>());
                break;
            default:
                Refuse(id);
                break;
        }
    }

    /// <summary>
    /// A request of the Legacy and Simple loggers: 00 and its id, then its arguments with every 0
    /// doubled; it is served once its arguments are in.
    /// </summary>
    private static void Take(byte value)
    {
        if (value == 0 && !lead)
        {
            lead = true;
            return;
        }
        if (lead && value != 0)
        {
            command = value;
            arguments.Clear();
        }
        else if (command != 0)
        {
            arguments.Add(value);
        }
        lead = false;
        if (command != 0 && arguments.Count == Length())
        {
            Serve(command, arguments);
            command = 0;
        }
    }

    private static int Length()
    {
        switch (command)
        {
            case 0x30:
            case 0x39:
                return 1;
            case 0x31:
            case 0x32:
            case 0x3B:
                return 2;
            case 0x3A:
                return 178;
            case 0x3C:
                return 22;
            case 0x3F:
                return arguments.Count < 2 ? 2 : 2 + arguments[0] + (arguments[1] << 8);
        }
        return 0;
    }

    private static void Serve(byte id, List<byte> data)
    {
        switch (id)
        {
            case 0x33:
                // A programmed bootloader restarts into the logger.
                if (segments > 0)
                    bootloader = false;
                List<byte> probe = new List<byte> { (byte)(simple ? 2 : 1) };
                foreach (string text in new[] { name, address })
                {
                    probe.AddRange(Encoding.ASCII.GetBytes(text));
                    probe.Add(0);
                }
                Answer(id, probe);
                break;
            case 0x35:
                List<byte> info = new List<byte>();
                foreach (string text in new[] { name, address, "Logger", firmware })
                {
                    info.AddRange(Encoding.ASCII.GetBytes(text));
                    info.Add(0);
                }
                info.Add((byte)(100 - records.Sum(r => r.Bytes.Length) * 100L / Capacity));
                info.Add((byte)((double.Parse(firmware, System.Globalization.CultureInfo.InvariantCulture) >= 2 ? 1 : 0) | (records.Count > 0 ? 2 : 0)));
                Answer(id, info);
                break;
            case 0x38:
                Answer(id, RecordList(4096));
                break;
            case 0x30:
            case 0x31:
            case 0x32:
                int index = id == 0x30 ? data[0] : data[0] + (data[1] << 8);
                if (index >= records.Count)
                {
                    Refuse(id);
                    break;
                }
                byte[] bytes = records[index].Bytes;
                SendBlocks(id == 0x31 ? bytes.Take(4096).ToArray() : bytes.Skip(4096).ToArray());
                Answer(id, new List<byte>());
                break;
            case 0x39:
                Answer(id, new List<byte>(slots[data[0]]));
                break;
            case 0x3A:
                slots[data[0]] = data.GetRange(1, 160).ToArray();
                Answer(id, new List<byte>());
                break;
            case 0x3B:
                for (int slot = 0; slot < 15; slot++)
                {
                    if (((data[0] + (data[1] << 8)) & (1 << slot)) != 0)
                        slots[slot] = Empty();
                }
                Answer(id, new List<byte>());
                break;
            case 0x3C:
                name = Encoding.ASCII.GetString(data.ToArray()).TrimEnd();
                Answer(id, new List<byte>());
                break;
            case 0x3D:
                records.Clear();
                Answer(id, new List<byte>());
                break;
            case 0x3E:
                bootloader = true;
                Answer(id, new List<byte>());
                break;
            case 0x3F:
                if (simple && !bootloader)
                {
                    Refuse(id);
                    break;
                }
                segments++;
                Answer(id, new List<byte>());
                break;
            case 0x34:
            case 0x36:
            case 0x37:
                Answer(id, new List<byte>());
                break;
        }
    }

    /// <summary>
    /// Each record's time, kind, flags, size less the given header part, and tag.
    /// </summary>
    private static List<byte> RecordList(int header)
    {
        List<byte> list = new List<byte> { (byte)records.Count, (byte)(records.Count >> 8) };
        foreach (Record record in records)
        {
            list.AddRange(new[] { (byte)record.Time.Year, (byte)(record.Time.Year >> 8), (byte)record.Time.Month, (byte)record.Time.Day, (byte)record.Time.Hour, (byte)record.Time.Minute, (byte)record.Time.Second });
            list.Add((byte)(record.Bytes.Length > 4096 ? 2 : 1));
            list.Add(1);
            list.AddRange(BitConverter.GetBytes(record.Bytes.Length - header));
            list.AddRange(Encoding.ASCII.GetBytes(record.Tag));
            list.Add(0);
        }
        return list;
    }

    /// <summary>
    /// Bulk data goes as numbered 0x10 blocks of 1024 bytes, the last one flagged.
    /// </summary>
    private static void SendBlocks(byte[] bytes)
    {
        int blocks = (bytes.Length + 1023) / 1024;
        for (int block = 0; block < blocks; block++)
        {
            List<byte> data = new List<byte> { 0, (byte)block, (byte)(block >> 8) };
            byte[] payload = new byte[1024];
            Array.Copy(bytes, block * 1024, payload, 0, Math.Min(1024, bytes.Length - block * 1024));
            data.AddRange(payload);
            data.Add((byte)(block == blocks - 1 ? 1 : 0));
            Write(codec.Encode(0x10, data));
        }
    }

    private static void Answer(byte id, List<byte> data)
    {
        data.Insert(0, 0);
        Write(codec.Encode(id, data));
    }

    private static void Refuse(byte id)
    {
        Write(codec.Encode(id, new List<byte> { 1 }));
    }

    private static void Write(byte[] frame)
    {
        output.Write(frame, 0, frame.Length);
        output.Flush();
    }
}
