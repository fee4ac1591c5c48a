using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// Starts the logger's stand-in (stubs/start-logger) on a pseudo-terminal, from a folder made
/// here: records in the logger's layout, slots, a name and a firmware version. The device window
/// opens the port only when the pty shim of stubs/ is preloaded (LD_PRELOAD), as .ci/run does.
/// </summary>
internal sealed class LoggerStandIn : IDisposable
{
    public const string Port = "/dev/ttyUSB5";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private Process process;

    public LoggerStandIn()
    {
        Directory.CreateDirectory(Path.Combine(Folder, "records"));
        Directory.CreateDirectory(Path.Combine(Folder, "slots"));
        File.WriteAllText(Path.Combine(Folder, "name"), "LOGGER-A");
        File.WriteAllText(Path.Combine(Folder, "firmware"), "2.1");
    }

    public void Start(params string[] flags)
    {
        string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        process = Process.Start(new ProcessStartInfo("sh", string.Join(" ", new[] { Path.Combine(root, "stubs", "start-logger"), Port, Folder }.Concat(flags)))
        {
            UseShellExecute = false,
            RedirectStandardError = true
        });
        Task.Run(() => process.StandardError.ReadLine()).Wait(20000);
    }

    public void Dispose()
    {
        // The shell started here execs socat, so this id is socat's: ended by its own TERM, it
        // removes the link, and the logger under it reads the end of its input and stops.
        if (process != null && !process.HasExited)
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(2000);
        }
    }

    /// <summary>
    /// Slot 1 holds SLOT ONE, its first marker at 50.001, 20.002.
    /// </summary>
    public void AddSlot()
    {
        SlotTable slot = new SlotTable();
        slot.Name = "SLOT ONE       ";
        slot.Slots[0].Position = new PointD(50.001, 20.002);
        slot.Slots[0].IsLocked = true;
        slot.Year = 26;
        slot.Month = 6;
        slot.Day = 15;
        slot.BuildRecord();
        File.WriteAllBytes(Path.Combine(Folder, "slots", "01.bin"), slot.RecordBytes.Take(160).ToArray());
    }

    /// <summary>
    /// A record of laps around a circle with a finish gate at angle 0: the 4096-byte header (the
    /// gate and each finish crossing's time) and 16-byte rows at 10 rows a second.
    /// </summary>
    public void AddRecord(string name, int laps)
    {
        double latitude = 50, longitude = 20, radius = 300;
        double dLat = radius / 111320, dLon = radius / (111320 * Math.Cos(latitude * Math.PI / 180));
        int lapRows = 940;
        byte[] header = Enumerable.Repeat((byte)0xFF, 4096).ToArray();
        header[0] = 1;
        System.Text.Encoding.ASCII.GetBytes("TRACK NAME     ").CopyTo(header, 1);
        List<byte> gate = new List<byte> { 0, 0, 150, 0 };
        gate.AddRange(Coordinate(latitude));
        gate.AddRange(Coordinate(longitude + dLon));
        gate.AddRange(new byte[4]);
        gate.CopyTo(header, 16);
        int position = 32;
        List<byte> rows = new List<byte>();
        for (int row = 0; row < laps * lapRows + 20; row++)
        {
            double angle = 2 * Math.PI * (row % lapRows) / lapRows;
            bool finish = row % lapRows == 0 && row > 0;
            if (finish)
            {
                int tenths = row;
                header[position++] = 0;
                header[position++] = (byte)(tenths / 600);
                header[position++] = (byte)(tenths / 10 % 60);
                header[position++] = (byte)(tenths % 10 * 100);
                header[position++] = (byte)(tenths % 10 * 100 >> 8);
                foreach (byte value in new byte[] { 10, 0, 20, 0, 30, 40, 120, 40 })
                    header[position++] = value;
            }
            rows.AddRange(Coordinate(latitude + dLat * Math.Sin(angle)));
            rows.AddRange(Coordinate(longitude + dLon * Math.Cos(angle)));
            rows.AddRange(new byte[] { 72, 0x40 | 9, 90, 80, 85, 80, 0xFF, (byte)(finish ? 0 : 0xFF) });
        }
        header[position] = 0xFF;
        File.WriteAllBytes(Path.Combine(Folder, "records", name + ".bin"), header.Concat(rows).ToArray());
    }

    /// <summary>
    /// Degrees as the logger packs them: whole degrees times 1e6 plus minutes times 1e4, bit 31
    /// set when positive.
    /// </summary>
    public static byte[] Coordinate(double degrees)
    {
        double value = Math.Abs(degrees);
        uint packed = (uint)Math.Round(Math.Floor(value) * 1e6 + (value - Math.Floor(value)) * 0.6 * 1e6);
        if (degrees >= 0)
            packed |= 0x80000000;
        return BitConverter.GetBytes(packed);
    }
}
