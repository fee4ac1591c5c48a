/*
 * Shows rich text in a resizable window with zoom, save-to-file and a custom print routine. The
 * constructor records the designer sizes of the form and editor. The Resize handler grows the
 * editor by the same amount as the form and moves the buttons to the editor's bottom edge. Load
 * takes a snapshot of the editor's RTF, which printing restores before it walks the text one
 * character at a time. The print cursor fields persist across PrintPage callbacks, so each page
 * resumes where the previous one stopped. AppendText can be called from any thread, and Save
 * remembers the chosen folder in Config.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;

public sealed class DocumentViewerForm : System.Windows.Forms.Form
{
  /// <summary>
  /// Drawn once, unscaled, on the first printed page when ImageLayout is AfterHeader or Top, so it
  /// must be set before printing text long enough to reach that line.
  /// </summary>
  public System.Drawing.Bitmap PageImage;
  /// <summary>
  /// Captured in Load; PrintButton_Click reloads the editor from it before printing.
  /// </summary>
  private string originalRtf;
  public ImagePosition ImageLayout;
  public ConfigFile Config;
  /// <summary>
  /// printCharIndex, printX, printY and printPageIndex form the print cursor. PrintButton_Click
  /// resets them, and Document_PrintPage carries them from one page callback to the next.
  /// </summary>
  private int printCharIndex;
  private int printX;
  private int printY;
  private int printPageIndex;
  /// <summary>
  /// Designer-time sizes that serve as the baseline for the Resize deltas.
  /// </summary>
  private int initialFormHeight;
  private int initialFormWidth;
  private int initialEditorWidth;
  private int initialEditorHeight;
  /// <summary>
  /// Makes the Resize handler place the buttons even when the form is no larger than its initial
  /// size.
  /// </summary>
  private bool forceLayout;
  public string DocumentName = "Apex Report";
  public string DefaultSaveFileName = "Unsaved";
  /// <summary>
  /// Pixel step for each printed newline, and the height of a printed background band.
  /// </summary>
  private int lineHeight = 12;
  /// <summary>
  /// Kept between 0.2 and 3 by the zoom buttons, in steps of 0.2.
  /// </summary>
  private float zoomFactor = 1.0F;
  private System.ComponentModel.IContainer components;
  public System.Windows.Forms.RichTextBox Editor;
  private System.Windows.Forms.Button closeButton;
  private System.Windows.Forms.Button zoomInButton;
  private System.Windows.Forms.Button zoomOutButton;
  private System.Windows.Forms.Button saveButton;
  private System.Windows.Forms.Button printButton;

  public DocumentViewerForm()
  {
    ImageLayout = ImagePosition.AfterHeader;
    InitializeComponent();
    // Read after InitializeComponent so they hold the designer sizes, which the Resize handler
    // compares against.
    this.initialFormHeight = this.Height;
    this.initialFormWidth = this.Width;
    this.initialEditorHeight = this.Editor.Height;
    this.initialEditorWidth = this.Editor.Width;

    this.Resize += this.DocumentViewerForm_Resize;
    this.closeButton.Click += this.CloseButton_Click;
    this.zoomInButton.Click += this.ZoomInButton_Click;
    this.zoomOutButton.Click += this.ZoomOutButton_Click;
    this.saveButton.Click += this.SaveButton_Click;
    this.printButton.Click += this.PrintButton_Click;

    this.Editor.WordWrap = false;
    this.Editor.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Both;

    this.forceLayout = true;
    this.VScroll = true;

    // Runs layout once so the buttons sit under the editor before the form is first shown; the
    // handler ignores sender and args.
    this.DocumentViewerForm_Resize(null, null);
    this.Load += this.DocumentViewerForm_Load;
  }

  private void DocumentViewerForm_Load(object sender, System.EventArgs e)
  {
    // The snapshot holds whatever the caller put into the editor before the form loaded.
    this.originalRtf = this.Editor.Rtf;
    this.Editor.SelectionStart = 0;
    this.Editor.ScrollToCaret();
  }

  private void PrintButton_Click(object sender, System.EventArgs e)
  {
    // Printing starts from the Load snapshot, so text appended to the editor after Load is
    // replaced here.
    this.Editor.Clear();
    this.Editor.Rtf = this.originalRtf;

    System.Windows.Forms.PrintDialog printDialog = new System.Windows.Forms.PrintDialog();
    System.Windows.Forms.DialogResult result = printDialog.ShowDialog();
    System.Drawing.Printing.PrintDocument document = new System.Drawing.Printing.PrintDocument();

    printDialog.AllowSelection = true;
    printDialog.AllowSomePages = true;

    if (result == System.Windows.Forms.DialogResult.Cancel)
      return;

    // Starts at the top-left (10,10) of page 0, so each print job begins from the first character.
    this.printCharIndex = 0;
    this.printX = 10;
    this.printY = 10;
    this.printPageIndex = 0;

    document.PrinterSettings = printDialog.PrinterSettings;
    document.PrinterSettings.PrinterName = printDialog.PrinterSettings.PrinterName;
    document.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.Document_PrintPage);
    document.BeginPrint += new System.Drawing.Printing.PrintEventHandler(this.Document_BeginPrint);
    document.DocumentName = this.DocumentName;
    document.Print();
  }

  private void Document_BeginPrint(object sender, System.Drawing.Printing.PrintEventArgs e)
  {
  }

  private void PrintPlainTextPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
  {
    System.IO.StringReader reader = new System.IO.StringReader(this.Editor.Text);
    float linesPerPage = 0.0F;
    float y = 0.0F;
    int lineCount = 0;
    float x, top;
    string line;
    Font font;
    SolidBrush brush;
    int rowCount;

    x = e.MarginBounds.Left;
    x = 10;
    top = e.MarginBounds.Top;
    line = null;

    font = this.Editor.Font;
    brush = new SolidBrush(Color.Red);

    linesPerPage = (e.MarginBounds.Height / font.GetHeight(e.Graphics));

    rowCount = 0;
    while (lineCount < linesPerPage && (line = reader.ReadLine()) != null)
    {
      y = top + (lineCount * font.GetHeight(e.Graphics));
      if ((rowCount++ % 2) == 0)
        e.Graphics.FillRectangle(new System.Drawing.SolidBrush(Color.Gray),
              new System.Drawing.Rectangle((int)x, (int)y, 100, 8));

      e.Graphics.DrawString(line, font, brush, x, y, new StringFormat());

      lineCount++;
    }

    if (line != null)
    {
      e.HasMorePages = true;
    }
    else
    {
      e.HasMorePages = false;
    }
    brush.Dispose();
  }

  private void Document_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e)
  {
    SolidBrush brush = new SolidBrush(Color.Red);
    Color backColor;
    FontStyle style = FontStyle.Regular;
    Font charFont;
    bool lineFilled = false;
    int lineCount = 0;

    // Fills the page until printY comes within 20 px of the page bottom or the text runs out. For
    // example, with a page height of 1100 it stops once printY reaches 1080.
    while (this.printY < (e.PageBounds.Height - 20) && this.printCharIndex < this.Editor.TextLength)
    {
      switch (this.Editor.Text[this.printCharIndex])
      {
        case '\n':
          this.printY += this.lineHeight;
          this.printX = 10;
          lineFilled = false;
          lineCount++;

          // lineCount is counted per page, and the page-0 check limits the image to the first
          // page: after the 8th newline for AfterHeader, after the 1st for Top. Each placement
          // moves printY down by the image height plus one line.
          if (lineCount == 8 && this.printPageIndex == 0 && this.ImageLayout == ImagePosition.AfterHeader)
          {
            e.Graphics.DrawImageUnscaled(this.PageImage, new System.Drawing.Point(this.printX, this.printY));
            this.printY += this.PageImage.Height + this.lineHeight;
          }
          if (lineCount == 1 && this.printPageIndex == 0 && this.ImageLayout == ImagePosition.Top)
          {
            e.Graphics.DrawImageUnscaled(this.PageImage, new System.Drawing.Point(this.printX, this.printY));
            this.printY += this.PageImage.Height + this.lineHeight;
          }
          break;

        // Carriage returns are skipped, so a CRLF pair advances only one line.
        case '\r':
          break;

        default:
          // Selects the single character to read its colours and style. Every character then
          // advances a fixed 7 px whatever its glyph width, so 100 characters span x = 10 to 710.
          this.Editor.Select(this.printCharIndex, 1);
          backColor = this.Editor.SelectionBackColor;
          // The band is drawn once per line, at the first character whose background is not white.
          // It reaches to 10 px from the right page edge: with printX 10 on a page 850 wide, it is
          // 830 wide.
          if (backColor != Color.White && !lineFilled)
          {
            e.Graphics.FillRectangle(new System.Drawing.SolidBrush(backColor),
              new System.Drawing.Rectangle(this.printX, this.printY, e.PageBounds.Width - this.printX - 10, this.lineHeight));
            lineFilled = true;
          }
          style = this.Editor.SelectionFont.Style;
          // Keeps only the character's style; the family and the 8-point size are fixed.
          charFont = new Font("Lucida Sans Unicode", 8, style);
          e.Graphics.DrawString(this.Editor.SelectedText, charFont,
                      new SolidBrush(this.Editor.SelectionColor),
                      new PointF(this.printX, this.printY));
          this.printX += 7;
          break;
      }
      this.printCharIndex++;
    }

    // If text remains, another page is requested and the cursor returns to the top-left. The
    // incremented page index keeps the image from being drawn again.
    if (this.printCharIndex < this.Editor.TextLength)
    {
      e.HasMorePages = true;
      this.printX = 10;
      this.printY = 10;
      this.printPageIndex++;
    }
    else
      e.HasMorePages = false;

    brush.Dispose();
  }

  private void SaveButton_Click(object sender, System.EventArgs e)
  {
    System.Windows.Forms.SaveFileDialog saveDialog = new System.Windows.Forms.SaveFileDialog();
    saveDialog.InitialDirectory = System.IO.Directory.GetCurrentDirectory();

    // The current directory is the default, replaced by the configured report folder once the
    // config is loaded.
    if (Config != null && Config.IsLoaded)
    {
      saveDialog.InitialDirectory = Config.Settings.Paths.ReportDirectory;
    }

    saveDialog.FileName = this.DefaultSaveFileName;
    saveDialog.Filter = "RTF Files(*.rtf) | *.rtf";
    if (saveDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
      return;

    // The folder is stored and saved before the file write, so it is remembered even if the write
    // fails.
    if (Config != null)
    {
      string selectedFile = saveDialog.FileName;
      Config.Settings.Paths.ReportDirectory = Config.GetDirectory(selectedFile);
      Config.Save();
    }

    string fileName = saveDialog.FileName;
    string[] parts;
    bool isRtf;

    // The extension is read as the text after the last '.'. A name with no dot is saved as RTF,
    // and "report.RTF" counts as RTF after lowercasing. A dot in a folder name with no dot in the
    // file name, as in "C:\my.dir\report", yields a last part of "dir\report", so that file is
    // saved as plain text.
    parts = fileName.Split('.');

    isRtf = false;
    if (parts.Length < 2)
    {
      isRtf = true;
    }
    else
    {
      parts[parts.Length - 1] = parts[parts.Length - 1].ToLower();
      if (parts[parts.Length - 1] == "rtf")
        isRtf = true;
    }

    try
    {
      if (isRtf)
      {
        this.Editor.SaveFile(saveDialog.FileName, System.Windows.Forms.RichTextBoxStreamType.RichText);
      }
      else
      {
        this.Editor.SaveFile(saveDialog.FileName, System.Windows.Forms.RichTextBoxStreamType.PlainText);
      }
    }
    catch
    {
      System.Windows.Forms.MessageBox.Show("Cannot save the file!");
    }
  }

  private void ZoomOutButton_Click(object sender, System.EventArgs e)
  {
    // Each click lowers the zoom by 0.2, stopping at 0.2 (for example 1.0 → 0.8).
    this.zoomFactor -= 0.2F;
    if (this.zoomFactor < 0.2F)
      this.zoomFactor = 0.2F;
    this.Editor.ZoomFactor = this.zoomFactor;
  }

  private void ZoomInButton_Click(object sender, System.EventArgs e)
  {
    this.zoomFactor += 0.2F;
    if (this.zoomFactor > 3f) this.zoomFactor = 3f;
    this.Editor.ZoomFactor = this.zoomFactor;
  }

  private void CloseButton_Click(object sender, System.EventArgs e)
  {
    this.Close();
  }

  private void DocumentViewerForm_Resize(object sender, System.EventArgs e)
  {
    int widthDelta;
    int heightDelta;
    bool resized;

    // Deltas are taken against the initial form size. A negative delta leaves that dimension
    // alone, so the editor never shrinks below its designer size; a form 100 px wider gives an
    // editor 900 px wide.
    widthDelta = Size.Width - this.initialFormWidth;
    heightDelta = Size.Height - this.initialFormHeight;
    resized = false;

    if (widthDelta >= 0)
    {
      Editor.Width = this.initialEditorWidth + widthDelta;
      resized = true;
    }
    if (heightDelta >= 0)
    {
      Editor.Height = this.initialEditorHeight + heightDelta;
      resized = true;
    }

    if (resized || forceLayout)
    {
      // The editor sits at y = 0, so Editor.Height is its bottom edge. The close button is
      // right-aligned 15 px in from the form's edge, and the other buttons keep their X positions.
      this.closeButton.Location = new System.Drawing.Point(this.Width - this.closeButton.Width - 15, Editor.Height);
      zoomInButton.Location = new System.Drawing.Point(zoomInButton.Location.X, Editor.Height);
      zoomOutButton.Location = new System.Drawing.Point(zoomOutButton.Location.X, Editor.Height);
      saveButton.Location = new System.Drawing.Point(saveButton.Location.X, Editor.Height);
      printButton.Location = new System.Drawing.Point(printButton.Location.X, Editor.Height);
    }
  }

  public void AppendText(string text)
  {
    // Called off the UI thread, it queues itself asynchronously with BeginInvoke and returns at
    // once. The text is appended later, in the order the calls were queued.
    if (this.InvokeRequired)
    {
      AppendTextCallback callback = new AppendTextCallback(this.AppendText);
      this.BeginInvoke(callback, new object[] {
              text});
      return;
    }
    Editor.AppendText(text);
  }

  /// <summary>
  /// Unlike AppendText, this has no InvokeRequired check, so callers must be on the UI thread; the
  /// same holds for ScrollToEnd.
  /// </summary>
  public void ClearText()
  {
    Editor.Clear();
  }

  public void ScrollToEnd()
  {
    Editor.SelectionStart = Editor.TextLength;
    Editor.ScrollToCaret();
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && components != null)
      components.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    this.Editor = new System.Windows.Forms.RichTextBox();
    this.closeButton = new System.Windows.Forms.Button();
    this.zoomInButton = new System.Windows.Forms.Button();
    this.zoomOutButton = new System.Windows.Forms.Button();
    this.saveButton = new System.Windows.Forms.Button();
    this.printButton = new System.Windows.Forms.Button();
    this.SuspendLayout();

    this.Editor.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
    this.Editor.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
    this.Editor.Location = new System.Drawing.Point(0, 0);
    this.Editor.Name = "Editor";
    this.Editor.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.ForcedVertical;
    this.Editor.Size = new System.Drawing.Size(800, 500);
    this.Editor.TabIndex = 0;
    this.Editor.Text = string.Empty;
    this.closeButton.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
    this.closeButton.Location = new System.Drawing.Point(673, 506);
    this.closeButton.Name = "closeButton";
    this.closeButton.Size = new System.Drawing.Size(127, 40);
    this.closeButton.TabIndex = 1;
    this.closeButton.Text = "CLOSE";
    this.closeButton.UseVisualStyleBackColor = true;
    this.zoomInButton.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
    this.zoomInButton.Location = new System.Drawing.Point(0, 506);
    this.zoomInButton.Name = "zoomInButton";
    this.zoomInButton.Size = new System.Drawing.Size(75, 40);
    this.zoomInButton.TabIndex = 2;
    this.zoomInButton.Text = "ZOOM";
    this.zoomInButton.UseVisualStyleBackColor = true;
    this.zoomOutButton.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
    this.zoomOutButton.Location = new System.Drawing.Point(81, 506);
    this.zoomOutButton.Name = "zoomOutButton";
    this.zoomOutButton.Size = new System.Drawing.Size(75, 40);
    this.zoomOutButton.TabIndex = 3;
    this.zoomOutButton.Text = "ZOOM";
    this.zoomOutButton.UseVisualStyleBackColor = true;
    this.saveButton.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
    this.saveButton.Location = new System.Drawing.Point(162, 506);
    this.saveButton.Name = "saveButton";
    this.saveButton.Size = new System.Drawing.Size(75, 40);
    this.saveButton.TabIndex = 4;
    this.saveButton.Text = "Save";
    this.saveButton.UseVisualStyleBackColor = true;
    this.printButton.Font = new System.Drawing.Font("Lucida Sans Unicode", 9F);
    this.printButton.Location = new System.Drawing.Point(243, 506);
    this.printButton.Name = "printButton";
    this.printButton.Size = new System.Drawing.Size(75, 40);
    this.printButton.TabIndex = 5;
    this.printButton.Text = "PRINT";
    this.printButton.UseVisualStyleBackColor = true;

    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    this.ClientSize = new System.Drawing.Size(800, 547);
    this.Controls.Add(this.printButton);
    this.Controls.Add(this.saveButton);
    this.Controls.Add(this.zoomOutButton);
    this.Controls.Add(this.zoomInButton);
    this.Controls.Add(this.closeButton);
    this.Controls.Add(this.Editor);
    this.Name = "DocumentViewerForm";
    this.Text = "Generation Report";
    this.ResumeLayout(false);
  }

  /// <summary>
  /// Matches AppendText's signature so it can be passed to BeginInvoke.
  /// </summary>
  private delegate void AppendTextCallback(string text);
}
