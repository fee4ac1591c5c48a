using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// The windows share one Mono Windows Forms driver, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Makes track files in TrackLog.LoadFile's format (a circuit driven for a number of laps) and
/// reads the private fields the program joins its parts with.
/// </summary>
internal static class TrackFiles
{
    public static string Write(int laps)
    {
        return Write(laps, 50, 20);
    }

    public static string Write(int laps, double latitude, double longitude, int lapSamples = 940)
    {
        return Save(Lines(laps, latitude, longitude, lapSamples));
    }

    public static string Save(IEnumerable<string> lines)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    public static List<string> Lines(int laps, double latitude, double longitude, int lapSamples = 940)
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        double radius = 300;
        double dLat = radius / 111320, dLon = radius / (111320 * Math.Cos(latitude * Math.PI / 180));
        List<string> lines = new List<string> { "#TID=TEST", "#VEHICLEID=CAR", "#DATE=06-15-2026 10:20:30", "[trackpoints]" };
        double[] gateAngles = { 2 * Math.PI / 3, 4 * Math.PI / 3, 0 };
        for (int gate = 0; gate < 3; gate++)
        {
            double a = gateAngles[gate];
            lines.Add(string.Format(culture, "{0},{1:F6},{2:F6},{3:F6},{4:F6}", gate + 1,
                latitude + 1.2 * dLat * Math.Sin(a), longitude + 1.2 * dLon * Math.Cos(a),
                latitude + 0.8 * dLat * Math.Sin(a), longitude + 0.8 * dLon * Math.Cos(a)));
        }
        lines.AddRange(new[] { "[/trackpoints]", "[dataheader]" });
        List<string> data = new List<string> { "[/dataheader]", "[data]" };
        for (int i = 0; i < laps * lapSamples + 20; i++)
        {
            int position = i % lapSamples;
            double a = 2 * Math.PI * position / lapSamples;
            string flag = position == 0 && i > 0 ? "f" : position == lapSamples / 3 ? "1" : position == 2 * lapSamples / 3 ? "2" : "0";
            if (flag != "0")
            {
                // Every crossing is listed in the header as gate and time; the finish's is
                // followed by its stats row.
                lines.Add(string.Format(culture, "#{0},{1:00}:{2:00}.{3:000}", flag == "f" ? 3 : int.Parse(flag), i / 600, i / 10 % 60, i % 10 * 100));
                if (flag == "f")
                {
                    lines.Add("72,40,61,60,20,-25");
                }
            }
            data.Add(string.Format(culture, "{0:F6},{1:F6},{2},0,{3},{4},{5},90,0,0,{6}",
                latitude + dLat * Math.Sin(a), longitude + dLon * Math.Cos(a), (int)(20 * Math.Sin(2 * a)),
                (int)(30 * Math.Sin(a)), (int)(20 * Math.Cos(a)), 72 + (int)(10 * Math.Sin(3 * a)), flag));
        }
        lines.AddRange(data);
        return lines;
    }

    /// <summary>
    /// Opens the main window as Main does, with these files on its command line.
    /// </summary>
    public static MainForm Open(params string[] files)
    {
        // Each window starts from the default settings, not from what an earlier test saved.
        File.Delete(new ConfigFile().ConfigPath);
        return Reopen(files);
    }

    /// <summary>
    /// Opens the main window again with the settings saved before.
    /// </summary>
    public static MainForm Reopen(params string[] files)
    {
        MainForm form = new MainForm(files);
        form.Show();
        Pump();
        return form;
    }

    /// <summary>
    /// Lets the chart's render threads finish what was asked of them.
    /// </summary>
    public static void Settle()
    {
        for (int i = 0; i < 10; i++)
        {
            System.Threading.Thread.Sleep(30);
            Pump();
        }
    }

    public static void Pump()
    {
        for (int i = 0; i < 5; i++)
        {
            Application.DoEvents();
        }
    }

    /// <summary>
    /// Runs the action while a timer hands each dialog it opens, other than the given windows, to
    /// answer (which should close it); returns the texts of the dialogs seen.
    /// </summary>
    public static List<string> WithDialogs(Action action, Action<Form> answer, params Form[] windows)
    {
        List<string> seen = new List<string>();
        Timer timer = new Timer();
        timer.Interval = 100;
        timer.Tick += (sender, e) =>
        {
            foreach (Form open in new List<Form>(Application.OpenForms.Cast<Form>()))
            {
                if (Array.IndexOf(windows, open) < 0 && open.Visible && open.Modal)
                {

                    // Mono's message box draws its text, which it keeps in msgbox_text.
                    FieldInfo message = open.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    seen.Add(open.Text + "|" + message?.GetValue(open) + "|" + string.Join("|", open.Controls.Cast<Control>().Select(c => c.Text)));
                    answer(open);
                }
            }
        };
        timer.Start();
        try
        {
            action();
        }
        finally
        {
            timer.Stop();
        }
        return seen;
    }

    /// <summary>
    /// Answers a file dialog of Mono's with this path, as a user typing it and pressing the
    /// dialog's Open or Save button.
    /// </summary>
    public static void AnswerFile(Form dialog, string path)
    {
        List<Control> controls = new List<Control>();
        Action<Control> collect = null;
        collect = control => { controls.Add(control); foreach (Control child in control.Controls) collect(child); };
        collect(dialog);
        controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        controls.OfType<Button>().First(button => button.Text.Replace("&", "") == "Save" || button.Text.Replace("&", "") == "Open").PerformClick();
    }

    public static MouseEventArgs Mouse(MouseButtons button, System.Drawing.Point point)
    {
        return new MouseEventArgs(button, 1, point.X, point.Y, 0);
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
    }

    /// <summary>
    /// Presses the button or menu item the field holds, as a user does.
    /// </summary>
    public static void Click(object owner, string name)
    {
        object item = Field<object>(owner, name);
        if (item is Button)
            ((Button)item).PerformClick();
        else if (item is ToolStripItem)
            ((ToolStripItem)item).PerformClick();
        else
            ((MenuItem)item).PerformClick();
    }

    /// <summary>
    /// Presses an item of a timeline row's menu, which a click on its caption builds and shows.
    /// </summary>
    public static void RowMenu(CounterPanel row, int item)
    {
        Call(row, "BuildContextMenu");
        Field<MenuItem[]>(row, "menuItems")[item].PerformClick();
    }

    /// <summary>
    /// Right-clicks the map where nothing is drawn and presses the menu item whose (placeholder)
    /// text starts as given.
    /// </summary>
    public static void MapMenu(MainForm form, string item)
    {
        MouseEventArgs click = Mouse(MouseButtons.Right, new System.Drawing.Point(3, 3));
        foreach (string handler in new[] { "mapPictureBox_MouseDown", "mapPictureBox_MouseUp", "mapPictureBox_MouseClick" })
            Call(form, handler, null, click);
        Field<ContextMenuStrip>(form, "contextMenu").Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(item)).PerformClick();
    }

    /// <summary>
    /// Drags a box on the map with the right button, which opens the box's report.
    /// </summary>
    public static void DragBox(MainForm form, System.Drawing.Point from, System.Drawing.Point to)
    {
        Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.None, from));
        Call(form, "mapPictureBox_MouseDown", null, Mouse(MouseButtons.Right, from));
        Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.Right, new System.Drawing.Point(from.X + 50, from.Y + 20)));
        Call(form, "mapPictureBox_MouseMove", null, Mouse(MouseButtons.Right, to));
        Call(form, "mapPictureBox_MouseUp", null, Mouse(MouseButtons.Right, to));
    }

    public static object Call(object owner, string name, params object[] arguments)
    {
        return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(owner, arguments);
    }
}
