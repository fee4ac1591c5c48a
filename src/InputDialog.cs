/*
 * Single-line entry dialog that, on OK or Return, turns the typed text into exactly MaxLength
 * printable ASCII characters in result. The handlers and hint text are set up in OnFormLoad, which
 * InitializeComponent wires to Load, so Title and MaxLength must be set before the first show.
 * ShowWithText shows the dialog modeless with a starting text. FormClosing then hides the dialog
 * instead of closing it, so the same instance can be shown again.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class InputDialog : Form {
	public string inputText;
	public string result;
	public int Id;
	public bool Accepted;
	private System.ComponentModel.IContainer components;
	private Label remainingLabel;
	private Label hintLabel;
	private TextBox inputTextBox;
	private Button okButton;
	private Button cancelButton;
	public string Title = string.Empty;
	public int MaxLength = 15;

	public InputDialog() {
		InitializeComponent();
	}

	private void OnFormLoad(object sender, EventArgs e) {
		inputTextBox.KeyUp += new KeyEventHandler(OnInputKeyUp);
		okButton.Click += new EventHandler(OnOkClick);
		cancelButton.Click += new EventHandler(OnCancelClick);

		hintLabel.Text = String.Format(StringTable.Get(-23654719), MaxLength);
		this.Text = Title;

		this.VisibleChanged += new EventHandler(OnVisibleChanged);
		this.FormClosing += new FormClosingEventHandler(OnFormClosing);
		System.Windows.Forms.KeyEventArgs keyArgs = new KeyEventArgs(Keys.None);
		// Runs the counter update once with no key, so the remaining-count label is filled before
		// the first keystroke.
		OnInputKeyUp(null, keyArgs);
	}

	private void OnVisibleChanged(object sender, EventArgs e) {
		// This fires on hide as well as on show, so the box is reset to inputText either way.
		// OnOkClick takes result before calling Close, which hides the form.
		inputTextBox.Text = inputText;
	}

	private void OnFormClosing(object sender, FormClosingEventArgs e) {
		// Shown by ShowWithText, the dialog only hides when the user closes it, so it can be shown
		// again.
		if (!Modal && e.CloseReason == CloseReason.UserClosing) {
			e.Cancel = true;
			Hide();
		}
	}

	// キャンセル 
	private void OnCancelClick(object sender, EventArgs e) {
		Accepted = false;
		Close();
	}

	private void OnOkClick(object sender, EventArgs e) {

		string text = inputTextBox.Text;
		byte[] buffer = new byte[MaxLength];

		// Longer text is cut to MaxLength and shorter text is padded with spaces, so with
		// MaxLength 15, abc gives abc followed by 12 spaces.
		int length = text.Length;
		if (length > MaxLength)
			length = MaxLength;

		int i = 0;

		// 半角が来る前提で終わる
		for( ; i < length ; i ++ )
		    buffer[i] = (byte)Math.Min((int)text[i], 0xFF); // half width only

		for( ; i < MaxLength ; i ++ )
		    buffer[i] = (byte)' ';

		// 制御文字を可動文字に

		for (i = 0; i < MaxLength; i++) {
			// Clamp to printable ASCII: a tab becomes a space, and 'é' (0xE9) or a full-width
			// character becomes '~'.
			if (buffer[i] < 0x20)
				buffer[i] = 0x20;
			if (buffer[i] > 0x7E) // 半角だけ
				buffer[i] = 0x7E;
		}

		text = string.Empty;

		for (i = 0; i < MaxLength; i++) {
			text += (char)buffer[i];
		}
		result = text;

		Accepted = true;
		Close();
	}

	private void OnInputKeyUp(object sender, KeyEventArgs e) {
		// Return submits through OnOkClick, and the counter below still updates afterwards.
		if (e.KeyCode == Keys.Return) {
			OnOkClick(null, null);
		}

		int remaining = MaxLength - inputTextBox.Text.Length;
		remainingLabel.Text = StringTable.Get(-23654634) + remaining.ToString();
		// A negative count, from typing past MaxLength, only colours the box and label; OK still
		// accepts the text and truncates it.
		if (remaining >= 0) {
			inputTextBox.BackColor = System.Drawing.Color.White;
			remainingLabel.ForeColor = System.Drawing.Color.Black;
		} else {
			remainingLabel.Text += StringTable.Get(-23654641);

			inputTextBox.BackColor = System.Drawing.Color.Pink;
			remainingLabel.ForeColor = System.Drawing.Color.Red;
		}
	}

	public void ShowWithText(int id, string text) {
		// inputText is set before Show so that OnVisibleChanged copies it into the box.
		inputText = text;
		Id = id;

		// If Show throws, the method returns without focusing the box.
		try {
			Show();
		} catch {
			return;
		}
		inputTextBox.Focus();
	}


	protected override void Dispose( bool disposing ) {
		if( disposing && components != null) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent() {

		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InputDialog));
		this.remainingLabel = new System.Windows.Forms.Label();
		this.hintLabel = new System.Windows.Forms.Label();
		this.inputTextBox = new System.Windows.Forms.TextBox();
		this.okButton = new System.Windows.Forms.Button();
		this.cancelButton = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// remainingLabel
		// 
		this.remainingLabel.AutoSize = true;
		this.remainingLabel.Location = new System.Drawing.Point(12, 9);
		this.remainingLabel.Name = StringTable.Get(-23654547);
		this.remainingLabel.Size = new System.Drawing.Size(110, 15);
		this.remainingLabel.TabIndex = 0;
		this.remainingLabel.Text = StringTable.Get(-23654590);
		// 
		// hintLabel
		// 
		this.hintLabel.AutoSize = true;
		this.hintLabel.Location = new System.Drawing.Point(12, 38);
		this.hintLabel.Name = StringTable.Get(-23636205);
		this.hintLabel.Size = new System.Drawing.Size(260, 15);
		this.hintLabel.TabIndex = 1;
		this.hintLabel.Text = StringTable.Get(-23654467);
		this.hintLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
		// 
		// inputTextBox
		// 
		this.inputTextBox.Font = new System.Drawing.Font(StringTable.Get(-23639718), 12F);
		this.inputTextBox.ImeMode = System.Windows.Forms.ImeMode.Off;
		this.inputTextBox.Location = new System.Drawing.Point(15, 57);
		this.inputTextBox.Name = StringTable.Get(-23654415);
		this.inputTextBox.Size = new System.Drawing.Size(323, 26);
		this.inputTextBox.TabIndex = 2;
		this.inputTextBox.WordWrap = false;
		// 
		// okButton
		// 
		this.okButton.Location = new System.Drawing.Point(233, 89);
		this.okButton.Name = StringTable.Get(-23633034);
		this.okButton.Size = new System.Drawing.Size(111, 46);
		this.okButton.TabIndex = 3;
		this.okButton.Text = StringTable.Get(-23633051);
		this.okButton.UseVisualStyleBackColor = true;
		// 
		// cancelButton
		// 
		this.cancelButton.Location = new System.Drawing.Point(116, 89);
		this.cancelButton.Name = StringTable.Get(-23654429);
		this.cancelButton.Size = new System.Drawing.Size(111, 46);
		this.cancelButton.TabIndex = 4;
		this.cancelButton.Text = StringTable.Get(-23654442);
		this.cancelButton.UseVisualStyleBackColor = true;
		// 
		// InputDialog
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(350, 140);
		this.Controls.Add(this.cancelButton);
		this.Controls.Add(this.okButton);
		this.Controls.Add(this.inputTextBox);
		this.Controls.Add(this.hintLabel);
		this.Controls.Add(this.remainingLabel);
		this.Font = new System.Drawing.Font(StringTable.Get(-23638907), 9F);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
		this.Icon = ((System.Drawing.Icon)(resources.GetObject(StringTable.Get(-23630805))));
		this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
		this.Name = StringTable.Get(-23654461);
		this.Text = StringTable.Get(-23658444);
		this.Load += new System.EventHandler(this.OnFormLoad);
		this.ResumeLayout(false);
		this.PerformLayout();

	}
}
