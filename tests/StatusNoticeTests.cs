using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The status notice: the poller reads its document, which under the placeholder address is the
/// file s-23639410 in the working folder, and the main window shows it.
/// </summary>
public class StatusNoticeTests : IDisposable
{
    readonly string home = Environment.CurrentDirectory;

    /// <summary>
    /// Later windows must not find the document, so it goes and the working folder comes back.
    /// </summary>
    public void Dispose()
    {
        File.Delete(Path.Combine(Environment.CurrentDirectory, "s-23639410"));
        Environment.CurrentDirectory = home;
    }

    static MainForm OpenWithDocument(string document)
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The pollers of earlier windows give up after about a second of failed downloads; they
        // must not find this document.
        System.Threading.Thread.Sleep(1500);
        File.WriteAllText(Path.Combine(folder, "s-23639410"), document);
        Environment.CurrentDirectory = folder;
        return TrackFiles.Open();
    }

    /// <summary>
    /// The notice opens from the window's refresh timer, whose tick blocks the tests' own timer, so
    /// another thread presses the notice's button once it is shown.
    /// </summary>
    static System.Threading.Thread Press(string button)
    {
        System.Threading.Thread presser = new System.Threading.Thread(() =>
        {
            for (int wait = 0; wait < 60; wait++)
            {
                System.Threading.Thread.Sleep(100);
                MenuForm menu = Application.OpenForms.OfType<MenuForm>().FirstOrDefault();
                if (menu != null && menu.Visible)
                {
                    menu.BeginInvoke((Action)(() => menu.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick()));
                    return;
                }
            }
        });
        presser.Start();
        return presser;
    }

    static string Entry(string name, string value)
    {
        return "s-23639330" + name + "=" + value + "<";
    }

    [Fact]
    public void NoticeIsShownAndTheChoiceGoesBack()
    {
        System.Threading.Thread presser = Press("Don't show again");
        MainForm form = OpenWithDocument(Entry("ver", "1") + Entry("uri", "station7") + Entry("aid", "Area12"));
        WebStatusPoller poller = TrackFiles.Field<WebStatusPoller>(form, "statusPoller");
        for (int wait = 0; wait < 50 && poller.UserChoice == MenuChoice.bf; wait++)
        {
            TrackFiles.Settle();
        }
        presser.Join();
        Assert.Equal(MenuChoice.bd, poller.UserChoice);
        Assert.Equal("Area12", poller.CurrentStationLabel);
        Assert.Equal(7, poller.CurrentStationId);
        for (int wait = 0; wait < 20 && poller.Settings.Settings.Notice.ShownLevel != 12; wait++)
        {
            System.Threading.Thread.Sleep(100);
        }
        Assert.Equal(12, poller.Settings.Settings.Notice.ShownLevel);
        poller.Stopped = true;
        form.Hide();
    }

    [Fact]
    public void NoNoticeAtOrBelowTheBuildLevel()
    {
        System.Threading.Thread presser = Press("Close");
        MainForm form = OpenWithDocument(Entry("ver", "1") + Entry("uri", "station7") + Entry("aid", "Area9"));
        WebStatusPoller poller = TrackFiles.Field<WebStatusPoller>(form, "statusPoller");
        for (int wait = 0; wait < 5; wait++)
        {
            TrackFiles.Settle();
        }
        Assert.Equal(MenuChoice.bf, poller.UserChoice);
        presser.Join();
        Assert.Equal(9, poller.CurrentStationLevel);
        poller.Stopped = true;
        form.Hide();
    }
}
