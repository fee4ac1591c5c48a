using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

/// <summary>
/// Makes track files in TrackLog.LoadFile's format (a circuit driven for a number of laps) and
/// reads the private fields the program joins its parts with.
/// </summary>
internal static class TrackFiles
{
    public static string Write(int laps)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        double radius = 300, latitude = 50, longitude = 20;
        double dLat = radius / 111320, dLon = radius / (111320 * Math.Cos(latitude * Math.PI / 180));
        int lapSamples = 940;
        List<string> lines = new List<string> { "#TID=TEST", "#VEHICLEID=CAR", "#DATE=06-15-2026 10:20:30", "[trackpoints]" };
        double[] gateAngles = { 2 * Math.PI / 3, 4 * Math.PI / 3, 0 };
        for (int gate = 0; gate < 3; gate++)
        {
            double a = gateAngles[gate];
            lines.Add(string.Format(culture, "{0},{1:F6},{2:F6},{3:F6},{4:F6}", gate + 1,
                latitude + 0.8 * dLat * Math.Sin(a), longitude + 0.8 * dLon * Math.Cos(a),
                latitude + 1.2 * dLat * Math.Sin(a), longitude + 1.2 * dLon * Math.Cos(a)));
        }
        lines.AddRange(new[] { "[/trackpoints]", "[dataheadermetric]", "#1,00:31.400", "#2,01:02.800", "#3,01:34.000", "72,40,61,60,20,-25", "[/dataheader]", "[data]" });
        for (int i = 0; i < laps * lapSamples + 20; i++)
        {
            int position = i % lapSamples;
            double a = 2 * Math.PI * position / lapSamples;
            string flag = position == 0 && i > 0 ? "f" : position == lapSamples / 3 ? "1" : position == 2 * lapSamples / 3 ? "2" : "0";
            lines.Add(string.Format(culture, "{0:F6},{1:F6},{2},0,{3},{4},{5},90,0,0,{6}",
                latitude + dLat * Math.Sin(a), longitude + dLon * Math.Cos(a), (int)(20 * Math.Sin(2 * a)),
                (int)(30 * Math.Sin(a)), (int)(20 * Math.Cos(a)), 72 + (int)(10 * Math.Sin(3 * a)), flag));
        }
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    public static object Call(object owner, string name, params object[] arguments)
    {
        return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(owner, arguments);
    }
}
