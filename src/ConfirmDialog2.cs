/*
 * Three-button dialog that records Yes, No or Cancel in Result for the button clicked and then
 * closes; the caller reads Result afterwards.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class ConfirmDialog2 : Form {
	private System.ComponentModel.IContainer components;
	private Label messageLabel;
	private Button yesButton;
	private Button noButton;
	private Button cancelButton;
	/// <summary>
	/// Stays Cancel when the form closes any other way, such as from the title-bar close box.
	/// </summary>
	public DialogResult Result = DialogResult.Cancel;

	public ConfirmDialog2() {
		InitializeComponent();

		yesButton.Click += new EventHandler(OnYesClick);
		noButton.Click += new EventHandler(OnNoClick);
		cancelButton.Click += new EventHandler(OnCancelClick);
	}
	private void OnCancelClick(object sender, EventArgs e) {
		Result = DialogResult.Cancel;
		Close();
	}

	private void OnNoClick(object sender, EventArgs e) {
		Result = DialogResult.No;
		Close();
	}

	private void OnYesClick(object sender, EventArgs e) {
		Result = DialogResult.Yes;
		Close();
	}
	protected override void Dispose( bool disposing ) {
		if( disposing && components != null ) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent() {
		this.messageLabel = new System.Windows.Forms.Label();
		this.yesButton = new System.Windows.Forms.Button();
		this.noButton = new System.Windows.Forms.Button();
		this.cancelButton = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// messageLabel
		// 
		this.messageLabel.AutoSize = true;
		this.messageLabel.Font = new System.Drawing.Font(StringTable.Get(-23638907), 10F);
		this.messageLabel.Location = new System.Drawing.Point(94, 61);
		this.messageLabel.Name = StringTable.Get(-23636205);
		this.messageLabel.Size = new System.Drawing.Size(217, 16);
		this.messageLabel.TabIndex = 0;
		this.messageLabel.Text = StringTable.Get(-23658455);
		// 
		// yesButton
		// 
		this.yesButton.Location = new System.Drawing.Point(276, 125);
		this.yesButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		this.yesButton.Name = StringTable.Get(-23654801);
		this.yesButton.Size = new System.Drawing.Size(116, 45);
		this.yesButton.TabIndex = 1;
		this.yesButton.Text = StringTable.Get(-23654817);
		this.yesButton.UseVisualStyleBackColor = true;
		// 
		// noButton
		// 
		this.noButton.Location = new System.Drawing.Point(154, 125);
		this.noButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		this.noButton.Name = StringTable.Get(-23658485);
		this.noButton.Size = new System.Drawing.Size(116, 45);
		this.noButton.TabIndex = 2;
		this.noButton.Text = StringTable.Get(-23658374);
		this.noButton.UseVisualStyleBackColor = true;
		// 
		// cancelButton
		// 
		this.cancelButton.Location = new System.Drawing.Point(2, 125);
		this.cancelButton.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		this.cancelButton.Name = StringTable.Get(-23633042);
		this.cancelButton.Size = new System.Drawing.Size(146, 45);
		this.cancelButton.TabIndex = 3;
		this.cancelButton.Text = StringTable.Get(-23658395);
		this.cancelButton.UseVisualStyleBackColor = true;
		// 
		// ConfirmDialog2
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(395, 171);
		this.Controls.Add(this.cancelButton);
		this.Controls.Add(this.noButton);
		this.Controls.Add(this.yesButton);
		this.Controls.Add(this.messageLabel);
		this.Font = new System.Drawing.Font(StringTable.Get(-23658404), 9F);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		this.Name = StringTable.Get(-23658313);
		this.Text = StringTable.Get(-23658350);
		this.ResumeLayout(false);
		this.PerformLayout();

	}
}
