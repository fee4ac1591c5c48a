/*
 * A strip-shaped user control that shows a title button above a painted gauge made of a needle, a
 * rim wedge and a signed bar. Clicking the title opens a context menu, and each menu item sets a
 * public request flag and raises a matching command through Dispatcher. Callers set NeedleValue,
 * RimOffset and BarValue and then call DrawGauge. DrawGauge repaints one reused bitmap from a
 * fixed background and hands it to the picture box. SetCollapsed, SetHighlighted, SetShowGraph and
 * SetThreshold keep the menu's check marks and labels in step with the public fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

//-------------------------------------------------
public sealed class GaugeControl : UserControl
{
  private System.ComponentModel.IContainer components;

  /// <summary>
  /// Created in the constructor; every menu handler raises its command here with a null argument.
  /// </summary>
  public EventDispatcher Dispatcher;
  //-------------------------------------------------
  public bool OpenRequested;
  //-------------------------------------------------
  public bool AlwaysOnTop;
  //-------------------------------------------------
  public bool RemoveRequested;
  //-------------------------------------------------
  public bool EditRequested;
  //--------------------------------------------------
  private MenuItem[] menuItems;

  //--------------------------------------------------
  public bool Highlighted;

  //--------------------------------------------------
  public bool Collapsed;

  //--------------------------------------------------
  public bool ResetRequested;

  //-------------------------------------------------
  public bool DetachRequested;

  //--------------------------------------------------
  public bool ShowGraph;

  //--------------------------------------------------
  public bool ShowOutline = true;

  //--------------------------------------------------
  public float NeedleValue;

  //--------------------------------------------------
  public float RimOffset;

  //--------------------------------------------------
  public float BarValue;

  //--------------------------------------------------
  private int layoutTop;

  //--------------------------------------------------
  private Font normalFont;

  //--------------------------------------------------
  private Font boldFont;

  //--------------------------------------------------
  private SolidBrush textBrush;

  //--------------------------------------------------
  private PictureBox gaugeBox;

  //--------------------------------------------------
  private Bitmap backgroundImage;

  //--------------------------------------------------
  private Bitmap gaugeImage;

  //--------------------------------------------------
  private Graphics gaugeGraphics;

  //--------------------------------------------------
  public int Threshold;

  //--------------------------------------------------
  private Color faceColor;

  //--------------------------------------------------
  // Variables that hold the file name of the case
  private string caseName = String.Empty;

  //--------------------------------------------------
  private ContextMenu contextMenu;

  //--------------------------------------------------
  private ToolTip[] toolTips;

  //-------------------------------------------------
  private Button titleButton;

  //-------------------------------------------------
  private Label label1;

  //-------------------------------------------------
  private Label label2;

  //--------------------------------------------------
  private Label label3;

  //--------------------------------------------------
  //
  //  PUBLIC INTERFACE
  //

  //--------------------------------------------------
  public GaugeControl(string filename, int x_size, Color face, bool inComboBox)
  {
    // Forces full opacity on the given face colour before it is used for the title button.
    Color face2 = Color.FromArgb(255, face.R, face.G, face.B);

    InitializeComponent();

    // Height is set to 96 here but is replaced at the end of the constructor by the stacked layout
    // height.
    this.Size = new Size(this.Width, 96);

    // The gauge spans the width under the title, in the 96 px the control keeps expanded.
    backgroundImage = new Bitmap(x_size, 73);
    // Both bitmaps are x_size wide and 73 px tall. backgroundImage is painted once here and copied
    // into gaugeImage at the start of every DrawGauge.
    gaugeImage = new Bitmap(x_size, 73);

    // Create graphics for lines that show zero, on the control's face colour
    Graphics g1 = Graphics.FromImage(backgroundImage);
    // The fill matches BackColor below. Red marks run left of x=161 with a tick at 131, and green
    // marks run right of it with a tick at 191, all at y=62. DrawGauge anchors the bar at 161, and
    // 30 px either side is where a bar value of -1 or 1 ends.
    g1.Clear(Color.FromArgb(255, 0, 31, 60));
    g1.DrawLine(new System.Drawing.Pen(System.Drawing.Color.Red, 2), new Point(161, 62), new Point(116, 62));
    g1.DrawLine(new System.Drawing.Pen(System.Drawing.Color.Red, 2), new Point(131, 62), new Point(131, 58));
    g1.DrawLine(new System.Drawing.Pen(System.Drawing.Color.LightGreen, 2), new Point(161, 62), new Point(206, 62));
    g1.DrawLine(new System.Drawing.Pen(System.Drawing.Color.LightGreen, 2), new Point(191, 62), new Point(191, 58));



    // Graphics for live display
    gaugeGraphics = Graphics.FromImage(gaugeImage);

    faceColor = face2;

    caseName = filename;

    // Width must be x_size before the title button is sized, because the button takes Width - 30.
    this.Width = x_size;

    // layoutTop is the running y position for stacking the children: a 1 px margin, then the title
    // button, then the gauge box.
    layoutTop = 1;

    normalFont = new Font("Microsoft Sans Serif", 10);
    boldFont = new Font("Microsoft Sans Serif", 10, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
    textBrush = new SolidBrush(Color.Black);

    // This is the same colour as the background bitmap's fill, and DrawGauge paints its rim pies
    // with BackColor.
    BackColor = Color.FromArgb(255, 0, 31, 60);

    // Keep the last part of the path, with spaces replaced
    if (filename != null)
    {
      // Only a backslash splits the path; for example C:\runs\lap one.dat becomes lap_one.dat. A
      // name with no backslash is used as given, spaces included, and a null filename leaves
      // caseName null.
      String[] split = filename.Split(new Char[] { '\\' });
      if (split.Length > 1)
      {
        caseName = String.Empty;
        String last = split[split.Length - 1];
        for (int index = 0; index < last.Length; index++)
        {
          char Char = last[index];
          if (Char == ' ')
            Char = '_';

          caseName = caseName + Char;
        }
      }
    }


    // Main First Button
    titleButton = new Button();
    titleButton.Text = caseName;
    titleButton.BackColor = faceColor;
    titleButton.ForeColor = Color.White;
    titleButton.AutoSize = false;
    titleButton.Font = normalFont;
    titleButton.TextAlign = ContentAlignment.MiddleLeft;
    titleButton.SetBounds(1, layoutTop, this.Width - 30, 25);
    titleButton.Click += new System.EventHandler(OnTitleClick);
    // The 25 px height from SetBounds is overridden by the font height plus 4.
    titleButton.Height = normalFont.Height + 4;

    this.Controls.Add(titleButton);

    layoutTop += titleButton.Height;

    gaugeBox = new PictureBox();
    // AutoSize lets the box take the size of whatever image DrawGauge assigns.
    gaugeBox.SizeMode = PictureBoxSizeMode.AutoSize;
    gaugeBox.BorderStyle = BorderStyle.None;
    gaugeBox.Location = new Point(0, layoutTop);

    this.Controls.Add(gaugeBox);

    // Context Menu
    contextMenu = new ContextMenu();
    contextMenu.Popup += new System.EventHandler(OnMenuPopup);

    // Array of menu items
    menuItems = new MenuItem[8];

    // Other methods reach items 0, 1, 6 and 7 by index, so this order must be kept. Promote raises
    // Remove, Expand raises ToggleOnTop, Insert New File Here raises Open, Delete raises Edit, the
    // zoom item raises Reset and Update Checksum raises Detach.
    menuItems[0] = new MenuItem("Promote", new System.EventHandler(OnRemoveClick));
    menuItems[1] = new MenuItem("Expand", new System.EventHandler(OnAlwaysOnTopClick));
    menuItems[2] = new MenuItem("Insert New File Here", new System.EventHandler(OnOpenClick));
    // Items 3 and 5 are separators created hidden.
    menuItems[3] = new MenuItem("-");
    menuItems[3].Visible = false;
    menuItems[4] = new MenuItem("Delete", new System.EventHandler(OnEditClick));
    menuItems[5] = new MenuItem("-");
    menuItems[5].Visible = false;
    menuItems[6] = new MenuItem(string.Empty, new System.EventHandler(OnThresholdClick));
    // This call must come after menuItems[6] exists, because SetThreshold writes that item's text.
    SetThreshold(0);
    menuItems[7] = new MenuItem("Update Checksum", new System.EventHandler(OnDetachClick));
    contextMenu.MenuItems.AddRange(menuItems);

    // Tool Tips
    toolTips = new ToolTip[1];
    toolTips[0] = new ToolTip();
    // The tooltip shows the full filename, while the button shows only the shortened name.
    toolTips[0].SetToolTip(titleButton, filename);

    Dispatcher = new EventDispatcher();
    Refresh();

    // The final height stacks the 1 px margin, the title button, the gauge box and 2 px.
    layoutTop += gaugeBox.Height + 2;

    this.Height = layoutTop;
    NeedleValue = 0;
    RimOffset = 0;
    BarValue = 0;
  }

  //--------------------------------------------------
  protected override void Dispose(bool disposing)
  {
    if (disposing && (components != null))
    {
      components.Dispose();
    }
    base.Dispose(disposing);
  }

  //
  // LOCAL ROUTINES
  //
  private void InitializeComponent()
  {
    this.SuspendLayout();
    // 
    // casebox
    // 
    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    this.Name = "casebox";
    this.Size = new System.Drawing.Size(150, 81);
    this.ResumeLayout(false);

  }

  //--------------------------------------------------
  private void OnMenuPopup(object sender, EventArgs e)
  {
    // Item 1 is disabled while highlighted, so its Collapse label only ever appears greyed out.
    menuItems[1].Enabled = !Highlighted;

    if (Highlighted)
      // Change text to reflect action
      menuItems[1].Text = "Collapse";
    else
      // Change text to reflect action
      menuItems[1].Text = "Expand";
  }

  //--------------------------------------------------
  public void SetShowGraph(bool newvalue)
  {
    // Item 7 carries the ShowGraph check mark.
    menuItems[7].Checked = newvalue;
    ShowGraph = newvalue;
  }

  //--------------------------------------------------
  private void OnDetachClick(object sender, EventArgs e)
  {
    DetachRequested = true;
    Dispatcher.RaiseEvent(CommandKind.Detach, null);
  }

  //--------------------------------------------------
  private void OnEditClick(object sender, EventArgs e)
  {
    EditRequested = true;
    Dispatcher.RaiseEvent(CommandKind.Edit, null);
  }

  //--------------------------------------------------
  private void OnOpenClick(object sender, EventArgs e)
  {
    OpenRequested = true;
    Dispatcher.RaiseEvent(CommandKind.Open, null);
  }

  //--------------------------------------------------
  private void OnAlwaysOnTopClick(object sender, EventArgs e)
  {
    // This toggles only the flag and the check mark; the height change is done in SetCollapsed.
    AlwaysOnTop = !AlwaysOnTop;
    menuItems[1].Checked = AlwaysOnTop;
    Dispatcher.RaiseEvent(CommandKind.ToggleOnTop, null);
  }

  //--------------------------------------------------
  public void SetCollapsed(bool newvalue)
  {
    // Collapsing also sets AlwaysOnTop and the item-1 check, keeping them in step with the toggle
    // handler. The height becomes a fixed 27 px collapsed or 96 px expanded, whatever the
    // constructor computed.
    menuItems[1].Checked = newvalue;
    AlwaysOnTop = newvalue;
    Collapsed = newvalue;
    // If this is a collapse, shrink the control down
    if (newvalue)
       Height = 27;
    else
       Height = 96;
  }

  //--------------------------------------------------
  private void OnRemoveClick(object sender, EventArgs e)
  {
    RemoveRequested = true;
    Dispatcher.RaiseEvent(CommandKind.Remove, null);
  }

  //--------------------------------------------------
  private void OnTitleClick(object sender, EventArgs e)
  {
    contextMenu.Show(titleButton, titleButton.Location);
  }

  //--------------------------------------------------
  public void SetHighlighted(bool newvalue)
  {
    // Highlighting switches the title to bold italic and checks item 0. It also clears
    // RemoveRequested, so any pending remove request is dropped.
    Highlighted = newvalue;
    if (Highlighted)
      titleButton.Font = boldFont;
    else
      titleButton.Font = normalFont;
    menuItems[0].Checked = Highlighted;
    RemoveRequested = false;
    Refresh();
  }

  //-------------------------------------------------
  public void DrawGauge()
  {
    // A collapsed control skips drawing entirely, and the picture box keeps its last image.
    if (Collapsed)
      return;

    // Starting each frame from the background erases the previous needle, rim and bar.
    gaugeGraphics.DrawImage(backgroundImage, new PointF(0, 0));

    PointF p1 = new PointF(59, 49);
    // The needle value is shifted down by 40, clamped to 0..310, scaled so that 260 units span pi
    // radians, and then raised by 1.22 rad. For example, NeedleValue 40 gives 1.22 rad with the
    // tip near (26.1, 61.0). NeedleValue 300 gives about 4.36 rad with the tip near (91.9, 37.0).
    double angle = NeedleValue - 40.0;
    if (angle < 0)
      angle = 0;
    if (angle > 310)
      angle = 310;
    angle *= (Math.PI / 260.0);
    angle += 1.22; // Keep a little bit flat at zero point
    float length = 35;
    PointF p2 = p1;
    p2.X -= (float)Math.Sin(angle) * length;
    p2.Y += (float)Math.Cos(angle) * length;
    PointF p3 = p1;
    // p3 lies 5 px past the pivot on the opposite side, giving the needle a short tail.
    p3.X -= (float)Math.Sin(angle) * -5.0f;
    p3.Y += (float)Math.Cos(angle) * -5.0f;

    Pen pen = new Pen(Color.Orange, 5f);
    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
    pen.EndCap = System.Drawing.Drawing2D.LineCap.Triangle;
    // Draw needle
    gaugeGraphics.DrawLine(pen, p3, p2);

    // Draw rim
    float r = 45;
    float cx = 161;
    float cy = 50;
    SolidBrush brush = new SolidBrush(BackColor);

    // Two BackColor pies of radius 45 around (161, 50) leave an unfilled wedge near the top (270
    // degrees), and its width follows RimOffset. Offsets between -1 and 1 are widened to 2 or -2.
    int off = (int)RimOffset;
    if (off >= 0)
    {
      if (off < 2)
        off = 2;
      gaugeGraphics.FillPie(brush, cx - r, cy - r, r * 2, r * 2, 180, 88);
      // Example: RimOffset 10 fills 180..268 and 280..360, leaving 268..280 open. RimOffset -10
      // fills 272..360 and 180..260, leaving 260..272 open.
      gaugeGraphics.FillPie(brush, cx - r, cy - r, r * 2, r * 2, 270 + off, 90 - off);
    }
    else
    {
      if (off > -2)
        off = -2;
      gaugeGraphics.FillPie(brush, cx - r, cy - r, r * 2, r * 2, 272, 88);
      gaugeGraphics.FillPie(brush, cx - r, cy - r, r * 2, r * 2, 270 + off, -90 - off);
    }

    // Draw bar
    int len = (int)(BarValue * 30);
    // BarValue is scaled by 30 px and truncated toward zero, so 0.5 gives 15 px. Positive values
    // draw green to the right of x=161. Zero or negative values draw red to the left, so -1 fills
    // 131..161, ending on the red tick.
    if (BarValue > 0)
    {
      gaugeGraphics.FillRectangle(new SolidBrush(Color.LightGreen), new Rectangle(161, 55, len, 13));
    }
    else
    {
      gaugeGraphics.FillRectangle(new SolidBrush(Color.Red), new Rectangle(161 + len, 55, -len, 13));
    }
    pen.Dispose();
    brush.Dispose();

    // The same gaugeImage object is assigned every frame.
    gaugeBox.Image = gaugeImage;
  }
  //--------------------------------------------------
  public void SetThreshold(int zoomlevel)
  {
    // zoomlevel counts tenths of a second: 25 is shown as Zoom Level: 2.5s, and 0 as One Per Case.
    Threshold = zoomlevel;

    if (zoomlevel == 0)
      menuItems[6].Text = "Zoom Level: One Per Case";
    else
      menuItems[6].Text = string.Format("Zoom Level: {0:0.0}s", zoomlevel / 10.0f);
  }

  //--------------------------------------------------
  private void OnThresholdClick(object sender, EventArgs e)
  {
    // Clicking the zoom item does nothing when the threshold is already 0. Otherwise it resets the
    // threshold to 0 before raising Reset.
    if (Threshold == 0)
      return;
    SetThreshold(0);
    ResetRequested = true;
    Dispatcher.RaiseEvent(CommandKind.Reset, null);
  }

  //--------------------------------------------------
}
