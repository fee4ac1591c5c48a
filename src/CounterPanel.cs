/*
 * Draws a fixed-size status panel and turns clicks on it into commands. A background bitmap is
 * drawn once and patched when the state changes; it holds the image, a status word, two numbers,
 * three small buttons and a caption. Each RenderDisplay call copies it into a canvas, adds the
 * live values, a dial wedge and a horizontal bar, and OnPaint only copies that canvas to the
 * screen. Button presses, the caption menu and a double-click set public request flags and raise
 * CommandKind events through Notifier. The host answers through SetRunning, SetExpanded and
 * RebuildAndRender, which patch the background and reset the canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

public sealed class CounterPanel : System.Windows.Forms.UserControl
 {
    #region Member Variables

    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Every command handler in this class reports through this dispatcher, passing a CommandKind
    /// and a null argument.
    /// </summary>
    public EventDispatcher Notifier;
    /// <summary>
    /// The request flags below are only set to true by the click handlers here; SetRunning resets
    /// ClearRequested, and no other flag is cleared within this class.
    /// </summary>
    public bool StartRequested;
    public bool Expanded;
    public bool ClearRequested;
    public bool PauseRequested;
    public bool ExitRequested;
    public bool HelpRequested;
    public bool ShowOverlay;
    private MenuItem[] menuItems;
    public bool IsRunning;
    /// <summary>
    /// Mirrors the state last passed to SetExpanded. While true, RenderDisplay draws nothing and
    /// the menu offers "Restore" instead of "Collapse".
    /// </summary>
    private bool compact;
    public bool ResetRequested;
    public bool PlayRequested;
    public bool IsDisabled;
    public bool ShowCaption = true;
    public float Speed, Angle, GForce;
    public string PrimaryText = "";
    public string SecondaryText = "";
    public string HeaderText = "";
    public string FooterText = "";
    private Font symbolFont;
    private System.Drawing.Bitmap background;
    private System.Drawing.Bitmap canvas;
    private System.Drawing.Graphics canvasGraphics;
    private System.Drawing.Graphics backgroundGraphics;
    /// <summary>
    /// These hit-test and drawing rectangles are computed once from Width in the constructor and
    /// are not recomputed when Size changes.
    /// </summary>
    private Rectangle runButton, sizeButton, crossButton, statusArea, captionArea; //Buttons
    private Color accentColor;
    /// <summary>
    /// CollapsedSize is the full 216x115 area and also sets the background bitmap's size.
    /// ExpandedSize keeps the width but is only 20 px tall, just the caption row; SetExpanded(true)
    /// applies it.
    /// </summary>
    public Size CollapsedSize;
    public Size ExpandedSize;
    private Color panelColor;
    /// <summary>
    /// RenderDisplay shows Lap + 1, so this initial value is drawn as "-998".
    /// </summary>
    public int Lap = -999;
    public int Rate = 0;
    private Font largeFont;
    private SolidBrush textBrush;
    private Font smallFont;
    public int MaxSpeed;
    public int AverageSpeed;
    public PlaybackState Playback;
    public int Sector = -999;
    public string DeltaText = "°C";
    /// <summary>
    /// Side length of each square caption button; all button and caption rectangles are derived
    /// from it.
    /// </summary>
    private int buttonSize = 15;
    private string tooltipText = "";

    //Menu
    private ContextMenu contextMenu;
    private ToolTip[] toolTips = new ToolTip[1];
    #endregion

    #region Initialization

    public CounterPanel(string tooltip, int reserved, Color color, bool state)
    {
        this.DoubleBuffered = true;
        this.tooltipText = tooltip;
        this.Notifier = new EventDispatcher();
        Color modifiedColor = Color.FromArgb(255, (int)color.R, (int)color.G, (int)color.B);

        //Settings
        this.accentColor = Color.FromArgb(255, (int)color.R, (int)color.G, (int)color.B);
        // Used as the masking fill for the dial and the bar in RenderDisplay, and behind the
        // status word in RenderBackground.
        this.panelColor = Color.FromArgb(255, 0, 32, 67);

        //Initialization of components
        this.InitializeComponent();
        this.largeFont = new Font("Verdana", 27F);
        this.textBrush = new SolidBrush(Color.White);
        this.smallFont = new Font("Verdana", 11F);
        // Overrides the 150x81 size set by InitializeComponent. The rectangles below read Width,
        // so this must come before them.
        this.Size = new Size(216, 115);
        this.CollapsedSize = new Size(this.Size.Width, this.Size.Height);
        this.ExpandedSize = new Size(this.Size.Width, 20);

        //Button menu
        this.contextMenu = new ContextMenu();
        // This first ten-item menu is not attached as the control's ContextMenu. Panel_MouseDown
        // replaces it through BuildContextMenu before showing a menu, so these items are never
        // displayed by this class.
        this.menuItems = new MenuItem[10];
        this.menuItems[0] = new MenuItem("Unlock Buttons", new EventHandler(this.ClearMenuItem_Click));
        this.menuItems[1] = new MenuItem("Collapse", new EventHandler(this.ExpandMenuItem_Click));
        this.menuItems[2] = new MenuItem("Share FD Spectrum", new EventHandler(this.StartMenuItem_Click));
        this.menuItems[3] = new MenuItem("-");
        this.menuItems[3].Visible = false;
        this.menuItems[4] = new MenuItem("Hide XCVr Panel", new EventHandler(this.PauseMenuItem_Click));
        this.menuItems[5] = new MenuItem("Collapsed");
        this.menuItems[5].Visible = false;
        this.menuItems[6] = new MenuItem("", new EventHandler(this.RateMenuItem_Click));
        // Only stores Rate; item 6 keeps its empty text.
        this.SetRate(0);
        this.menuItems[7] = new MenuItem("Quick Tune", new EventHandler(this.PlayMenuItem_Click));
        this.menuItems[8] = new MenuItem("Raw IQ Data", new EventHandler(this.HelpMenuItem_Click));
        this.menuItems[9] = new MenuItem("Hide. F8 to show again", new EventHandler(this.ExitMenuItem_Click));
        this.contextMenu.MenuItems.AddRange(this.menuItems);

        this.symbolFont = new Font("Wingdings 2", 12F);
        //Button rectangles
        this.runButton = new Rectangle(this.Width - buttonSize - 3 - 0, 3, buttonSize, buttonSize);
        // Buttons sit right to left with 3 px gaps. With Width 216 and buttonSize 15, runButton
        // starts at x 198, sizeButton at 180 and crossButton at 162, and the caption spans x 3 to
        // 159.
        this.sizeButton = new Rectangle(this.Width - buttonSize * 2 - 6 - 0, 3, buttonSize, buttonSize);
        this.crossButton = new Rectangle(this.Width - buttonSize * 3 - 9 - 0, 3, buttonSize, buttonSize);
        this.captionArea = new Rectangle(3, 3, this.Width - buttonSize * 3 - 15, buttonSize);
        this.statusArea = new Rectangle(0, 72, 110, 45);
        // RenderBackground reads CollapsedSize, the rectangles, the fonts and MaxSpeed, which is
        // still 0 here, so it must follow every assignment above. The canvas is sized from its
        // bitmap.
        this.RenderBackground(state);
        this.canvas = new Bitmap(this.background.Width, this.background.Height);
        this.canvasGraphics = Graphics.FromImage(this.canvas);
        // Seeds the canvas with the background so a paint before the first RenderDisplay still
        // shows the panel.
        this.canvasGraphics.DrawImageUnscaled(this.background, new Point(0, 0));
        //Init
        this.Speed = 0;
        this.Angle = 0F;
        this.GForce = 0F;
        this.toolTips[0] = new ToolTip();
        this.toolTips[0].SetToolTip(this, this.tooltipText);
        this.MouseDown += new MouseEventHandler(Panel_MouseDown);
        this.MouseDoubleClick += new MouseEventHandler(Panel_MouseDoubleClick);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (this.components != null))
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.SuspendLayout();
        // 
        // CounterPanel
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Name = "Floating";
        this.Size = new System.Drawing.Size(150, 81);
        this.ResumeLayout(false);
    }

    #endregion

    #region Events

    /// <summary>
    /// A double-click inside the cross button is the only way this control reaches
    /// StartMenuItem_Click. A single press there matches no branch of Panel_MouseDown.
    /// </summary>
    private void Panel_MouseDoubleClick(Object sender, MouseEventArgs me)
    {
        if (this.crossButton.Contains(me.Location))
        {
            if (this.IsDisabled)
            {
                System.Windows.Forms.MessageBox.Show("Function not supported on Notebook versions!", "Not supported");
                return;
            }
           
            this.StartMenuItem_Click(null, null);
        }
    }

    /// <summary>
    /// Areas are tested in order and the first match returns. The run and size buttons do nothing
    /// while IsRunning is true. A press in the status strip at x 0..110, y 72..117 raises a Tooltip
    /// command.
    /// </summary>
    private void Panel_MouseDown(Object sender, MouseEventArgs me)
    {
        if (this.runButton.Contains(me.Location))
        {
            if (!this.IsRunning)
            {
                if (this.IsDisabled)
                {
                    System.Windows.Forms.MessageBox.Show("Function not supported on Notebook versions!", "Not supported");
                    return;
                }
                this.ClearMenuItem_Click(null, null);
            }
            return;
        }

        if (this.sizeButton.Contains(me.Location))
        {
            if (!this.IsRunning)
            {
                this.ExpandMenuItem_Click(null, null);
            }
            return;
        }

        if (this.captionArea.Contains(me.Location))
        {
            //Show context menu
            this.BuildContextMenu();
            this.contextMenu.Show(this, me.Location);
            return;
        }
        if (this.statusArea.Contains(me.Location))//Check if the status text was clicked
        {
            this.Notifier.RaiseEvent(CommandKind.Tooltip, null);
        }
    }    

    /// <summary>
    /// Rebuilt on every caption click so the items reflect the current compact, IsRunning, Rate and
    /// IsDisabled values. Of the eight items, 0, 1, 2 and 6 are always hidden, and 5 shows only
    /// while running on a panel that is not disabled.
    /// </summary>
    private void BuildContextMenu()
    {
        this.contextMenu = new ContextMenu();
        this.menuItems = new MenuItem[8];
        this.menuItems[0] = new MenuItem("Unlock Buttons", new EventHandler(this.ClearMenuItem_Click));
        this.menuItems[0].Visible = false;

        if (this.compact)
        {
            this.menuItems[1] = new MenuItem("Restore", new EventHandler(this.ExpandMenuItem_Click));
        }
        else
        {
            this.menuItems[1] = new MenuItem("Collapse", new EventHandler(this.ExpandMenuItem_Click));
            if (this.IsRunning)
            {
                this.menuItems[1].Text = "Collapse (Locked)";
                this.menuItems[1].Enabled = false;
            }
        }
        this.menuItems[1].Visible = false;

        this.menuItems[2] = new MenuItem("Share FD Spectrum", new EventHandler(this.StartMenuItem_Click));
        this.menuItems[2].Visible = false;
        this.menuItems[3] = new MenuItem("Hide XCVr Panel", new EventHandler(this.PauseMenuItem_Click));
        this.menuItems[4] = new MenuItem("", new EventHandler(this.RateMenuItem_Click));

        if (this.Rate == 0)
        {
            this.menuItems[4].Text = "Set Volume";
            this.menuItems[4].Enabled = false;
        }
        else
        {
            // Rate is shown in tenths, so Rate 15 reads "Set Volume (+1.5)".
            this.menuItems[4].Text = string.Format("Set Volume (+{0:0.0})", this.Rate / 10.0F);
        }
        this.menuItems[5] = new MenuItem("Quick Tune", new EventHandler(this.PlayMenuItem_Click));

        if (!this.IsRunning)
        {
            this.menuItems[5].Visible = false;
        }

        if (this.IsDisabled)
        {
            this.menuItems[5].Visible = false;
        }

        this.menuItems[6] = new MenuItem("Raw IQ Data", new EventHandler(this.HelpMenuItem_Click));
        this.menuItems[6].Visible = false;
        this.menuItems[7] = new MenuItem("Hide. F8 to show again", new EventHandler(this.ExitMenuItem_Click));
        this.contextMenu.MenuItems.AddRange(this.menuItems);
    }
    #endregion

    #region Methods

    /// <summary>
    /// Disposes the previous bitmap and its Graphics, then redraws everything static at
    /// CollapsedSize. A true state writes "offline", otherwise "online"; RebuildAndRender passes
    /// ShowCaption here.
    /// </summary>
    private void RenderBackground(bool state)
    {
        //Background picture, replacing the one drawn before
        if (this.background != null)
        {
            this.backgroundGraphics.Dispose();
            this.background.Dispose();
        }
        this.background = new Bitmap(CollapsedSize.Width, CollapsedSize.Height);
        this.backgroundGraphics = Graphics.FromImage(this.background);
        this.backgroundGraphics.DrawImage(ResourceAccessor.GetBitmap(), new Rectangle(0, 0, this.CollapsedSize.Width, this.CollapsedSize.Height));
        String d = "online";
        if (state)
        {
            d = "offline";
        }
        this.backgroundGraphics.FillRectangle(new SolidBrush(this.panelColor), new Rectangle(40, 49, 30, 12));
        this.backgroundGraphics.DrawString(d, new Font("Verdana", 7F), new SolidBrush(Color.FromArgb(255, (int)153, (int)153, (int)153)), new PointF(42, 51));

        //Find out how many digits you need to add
        int leftAlignment = 75;

        // Right-aligns up to three digits by moving right 9 px per missing digit. MaxSpeed 150
        // starts at x 75, 42 at 84 and 7 at 93; any negative value also counts as below 10.
        if (this.MaxSpeed < 100)
        {
            leftAlignment += 9;
        }
        if (this.MaxSpeed < 10)
        {
            leftAlignment += 9;
        }

        this.backgroundGraphics.DrawString(this.MaxSpeed.ToString(), this.smallFont, this.textBrush, new Point(leftAlignment, 18));

        leftAlignment = 75;

        //Find out how many digits you need to add
        if (this.AverageSpeed < 100)
        {
            leftAlignment += 9;
        }
        if (this.AverageSpeed < 10)
        {
            leftAlignment += 9;
        }

        this.backgroundGraphics.DrawString(this.AverageSpeed.ToString(), this.smallFont, this.textBrush, new PointF(leftAlignment, 34));

        //Buttons and caption
        this.DrawRunButton(this.backgroundGraphics, this.IsRunning);
        // The size button is always drawn in its underscore form here, whatever compact holds;
        // SetExpanded redraws it afterwards.
        this.DrawSizeButton(this.backgroundGraphics, true);
        this.DrawCrossButton(this.backgroundGraphics);
        this.DrawCaption(this.backgroundGraphics, this.tooltipText);
    }

    private void ResetCanvas()
    {
        // Later drawing goes to this copy, so RenderDisplay never alters the background it
        // restores from. The copy replaces the one drawn before.
        this.canvasGraphics.Dispose();
        this.canvas.Dispose();
        this.canvas = (Bitmap)this.background.Clone();
        this.canvasGraphics = Graphics.FromImage(this.canvas);
    }

    private void DrawCaption(Graphics g, string str)
    {
        g.FillRectangle(new SolidBrush(this.accentColor), this.captionArea);
        g.DrawString(str, new Font("Verdana", 9F), new SolidBrush(Color.White), (RectangleF)new Rectangle(this.captionArea.X, this.captionArea.Y - 1, this.captionArea.Width, this.captionArea.Height));
    }

    /// <summary>
    /// The fill shows the lock state: accent colour while lockState is true, white otherwise. The
    /// glyph text comes from StringTable and is drawn in symbolFont, lifted one pixel.
    /// </summary>
    private void DrawRunButton(Graphics g, bool lockState)
    {
        //Draw button
        if (lockState)
        {
            g.FillRectangle(new SolidBrush(this.accentColor), this.runButton);
        }
        else
        {
            g.FillRectangle(new SolidBrush(Color.White), this.runButton);
        }
        string glyph = StringTable.Get(-23651900);
        g.DrawString(glyph, this.symbolFont, new SolidBrush(Color.Black), new RectangleF(this.runButton.X, this.runButton.Y - 1, this.runButton.Width, this.runButton.Height - 1));
    }

    /// <summary>
    /// True draws an underscore and false a box outline. SetExpanded passes !compact, so a compact
    /// panel shows the box.
    /// </summary>
    private void DrawSizeButton(Graphics g, bool collapsed)
    {
        g.FillRectangle(new SolidBrush(Color.White), this.sizeButton);

        if (collapsed)//draw „_"
        {
            g.DrawLine(new Pen(Color.Black), sizeButton.X + 2, sizeButton.Y + sizeButton.Height - 3, sizeButton.X + sizeButton.Width - 3, sizeButton.Y + sizeButton.Height - 3);
        }
        else
        {
            g.DrawLines(new Pen(Color.Black), new Point[]
                                                 {
                                                     new Point(sizeButton.X + 2, sizeButton.Y + sizeButton.Height - 3),
                                                     new Point(sizeButton.X + sizeButton.Width - 3, sizeButton.Y + sizeButton.Height - 3),
                                                     new Point(sizeButton.X + sizeButton.Width - 3, sizeButton.Y + 2),
                                                     new Point(sizeButton.X + 2, sizeButton.Y + 2),
                                                     new Point(sizeButton.X + 2, sizeButton.Y + sizeButton.Height - 3)
                                                 });//draw „[]"
        }
    }

    private void DrawCrossButton(Graphics g)
    {
        g.FillRectangle(new SolidBrush(Color.White), this.crossButton);
        // Uses Width for both axes, which matches only because the button is square.
        g.DrawLine(new Pen(Color.Black), crossButton.X + 2, crossButton.Y + 2, crossButton.X + crossButton.Width - 3, crossButton.Y + crossButton.Width - 3);
        g.DrawLine(new Pen(Color.Black), crossButton.X + 2, crossButton.Y + crossButton.Width - 3, crossButton.X + crossButton.Width - 3, crossButton.Y + 2);
    }    

    /// <summary>
    /// Only stores the flag. It is read by the double-click handler, the run button press and the
    /// Quick Tune item's visibility.
    /// </summary>
    public void SetDisabled(bool isNotebook)
    {
        this.IsDisabled = isNotebook;
    }

    private void PlayMenuItem_Click(object sender, EventArgs e)
    {
        PlayRequested = true;
        this.Notifier.RaiseEvent(CommandKind.FDPan, null);
    }

    private void PauseMenuItem_Click(object sender, EventArgs e)
    {
        this.PauseRequested = true;
        this.Notifier.RaiseEvent(CommandKind.XCVr, null);
    }

    private void StartMenuItem_Click(object sender, EventArgs e)
    {
        // When Playback.Timeline equals SessionState.PC7300, no flag is set and no event is raised.
        if (Playback.Timeline == SessionState.PC7300)
        {
            return;
        }

        this.StartRequested = true;
        this.Notifier.RaiseEvent(CommandKind.XCVrTune, null);
    }

    /// <summary>
    /// Toggles Expanded and raises Collapse but does not resize. Resizing happens only when
    /// SetExpanded is called, so Expanded and compact can differ until then.
    /// </summary>
    private void ExpandMenuItem_Click(object sender, EventArgs e)
    {
        this.Expanded = !this.Expanded;
        this.Notifier.RaiseEvent(CommandKind.Collapse, null);
    }

    private void ExitMenuItem_Click(object sender, EventArgs e)
    {
        this.ExitRequested = true;
        this.Notifier.RaiseEvent(CommandKind.BufferAnalyzer, null);
    }

    private void HelpMenuItem_Click(object sender, EventArgs e)
    {
        this.HelpRequested = true;
        this.Notifier.RaiseEvent(CommandKind.FDPanL, null);
    }

    /// <summary>
    /// Patches the size button on the background, then ResetCanvas copies it. While compact,
    /// RenderDisplay returns early and would never show that change on its own. Refresh repaints at
    /// once.
    /// </summary>
    public void SetExpanded(bool state)
    {
        this.Expanded = state;
        this.compact = state;
        if (state)
        {
            this.Size = this.ExpandedSize;
        }
        else
        {
            this.Size = this.CollapsedSize;
        }
        this.DrawSizeButton(this.backgroundGraphics, !this.compact);
        this.ResetCanvas();
        this.Refresh();
    }

    private void ClearMenuItem_Click(object sender, EventArgs e)
    {
        this.ClearRequested = true;
        this.Notifier.RaiseEvent(CommandKind.Lock, null);
    }

    /// <summary>
    /// Starting a run first forces the full size through SetExpanded(false). ResetCanvas then
    /// replaces the canvas with a fresh background copy, so the live values disappear until the
    /// next RenderDisplay call.
    /// </summary>
    public void SetRunning(bool state)
    {
        this.IsRunning = state;
        if (this.IsRunning)
        {
            this.SetExpanded(false);
        }
        this.ClearRequested = false;
        this.DrawRunButton(this.backgroundGraphics, this.IsRunning);
        this.ResetCanvas();
        this.Refresh();
    }

    /// <summary>
    /// Left-pads with spaces to three characters: 5 gives "  5", 42 gives " 42", 123 gives "123".
    /// Negative values always get two spaces.
    /// </summary>
    private string PadIndex(int value)
    {
        string str = value.ToString();
        if (value < 10)
        {
            return " " + " " + str;
        }
        if (value < 100)
        {
            return " " + str;
        }

        return str;
    }
    
    /// <summary>
    /// Each call repaints the background over the canvas, which erases the previous frame, then
    /// draws every live value again. It ends with a synchronous Refresh.
    /// </summary>
    public void RenderDisplay()
    {
        if (this.compact)
            return;

        this.canvasGraphics.DrawImage(background, new PointF(0, 0));

        int leftAlignment = 1;
        // Speed is truncated toward zero and moved 18 px right per missing digit: 7.9 draws "7" at
        // x 37, 85 at x 19 and 120 at x 1.
        int speed = (int)this.Speed;
        if (speed < 100)
        {
            leftAlignment += 18;
        }
        if (speed < 10)
        {
            leftAlignment += 18;
        }
        this.canvasGraphics.DrawString(((int)this.Speed).ToString(), this.largeFont, this.textBrush, new Point(leftAlignment, 15));

        // The index is shown one-based, so Lap 0 reads "  1".
        this.canvasGraphics.DrawString(PadIndex(this.Lap + 1), this.smallFont, this.textBrush, new Point(10, 72));
        this.canvasGraphics.DrawString(this.HeaderText, this.smallFont, this.textBrush, new Point(50, 72));

        this.canvasGraphics.DrawString(this.PrimaryText, this.smallFont, this.textBrush, new Point(18, 93));
        this.canvasGraphics.DrawString(this.SecondaryText, this.smallFont, this.textBrush, new Point(50, 93));
        this.canvasGraphics.DrawString(this.DeltaText, this.smallFont, this.textBrush, new Point(130, 93));

        // The dial is centred at (165, 67) with radius 43. Only the sign and size of Angle choose
        // which masks are drawn.
        float outerRadius = 43;
        float fx = 165;
        float fy = 67;
        SolidBrush backBrush = new SolidBrush(this.panelColor);
        int angle = (int)this.Angle;
        // Clamping to at least 2 degrees on either side keeps a sliver visible at zero angle;
        // an angle of -1 or 0 behaves as -2 or 2.
        if (angle < 0)
        {
            if (angle > -2)
            {
                angle = -2;
            }
            // GDI+ angles run clockwise from the positive x axis, so 270 is straight up and 180 is
            // due left. The panel-coloured pies leave visible only a wedge running from the
            // angle to 2 degrees past the top. For angle = -30 they cover 272..360 and
            // 240..180, leaving 240..272.
            this.canvasGraphics.FillPie(backBrush, fx - outerRadius, fy - outerRadius, outerRadius * 2, outerRadius * 2, 272, 88);
            this.canvasGraphics.FillPie(backBrush, fx - outerRadius, fy - outerRadius, outerRadius * 2, outerRadius * 2, 270 + angle, -90 - angle);
        }
        else
        {
            if (angle < 2)
            {
                angle = 2;
            }
            // This mirrors the negative case: for angle = 30 the pies cover 180..268 and 300..360,
            // leaving 268..300.
            this.canvasGraphics.FillPie(backBrush, fx - outerRadius, fy - outerRadius, outerRadius * 2, outerRadius * 2, 180, 88);
            this.canvasGraphics.FillPie(backBrush, fx - outerRadius, fy - outerRadius, outerRadius * 2, outerRadius * 2, 270 + angle, 90 - angle);
        }
        
        // The label uses the unclamped, truncated magnitude, so -30 reads "30" and 0 reads "0"
        // even though the wedge was drawn at 2. Values of 10 and above shift 6 px further left.
        angle = (int)this.Angle;
        if (angle < 0)
        {
            angle *= -1;
        }
        PointF textPosition = (angle < 10) ? new PointF(fx - 6, fy - 12) : new PointF(fx - 12, fy - 12);
        this.canvasGraphics.DrawString(angle.ToString(), new Font("Verdana", 12F), new SolidBrush(Color.White), textPosition);

        // GForce scales to 31 px per unit, truncated, so GForce 0.5 gives dx 15. In the band at y
        // 72..86, only the strip x 165..165+dx (or 166+dx..166 when negative) stays unmasked. Both
        // mask widths stay non-negative only while dx is within -46..46.
        int dx = (int)(this.GForce * 31);
        SolidBrush bgBrush = new SolidBrush(this.panelColor);
        // GForce exactly 0 takes the else branch. With dx 0 the masks cover x 165..211 and
        // 120..166, which hides the whole band.
        if (this.GForce > 0)
        {
            this.canvasGraphics.FillRectangle(bgBrush, new RectangleF(fx + dx, fy + 5F, 46 - dx, 14));
            this.canvasGraphics.FillRectangle(bgBrush, new RectangleF(fx - 45F, fy + 5F, 46, 14));
        }
        else
        {
            this.canvasGraphics.FillRectangle(bgBrush, new RectangleF(fx, fy + 5F, 46, 14));
            this.canvasGraphics.FillRectangle(bgBrush, new RectangleF(fx - 45, fy + 5F, 46 + dx, 14));
        }
        this.Refresh();
    }

    /// <summary>
    /// Only stores the value; the menu text picks it up the next time BuildContextMenu runs.
    /// </summary>
    public void SetRate(int vol)
    {
        this.Rate = vol;
    }

    /// <summary>
    /// Does nothing while Rate is 0, which is also when BuildContextMenu disables this item.
    /// Otherwise it zeroes Rate before raising the command.
    /// </summary>
    private void RateMenuItem_Click(object sender, EventArgs e)
    {
        if (this.Rate == 0)
        {
            return;
        }
        this.SetRate(0);
        this.ResetRequested = true;
        Notifier.RaiseEvent(CommandKind.GraphGraphic, null);
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        // Copies the canvas at its natural size. At the 20 px ExpandedSize only the caption row is
        // visible.
        pe.Graphics.DrawImageUnscaled(this.canvas, new Point(0, 0));
        base.OnPaint(pe);
    }

    public bool IsCompact()
    {
        return this.compact;
    }

    /// <summary>
    /// MaxSpeed, AverageSpeed and the status word are drawn into the background, so changes to them
    /// need this rebuild rather than RenderDisplay alone.
    /// </summary>
    public void RebuildAndRender()
    {
        this.RenderBackground(ShowCaption);
        this.RenderDisplay();
    }
    
    public int GetDefaultValue()
    {
        return 0;
    }

    #endregion

}
