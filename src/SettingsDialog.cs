/*
 * A preferences dialog that copies its public fields into controls on Load and back again on OK.
 * Callers set Mode, FirstOption, HiddenOption and ThirdOption before showing it, then read them
 * along with Result afterwards. Cancel only sets Result, so the fields keep their incoming values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public sealed class SettingsDialog : System.Windows.Forms.Form
{
  private System.ComponentModel.IContainer components;
  private System.Windows.Forms.GroupBox viewGroupBox;
  private System.Windows.Forms.RadioButton topViewRadioButton;
  private System.Windows.Forms.RadioButton sideViewRadioButton;
  private System.Windows.Forms.RadioButton endViewRadioButton;
  private System.Windows.Forms.Button okButton;
  private System.Windows.Forms.Button cancelButton;
  private System.Windows.Forms.GroupBox miscGroupBox;
  private System.Windows.Forms.CheckBox displayFixCheckBox;
  private System.Windows.Forms.CheckBox guidelinesCheckBox;
  private System.Windows.Forms.Label displayFixLabel;
  private System.Windows.Forms.CheckBox siteTreeCheckBox;
  /// <summary>
  /// FirstOption maps to the guidelines checkbox, HiddenOption to the hidden display-fix checkbox,
  /// and ThirdOption to the site-tree checkbox.
  /// </summary>
  public bool FirstOption;
  public bool HiddenOption;
  public ChartLegend Mode = ChartLegend.TopView;
  /// <summary>
  /// Starts as Yes, and only the Cancel button changes it, so closing the window any other way
  /// leaves Yes.
  /// </summary>
  public System.Windows.Forms.DialogResult Result = System.Windows.Forms.DialogResult.Yes;
  public bool ThirdOption = true;

  public SettingsDialog()
  {
    InitializeComponent();

    // A default that Load overrides from Mode; it stays checked when Mode matches none of the
    // three cases in Load.
    topViewRadioButton.Checked = true;

    cancelButton.Click += this.CancelButton_Click;
    okButton.Click += this.OkButton_Click;

    this.Load += this.SettingsDialog_Load;
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing && this.components != null)
      this.components.Dispose();
    base.Dispose(disposing);
  }
  private void InitializeComponent()
  {
    this.viewGroupBox = new System.Windows.Forms.GroupBox();
    this.topViewRadioButton = new System.Windows.Forms.RadioButton();
    this.sideViewRadioButton = new System.Windows.Forms.RadioButton();
    this.endViewRadioButton = new System.Windows.Forms.RadioButton();
    this.okButton = new System.Windows.Forms.Button();
    this.cancelButton = new System.Windows.Forms.Button();
    this.miscGroupBox = new System.Windows.Forms.GroupBox();
    this.siteTreeCheckBox = new System.Windows.Forms.CheckBox();
    this.displayFixLabel = new System.Windows.Forms.Label();
    this.displayFixCheckBox = new System.Windows.Forms.CheckBox();
    this.guidelinesCheckBox = new System.Windows.Forms.CheckBox();
    this.viewGroupBox.SuspendLayout();
    this.miscGroupBox.SuspendLayout();
    this.SuspendLayout();

    this.viewGroupBox.Controls.Add(this.topViewRadioButton);
    this.viewGroupBox.Controls.Add(this.sideViewRadioButton);
    this.viewGroupBox.Controls.Add(this.endViewRadioButton);
    this.viewGroupBox.Location = new System.Drawing.Point(12, 12);
    this.viewGroupBox.Name = "viewGroupBox";
    this.viewGroupBox.Size = new System.Drawing.Size(226, 150);
    this.viewGroupBox.TabIndex = 0;
    this.viewGroupBox.TabStop = false;
    this.viewGroupBox.Text = "Viewing Options";

    this.topViewRadioButton.AutoSize = true;
    this.topViewRadioButton.Location = new System.Drawing.Point(44, 81);
    this.topViewRadioButton.Name = "topViewRadioButton";
    this.topViewRadioButton.Size = new System.Drawing.Size(114, 22);
    this.topViewRadioButton.TabIndex = 2;
    this.topViewRadioButton.TabStop = true;
    this.topViewRadioButton.Text = "Top Projection";
    this.topViewRadioButton.UseVisualStyleBackColor = true;

    this.sideViewRadioButton.AutoSize = true;
    this.sideViewRadioButton.Location = new System.Drawing.Point(44, 53);
    this.sideViewRadioButton.Name = "sideViewRadioButton";
    this.sideViewRadioButton.Size = new System.Drawing.Size(90, 22);
    this.sideViewRadioButton.TabIndex = 1;
    this.sideViewRadioButton.TabStop = true;
    this.sideViewRadioButton.Text = "Side View";
    this.sideViewRadioButton.UseVisualStyleBackColor = true;

    this.endViewRadioButton.AutoSize = true;
    this.endViewRadioButton.Location = new System.Drawing.Point(44, 25);
    this.endViewRadioButton.Name = "endViewRadioButton";
    this.endViewRadioButton.Size = new System.Drawing.Size(90, 22);
    this.endViewRadioButton.TabIndex = 0;
    this.endViewRadioButton.TabStop = true;
    this.endViewRadioButton.Text = "End View";
    this.endViewRadioButton.UseVisualStyleBackColor = true;

    this.okButton.Location = new System.Drawing.Point(373, 259);
    this.okButton.Name = "okButton";
    this.okButton.Size = new System.Drawing.Size(137, 50);
    this.okButton.TabIndex = 1;
    this.okButton.Text = "OK";
    this.okButton.UseVisualStyleBackColor = true;

    this.cancelButton.Location = new System.Drawing.Point(223, 259);
    this.cancelButton.Name = "cancelButton";
    this.cancelButton.Size = new System.Drawing.Size(137, 50);
    this.cancelButton.TabIndex = 2;
    this.cancelButton.Text = "CANCEL";
    this.cancelButton.UseVisualStyleBackColor = true;

    this.miscGroupBox.Controls.Add(this.siteTreeCheckBox);
    this.miscGroupBox.Controls.Add(this.displayFixLabel);
    this.miscGroupBox.Controls.Add(this.displayFixCheckBox);
    this.miscGroupBox.Controls.Add(this.guidelinesCheckBox);
    this.miscGroupBox.Location = new System.Drawing.Point(244, 13);
    this.miscGroupBox.Name = "miscGroupBox";
    this.miscGroupBox.Size = new System.Drawing.Size(266, 240);
    this.miscGroupBox.TabIndex = 3;
    this.miscGroupBox.TabStop = false;
    this.miscGroupBox.Text = "Miscellaneous";

    this.siteTreeCheckBox.AutoSize = true;
    this.siteTreeCheckBox.Location = new System.Drawing.Point(19, 155);
    this.siteTreeCheckBox.Name = "siteTreeCheckBox";
    this.siteTreeCheckBox.Size = new System.Drawing.Size(133, 22);
    this.siteTreeCheckBox.TabIndex = 3;
    this.siteTreeCheckBox.Text = "Show Site Tree";
    this.siteTreeCheckBox.UseVisualStyleBackColor = true;

    this.displayFixLabel.AutoSize = true;
    this.displayFixLabel.Location = new System.Drawing.Point(16, 49);
    this.displayFixLabel.Name = "displayFixLabel";
    this.displayFixLabel.Size = new System.Drawing.Size(225, 54);
    this.displayFixLabel.TabIndex = 2;
    this.displayFixLabel.Text = "Checking this option helps remedy display problems on some computers. This operation may slow the system performance.";

    this.displayFixCheckBox.AutoSize = true;
    this.displayFixCheckBox.Location = new System.Drawing.Point(19, 127);
    this.displayFixCheckBox.Name = "displayFixCheckBox";
    this.displayFixCheckBox.Size = new System.Drawing.Size(149, 22);
    this.displayFixCheckBox.TabIndex = 1;
    this.displayFixCheckBox.Text = "Displayfix (slower)";
    this.displayFixCheckBox.UseVisualStyleBackColor = true;

    this.guidelinesCheckBox.AutoSize = true;
    this.guidelinesCheckBox.Location = new System.Drawing.Point(19, 24);
    this.guidelinesCheckBox.Name = "guidelinesCheckBox";
    this.guidelinesCheckBox.Size = new System.Drawing.Size(200, 22);
    this.guidelinesCheckBox.TabIndex = 0;
    this.guidelinesCheckBox.Text = "Show Object Guidelines";
    this.guidelinesCheckBox.UseVisualStyleBackColor = true;

    this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    this.ClientSize = new System.Drawing.Size(522, 321);
    this.Controls.Add(this.miscGroupBox);
    this.Controls.Add(this.cancelButton);
    this.Controls.Add(this.okButton);
    this.Controls.Add(this.viewGroupBox);
    this.Font = new System.Drawing.Font("Lucida Sans Unicode", 12F);
    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
    this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
    this.Name = "SettingsDialog";
    this.Text = "Preferences";
    this.viewGroupBox.ResumeLayout(false);
    this.viewGroupBox.PerformLayout();
    this.miscGroupBox.ResumeLayout(false);
    this.miscGroupBox.PerformLayout();
    this.ResumeLayout(false);
  }

  private void SettingsDialog_Load(object sender, System.EventArgs e)
  {
    switch (this.Mode)
    {
      case ChartLegend.EndView:
        this.endViewRadioButton.Checked = true;
        break;
      case ChartLegend.SideView:
        this.sideViewRadioButton.Checked = true;
        break;
      case ChartLegend.TopView:
        this.topViewRadioButton.Checked = true;
        break;
    }
    this.displayFixCheckBox.Checked = this.HiddenOption;
    this.guidelinesCheckBox.Checked = this.FirstOption;

    // Hidden, so the user cannot change it; OK therefore writes HiddenOption back with its loaded
    // value.
    this.displayFixCheckBox.Visible = false;

    this.siteTreeCheckBox.Checked = this.ThirdOption;
  }

  private void OkButton_Click(object sender, System.EventArgs e)
  {
    // The radio buttons share a group box and are mutually exclusive, so only one of these checks
    // can match.
    if (this.topViewRadioButton.Checked)
      this.Mode = ChartLegend.TopView;
    if (this.endViewRadioButton.Checked)
      this.Mode = ChartLegend.EndView;
    if (this.sideViewRadioButton.Checked)
      this.Mode = ChartLegend.SideView;
    this.FirstOption = this.guidelinesCheckBox.Checked;
    this.HiddenOption = this.displayFixCheckBox.Checked;

    this.ThirdOption = this.siteTreeCheckBox.Checked;

    this.Result = System.Windows.Forms.DialogResult.Yes;
    this.Close();
  }

  private void CancelButton_Click(object sender, System.EventArgs e)
  {
    // The public fields are left exactly as the caller set them.
    this.Result = System.Windows.Forms.DialogResult.Cancel;
    this.Close();
  }
}
