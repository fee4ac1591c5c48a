/*
 * Lets the user tick any of up to 15 labelled items, then returns the ticked states in Selections
 * and whether OK was pressed in Confirmed. Callers fill itemLabels after construction and before
 * showing the form. The checkboxes are only created in Load, so the button handlers depend on Load
 * having run. OK and Cancel both copy the checkbox states and differ only in Confirmed, while
 * Escape closes without copying.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class SelectionForm : System.Windows.Forms.Form
{
  private System.ComponentModel.IContainer components;
  private System.Windows.Forms.Label titleLabel;
  private System.Windows.Forms.Label promptLabel;
  private System.Windows.Forms.CheckBox selectAllCheckBox;
  private System.Windows.Forms.Button okButton;
  private System.Windows.Forms.Button cancelButton;
  private System.Windows.Forms.CheckBox[] itemCheckBoxes;
  /// <summary>
  /// Fixed at 15 entries by the constructor; a null entry is shown as a placeholder.
  /// </summary>
  public string[] itemLabels;
  /// <summary>
  /// Set true only by the OK button.
  /// </summary>
  public bool Confirmed;
  public bool[] Selections;

  public SelectionForm()
  {
    InitializeComponent();

    // Replaces the Fixed3D border set in InitializeComponent.
    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;

    this.itemLabels = new string[15];
    for (int i = 0; i < this.itemLabels.Length; i++)
      this.itemLabels[i] = null;

    this.cancelButton.Click += this.CancelButton_Click;
    this.okButton.Click += this.OkButton_Click;

    // Sized from itemLabels so each Selections index matches a checkbox index.
    this.Selections = new bool[this.itemLabels.Length];
    this.selectAllCheckBox.Click += this.SelectAllCheckBox_Click;
    this.Resize += this.SelectionForm_Resize;
  }
  protected override void Dispose(bool disposing)
  {
    if (disposing && this.components != null)
      this.components.Dispose();
    base.Dispose(disposing);
  }
  private void InitializeComponent()
  {
    this.titleLabel = new System.Windows.Forms.Label();
    this.promptLabel = new System.Windows.Forms.Label();
    this.selectAllCheckBox = new System.Windows.Forms.CheckBox();
    this.okButton = new System.Windows.Forms.Button();
    this.cancelButton = new System.Windows.Forms.Button();
    this.SuspendLayout();

    this.titleLabel.AutoSize = true;
    this.titleLabel.Location = new System.Drawing.Point(12, 22);
    this.titleLabel.Name = "titleLabel";
    this.titleLabel.Size = new System.Drawing.Size(362, 18);
    this.titleLabel.TabIndex = 0;
    this.titleLabel.Text = "K2 detected more than one SITE_GROUP in the current .STL file!";
    this.promptLabel.AutoSize = true;
    this.promptLabel.Location = new System.Drawing.Point(12, 53);
    this.promptLabel.Name = "promptLabel";
    this.promptLabel.Size = new System.Drawing.Size(480, 36);
    this.promptLabel.TabIndex = 1;
    this.promptLabel.Text = "Do you want to display all these files? Or select one onlyby checking any of the f" +
        "olllowing boxes then press OK.";
    this.selectAllCheckBox.AutoSize = true;
    this.selectAllCheckBox.Location = new System.Drawing.Point(15, 96);
    this.selectAllCheckBox.Name = "selectAllCheckBox";
    this.selectAllCheckBox.Size = new System.Drawing.Size(91, 22);
    this.selectAllCheckBox.TabIndex = 2;
    this.selectAllCheckBox.Text = "Select All";
    this.selectAllCheckBox.UseVisualStyleBackColor = true;
    this.okButton.Location = new System.Drawing.Point(617, 404);
    this.okButton.Name = "okButton";
    this.okButton.Size = new System.Drawing.Size(163, 52);
    this.okButton.TabIndex = 3;
    this.okButton.Text = "OK";
    this.okButton.UseVisualStyleBackColor = true;
    this.cancelButton.Location = new System.Drawing.Point(448, 404);
    this.cancelButton.Name = "cancelButton";
    this.cancelButton.Size = new System.Drawing.Size(163, 52);
    this.cancelButton.TabIndex = 4;
    this.cancelButton.Text = "CANCEL";
    this.cancelButton.UseVisualStyleBackColor = true;

    this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    this.ClientSize = new System.Drawing.Size(784, 462);
    this.Controls.Add(this.cancelButton);
    this.Controls.Add(this.okButton);
    this.Controls.Add(this.selectAllCheckBox);
    this.Controls.Add(this.promptLabel);
    this.Controls.Add(this.titleLabel);
    this.Font = new System.Drawing.Font("Lucida Sans Unicode", 12F);
    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
    this.Margin = new System.Windows.Forms.Padding(4);
    this.Name = "SelectionForm";
    this.Text = "K2 Site File Selector";
    this.Load += this.SelectionForm_Load;
    this.ResumeLayout(false);
    this.PerformLayout();
  }

  private void SelectionForm_Resize(object sender, System.EventArgs e)
  {
  }
  private void SelectAllCheckBox_Click(object sender, System.EventArgs e)
  {
    for (int i = 0; i < this.itemCheckBoxes.Length; i++)
      this.itemCheckBoxes[i].Checked = this.selectAllCheckBox.Checked;
  }
  private void OkButton_Click(object sender, System.EventArgs e)
  {
    for (int i = 0; i < this.itemCheckBoxes.Length; i++)
      this.Selections[i] = this.itemCheckBoxes[i].Checked;
    this.Confirmed = true;
    this.Close();
  }
  private void CancelButton_Click(object sender, System.EventArgs e)
  {
    // Cancel still copies the states, so callers must check Confirmed before using Selections.
    for (int i = 0; i < this.itemCheckBoxes.Length; i++)
      this.Selections[i] = this.itemCheckBoxes[i].Checked;
    this.Confirmed = false;
    this.Close();
  }

  private void SelectionForm_Load(object sender, System.EventArgs e)
  {
    this.itemCheckBoxes = new System.Windows.Forms.CheckBox[15];
    int index = 0;
    {
      string prefix;
      // Two columns of up to 8 rows each. The index < 15 check stops the second column at 7 items;
      // index 9 lands in column 1, row 1, at (315, 175).
      for (int column = 0; column < 2; column++)
      {
        for (int row = 0; row < 8; row++)
        {
          if (index < 15)
          {
            this.itemCheckBoxes[index] = new System.Windows.Forms.CheckBox();
            this.itemCheckBoxes[index].AutoSize = true;
            this.itemCheckBoxes[index].Font = new System.Drawing.Font("Lucida Sans Unicode", 12F);
            // Gives two-digit numbering: index 0 becomes "01" and index 9 becomes "10".
            if (index < 9)
              prefix = "0" + (index + 1).ToString();
            else
              prefix = "" + (index + 1).ToString();
            // Items without a label get "???" text in dark blue.
            if (this.itemLabels[index] == null)
            {
              this.itemCheckBoxes[index].Text = prefix + ". ??? ";
              this.itemCheckBoxes[index].ForeColor = System.Drawing.Color.DarkBlue;
            }
            else
            {
              this.itemCheckBoxes[index].Text = prefix + ". " + this.itemLabels[index];
            }
            this.itemCheckBoxes[index].Location = new System.Drawing.Point(15 + column * 300, 150 + row * 25);
            this.itemCheckBoxes[index].Checked = false;
            index++;
          }
        }
      }
    }

    this.Controls.AddRange(this.itemCheckBoxes);

    this.KeyPreview = true;
  }

  protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
  {
    // Escape clears Confirmed and closes the form without touching Selections.
    if (keyData == System.Windows.Forms.Keys.Escape)
    {
      this.Confirmed = false;
      this.Close();
    }
    return base.ProcessCmdKey(ref msg, System.Windows.Forms.Keys.None);
  }
}
