using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// Transparent panel holding a single TrackBar at (10, 10).
/// </summary>
public sealed class SliderPanel : System.Windows.Forms.UserControl
{
    private System.Windows.Forms.TrackBar trackBar1;
    private System.ComponentModel.IContainer components = null;

    public SliderPanel()
    {
        InitializeComponent();

        this.BackColor = Color.Transparent ;
        // The TrackBar is created here rather than in InitializeComponent. It is disposed along
        // with Controls when the panel is disposed.
        trackBar1 = new TrackBar() ;
        trackBar1.Location = new Point(10, 10) ;
        this.Controls.Add(trackBar1) ;
    }

    public void Reset()
    {
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (components != null)
            {
                components.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    }
    #endregion
}
