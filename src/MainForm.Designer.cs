partial class MainForm
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        this.mapPictureBox = new System.Windows.Forms.PictureBox();
        this.timingPictureBox = new System.Windows.Forms.PictureBox();
        this.overviewPictureBox = new System.Windows.Forms.PictureBox();
        this.controlPanel = new System.Windows.Forms.Panel();
        this.lapScalePictureBox = new System.Windows.Forms.PictureBox();
        this.timeTrackBar = new System.Windows.Forms.TrackBar();
        this.freezeViewCheckBox = new System.Windows.Forms.CheckBox();
        this.speedLabel = new System.Windows.Forms.Label();
        this.positionLabel = new System.Windows.Forms.Label();
        this.durationLabel = new System.Windows.Forms.Label();
        this.fastBackwardButton = new System.Windows.Forms.Button();
        this.slowBackwardButton = new System.Windows.Forms.Button();
        this.fastForwardButton = new System.Windows.Forms.Button();
        this.slowForwardButton = new System.Windows.Forms.Button();
        this.playButton = new System.Windows.Forms.Button();
        this.memoryLabel = new System.Windows.Forms.Label();
        this.toolStrip1 = new System.Windows.Forms.ToolStrip();
        this.fileDropDown = new System.Windows.Forms.ToolStripDropDownButton();
        this.openMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.unloadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.overviewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.compareMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.fileSeparator = new System.Windows.Forms.ToolStripSeparator();
        this.viewDropDown = new System.Windows.Forms.ToolStripDropDownButton();
        this.mapMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.autoScaleMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.smoothingMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.highContrastMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.viewSeparator = new System.Windows.Forms.ToolStripSeparator();
        this.dataDropDown = new System.Windows.Forms.ToolStripDropDownButton();
        this.settingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.viewSettingsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.markersMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.dataSeparator = new System.Windows.Forms.ToolStripSeparator();
        this.toolsDropDown = new System.Windows.Forms.ToolStripDropDownButton();
        this.optionsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.aboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.closeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.shiftTrackMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        ((System.ComponentModel.ISupportInitialize)(this.mapPictureBox)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.timingPictureBox)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.overviewPictureBox)).BeginInit();
        this.controlPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lapScalePictureBox)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.timeTrackBar)).BeginInit();
        this.toolStrip1.SuspendLayout();
        this.SuspendLayout();
        // 
        // mapPictureBox
        // 
        this.mapPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.mapPictureBox.Location = new System.Drawing.Point(217, 29);
        this.mapPictureBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.mapPictureBox.Name = "mapPictureBox";
        this.mapPictureBox.Size = new System.Drawing.Size(791, 589);
        this.mapPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.mapPictureBox.TabIndex = 0;
        this.mapPictureBox.TabStop = false;
        // 
        // timingPictureBox
        // 
        this.timingPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.timingPictureBox.Location = new System.Drawing.Point(217, 619);
        this.timingPictureBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.timingPictureBox.Name = "timingPictureBox";
        this.timingPictureBox.Size = new System.Drawing.Size(791, 5);
        this.timingPictureBox.TabIndex = 4;
        this.timingPictureBox.TabStop = false;
        // 
        // overviewPictureBox
        // 
        this.overviewPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.overviewPictureBox.Location = new System.Drawing.Point(0, 29);
        this.overviewPictureBox.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.overviewPictureBox.Name = "overviewPictureBox";
        this.overviewPictureBox.Size = new System.Drawing.Size(216, 152);
        this.overviewPictureBox.TabIndex = 5;
        this.overviewPictureBox.TabStop = false;
        // 
        // controlPanel
        // 
        this.controlPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        this.controlPanel.Controls.Add(this.lapScalePictureBox);
        this.controlPanel.Controls.Add(this.timeTrackBar);
        this.controlPanel.Controls.Add(this.freezeViewCheckBox);
        this.controlPanel.Controls.Add(this.speedLabel);
        this.controlPanel.Controls.Add(this.positionLabel);
        this.controlPanel.Controls.Add(this.durationLabel);
        this.controlPanel.Controls.Add(this.fastBackwardButton);
        this.controlPanel.Controls.Add(this.slowBackwardButton);
        this.controlPanel.Controls.Add(this.fastForwardButton);
        this.controlPanel.Controls.Add(this.slowForwardButton);
        this.controlPanel.Controls.Add(this.playButton);
        this.controlPanel.Location = new System.Drawing.Point(217, 626);
        this.controlPanel.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.controlPanel.Name = "controlPanel";
        this.controlPanel.Size = new System.Drawing.Size(791, 78);
        this.controlPanel.TabIndex = 6;
        // 
        // lapScalePictureBox
        // 
        this.lapScalePictureBox.Location = new System.Drawing.Point(132, 23);
        this.lapScalePictureBox.Name = "lapScalePictureBox";
        this.lapScalePictureBox.Size = new System.Drawing.Size(597, 15);
        this.lapScalePictureBox.TabIndex = 14;
        this.lapScalePictureBox.TabStop = false;
        // 
        // timeTrackBar
        // 
        this.timeTrackBar.AutoSize = false;
        this.timeTrackBar.BackColor = System.Drawing.SystemColors.Control;
        this.timeTrackBar.Location = new System.Drawing.Point(132, 1);
        this.timeTrackBar.Name = "timeTrackBar";
        this.timeTrackBar.Size = new System.Drawing.Size(606, 29);
        this.timeTrackBar.TabIndex = 13;
        // 
        // freezeViewCheckBox
        // 
        this.freezeViewCheckBox.AutoSize = true;
        this.freezeViewCheckBox.Location = new System.Drawing.Point(6, 6);
        this.freezeViewCheckBox.Name = "freezeViewCheckBox";
        this.freezeViewCheckBox.Size = new System.Drawing.Size(70, 19);
        this.freezeViewCheckBox.TabIndex = 12;
        this.freezeViewCheckBox.Text = "Motion";
        this.freezeViewCheckBox.UseVisualStyleBackColor = true;
        // 
        // speedLabel
        // 
        this.speedLabel.AutoSize = true;
        this.speedLabel.Location = new System.Drawing.Point(138, 45);
        this.speedLabel.Name = "speedLabel";
        this.speedLabel.Size = new System.Drawing.Size(21, 15);
        this.speedLabel.TabIndex = 11;
        this.speedLabel.Text = "--";
        // 
        // positionLabel
        // 
        this.positionLabel.AutoSize = true;
        this.positionLabel.Location = new System.Drawing.Point(97, 6);
        this.positionLabel.Name = "positionLabel";
        this.positionLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
        this.positionLabel.Size = new System.Drawing.Size(13, 15);
        this.positionLabel.TabIndex = 10;
        this.positionLabel.Text = "--";
        this.positionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // durationLabel
        // 
        this.durationLabel.AutoSize = true;
        this.durationLabel.Location = new System.Drawing.Point(744, 6);
        this.durationLabel.Name = "durationLabel";
        this.durationLabel.Size = new System.Drawing.Size(24, 15);
        this.durationLabel.TabIndex = 9;
        this.durationLabel.Text = "label4";
        // 
        // fastBackwardButton
        // 
        this.fastBackwardButton.Location = new System.Drawing.Point(188, 37);
        this.fastBackwardButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.fastBackwardButton.Name = "fastBackwardButton";
        this.fastBackwardButton.Size = new System.Drawing.Size(62, 39);
        this.fastBackwardButton.TabIndex = 8;
        this.fastBackwardButton.Text = "&+";
        this.fastBackwardButton.UseVisualStyleBackColor = true;
        // 
        // slowBackwardButton
        // 
        this.slowBackwardButton.Location = new System.Drawing.Point(251, 37);
        this.slowBackwardButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.slowBackwardButton.Name = "slowBackwardButton";
        this.slowBackwardButton.Size = new System.Drawing.Size(60, 39);
        this.slowBackwardButton.TabIndex = 7;
        this.slowBackwardButton.Text = "Pen";
        this.slowBackwardButton.UseVisualStyleBackColor = true;
        // 
        // fastForwardButton
        // 
        this.fastForwardButton.Location = new System.Drawing.Point(430, 37);
        this.fastForwardButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.fastForwardButton.Name = "fastForwardButton";
        this.fastForwardButton.Size = new System.Drawing.Size(62, 39);
        this.fastForwardButton.TabIndex = 5;
        this.fastForwardButton.Text = "Save";
        this.fastForwardButton.UseVisualStyleBackColor = true;
        // 
        // slowForwardButton
        // 
        this.slowForwardButton.Location = new System.Drawing.Point(368, 37);
        this.slowForwardButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.slowForwardButton.Name = "slowForwardButton";
        this.slowForwardButton.Size = new System.Drawing.Size(62, 39);
        this.slowForwardButton.TabIndex = 4;
        this.slowForwardButton.Text = "All";
        this.slowForwardButton.UseVisualStyleBackColor = true;
        // 
        // playButton
        // 
        this.playButton.Location = new System.Drawing.Point(312, 37);
        this.playButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.playButton.Name = "playButton";
        this.playButton.Size = new System.Drawing.Size(55, 39);
        this.playButton.TabIndex = 1;
        this.playButton.Text = "Sort";
        this.playButton.UseVisualStyleBackColor = true;
        // 
        // memoryLabel
        // 
        this.memoryLabel.AutoSize = true;
        this.memoryLabel.Location = new System.Drawing.Point(94, 96);
        this.memoryLabel.Name = "memoryLabel";
        this.memoryLabel.Size = new System.Drawing.Size(41, 15);
        this.memoryLabel.TabIndex = 7;
        this.memoryLabel.Text = "label3";
        // 
        // toolStrip1
        // 
        this.toolStrip1.AllowMerge = false;
        this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.fileDropDown,
        this.fileSeparator,
        this.viewDropDown,
        this.viewSeparator,
        this.dataDropDown,
        this.dataSeparator,
        this.toolsDropDown});
        this.toolStrip1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.Flow;
        this.toolStrip1.Location = new System.Drawing.Point(0, 0);
        this.toolStrip1.Name = "toolStrip1";
        this.toolStrip1.Size = new System.Drawing.Size(1008, 23);
        this.toolStrip1.TabIndex = 8;
        this.toolStrip1.Text = "toolStrip1";
        // 
        // fileDropDown
        // 
        this.fileDropDown.AutoToolTip = false;
        this.fileDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        this.fileDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.openMenuItem,
        this.unloadMenuItem,
        this.overviewMenuItem,
        this.compareMenuItem});
        this.fileDropDown.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
        this.fileDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.fileDropDown.Name = "fileDropDown";
        this.fileDropDown.Size = new System.Drawing.Size(48, 20);
        this.fileDropDown.Text = "File";
        // 
        // openMenuItem
        // 
        this.openMenuItem.Name = "openMenuItem";
        this.openMenuItem.Size = new System.Drawing.Size(192, 22);
        this.openMenuItem.Text = "Open R4 data file";
        // 
        // unloadMenuItem
        // 
        this.unloadMenuItem.Name = "unloadMenuItem";
        this.unloadMenuItem.Size = new System.Drawing.Size(192, 22);
        this.unloadMenuItem.Text = "Digitalizer file";
        // 
        // overviewMenuItem
        // 
        this.overviewMenuItem.Checked = true;
        this.overviewMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.overviewMenuItem.Name = "overviewMenuItem";
        this.overviewMenuItem.Size = new System.Drawing.Size(192, 22);
        this.overviewMenuItem.Text = "Digital Overlay On";
        // 
        // compareMenuItem
        // 
        this.compareMenuItem.Name = "compareMenuItem";
        this.compareMenuItem.Size = new System.Drawing.Size(192, 22);
        this.compareMenuItem.Text = "Exit";
        // 
        // fileSeparator
        // 
        this.fileSeparator.Name = "fileSeparator";
        this.fileSeparator.Size = new System.Drawing.Size(6, 23);
        // 
        // viewDropDown
        // 
        this.viewDropDown.AutoToolTip = false;
        this.viewDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        this.viewDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.mapMenuItem,
        this.autoScaleMenuItem,
        this.smoothingMenuItem,
        this.highContrastMenuItem});
        this.viewDropDown.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
        this.viewDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.viewDropDown.Name = "viewDropDown";
        this.viewDropDown.Size = new System.Drawing.Size(61, 20);
        this.viewDropDown.Text = "Graphic";
        // 
        // mapMenuItem
        // 
        this.mapMenuItem.Checked = true;
        this.mapMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.mapMenuItem.Name = "mapMenuItem";
        this.mapMenuItem.Size = new System.Drawing.Size(166, 22);
        this.mapMenuItem.Text = "Graphic Clip";
        // 
        // autoScaleMenuItem
        // 
        this.autoScaleMenuItem.Checked = true;
        this.autoScaleMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.autoScaleMenuItem.Name = "autoScaleMenuItem";
        this.autoScaleMenuItem.Size = new System.Drawing.Size(166, 22);
        this.autoScaleMenuItem.Text = "3d Plot Clip";
        // 
        // smoothingMenuItem
        // 
        this.smoothingMenuItem.Checked = true;
        this.smoothingMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.smoothingMenuItem.Name = "smoothingMenuItem";
        this.smoothingMenuItem.Size = new System.Drawing.Size(166, 22);
        this.smoothingMenuItem.Text = "Crop View";
        // 
        // highContrastMenuItem
        // 
        this.highContrastMenuItem.Checked = true;
        this.highContrastMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
        this.highContrastMenuItem.Name = "highContrastMenuItem";
        this.highContrastMenuItem.Size = new System.Drawing.Size(166, 22);
        this.highContrastMenuItem.Text = "Timestamps";
        // 
        // viewSeparator
        // 
        this.viewSeparator.Name = "viewSeparator";
        this.viewSeparator.Size = new System.Drawing.Size(6, 23);
        // 
        // dataDropDown
        // 
        this.dataDropDown.AutoToolTip = false;
        this.dataDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        this.dataDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.settingsMenuItem,
        this.viewSettingsMenuItem,
        this.markersMenuItem,
        this.shiftTrackMenuItem});
        this.dataDropDown.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton3.Image")));
        this.dataDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.dataDropDown.Name = "dataDropDown";
        this.dataDropDown.Size = new System.Drawing.Size(52, 20);
        this.dataDropDown.Text = "Data";
        // 
        // settingsMenuItem
        // 
        this.settingsMenuItem.Name = "settingsMenuItem";
        this.settingsMenuItem.Size = new System.Drawing.Size(278, 22);
        this.settingsMenuItem.Text = "Display properties";
        // 
        // viewSettingsMenuItem
        // 
        this.viewSettingsMenuItem.Name = "viewSettingsMenuItem";
        this.viewSettingsMenuItem.Size = new System.Drawing.Size(278, 22);
        this.viewSettingsMenuItem.Text = "Go to new position in depth";
        // 
        // markersMenuItem
        // 
        this.markersMenuItem.Name = "markersMenuItem";
        this.markersMenuItem.Size = new System.Drawing.Size(278, 22);
        this.markersMenuItem.Text = "Save view as PowerPoint slide";
        // 
        // dataSeparator
        // 
        this.dataSeparator.Name = "dataSeparator";
        this.dataSeparator.Size = new System.Drawing.Size(6, 23);
        // 
        // toolsDropDown
        // 
        this.toolsDropDown.AutoToolTip = false;
        this.toolsDropDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        this.toolsDropDown.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.optionsMenuItem,
        this.aboutMenuItem,
        this.closeMenuItem});
        this.toolsDropDown.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton4.Image")));
        this.toolsDropDown.ImageTransparentColor = System.Drawing.Color.Magenta;
        this.toolsDropDown.Name = "toolsDropDown";
        this.toolsDropDown.Size = new System.Drawing.Size(61, 20);
        this.toolsDropDown.Text = "Utilities";
        // 
        // optionsMenuItem
        // 
        this.optionsMenuItem.Name = "optionsMenuItem";
        this.optionsMenuItem.Size = new System.Drawing.Size(121, 22);
        this.optionsMenuItem.Text = "Convert R2 v.72 k";
        // 
        // aboutMenuItem
        // 
        this.aboutMenuItem.Name = "aboutMenuItem";
        this.aboutMenuItem.Size = new System.Drawing.Size(121, 22);
        this.aboutMenuItem.Text = "Convert .PLT";
        // 
        // closeMenuItem
        // 
        this.closeMenuItem.Name = "closeMenuItem";
        this.closeMenuItem.Size = new System.Drawing.Size(121, 22);
        this.closeMenuItem.Text = "Convert COM";
        // 
        // shiftTrackMenuItem
        // 
        this.shiftTrackMenuItem.Name = "shiftTrackMenuItem";
        this.shiftTrackMenuItem.Size = new System.Drawing.Size(278, 22);
        this.shiftTrackMenuItem.Text = "Remove all profiles one by one";
        // 
        // MainForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(1008, 704);
        this.Controls.Add(this.toolStrip1);
        this.Controls.Add(this.controlPanel);
        this.Controls.Add(this.overviewPictureBox);
        this.Controls.Add(this.timingPictureBox);
        this.Controls.Add(this.mapPictureBox);
        this.Controls.Add(this.memoryLabel);
        this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F);
        this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.Name = "MainForm";
        this.Text = "R4 v3.1";
        this.Load += new System.EventHandler(this.MainForm_Load);
        ((System.ComponentModel.ISupportInitialize)(this.mapPictureBox)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.timingPictureBox)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.overviewPictureBox)).EndInit();
        this.controlPanel.ResumeLayout(false);
        this.controlPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.lapScalePictureBox)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.timeTrackBar)).EndInit();
        this.toolStrip1.ResumeLayout(false);
        this.toolStrip1.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion
}
