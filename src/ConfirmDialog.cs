/*
 * Shows a yes/no prompt: the caller sets Message and ShowCancel before showing the form, Load
 * copies them into the controls, and each button stores Confirmed and the checkbox state in
 * RememberChoice, then closes, so the caller reads those fields afterwards.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class ConfirmDialog : Form
{

    public ConfirmDialog()
    {
        InitializeComponent();
        Label_Message.AutoSize = true;
        // ShowCancel still holds its default false here, so the No button starts hidden; Load
        // applies the caller's value again.
        ButtonNo.Visible = ShowCancel;
        ButtonYes.Click += ButtonYes_Click;
        ButtonNo.Click += ButtonNo_Click;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    private void InitializeComponent()
    {
        this.Label_Message = new System.Windows.Forms.Label();
        this.CheckBox_RememberChoice = new System.Windows.Forms.CheckBox();
        this.ButtonYes = new System.Windows.Forms.Button();
        this.ButtonNo = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // Label_Message
        // 
        this.Label_Message.AutoSize = true;
        this.Label_Message.Location = new System.Drawing.Point(5, 22);
        this.Label_Message.Name = "Label_Message";
        this.Label_Message.Size = new System.Drawing.Size(73, 18);
        this.Label_Message.TabIndex = 0;
        this.Label_Message.Text = "Message";
        // 
        // CheckBox_RememberChoice
        // 
        this.CheckBox_RememberChoice.AutoSize = true;
        this.CheckBox_RememberChoice.Location = new System.Drawing.Point(8, 150);
        this.CheckBox_RememberChoice.Name = "CheckBox_RememberChoice";
        this.CheckBox_RememberChoice.Size = new System.Drawing.Size(188, 22);
        this.CheckBox_RememberChoice.TabIndex = 1;
        this.CheckBox_RememberChoice.Text = "Copying by the rule";
        this.CheckBox_RememberChoice.UseVisualStyleBackColor = true;
        // 
        // ButtonYes
        // 
        this.ButtonYes.Location = new System.Drawing.Point(349, 178);
        this.ButtonYes.Name = "ButtonYes";
        this.ButtonYes.Size = new System.Drawing.Size(148, 49);
        this.ButtonYes.TabIndex = 2;
        this.ButtonYes.Text = "YES ALL";
        this.ButtonYes.UseVisualStyleBackColor = true;
        // 
        // ButtonNo
        // 
        this.ButtonNo.Location = new System.Drawing.Point(195, 178);
        this.ButtonNo.Name = "ButtonNo";
        this.ButtonNo.Size = new System.Drawing.Size(148, 49);
        this.ButtonNo.TabIndex = 3;
        this.ButtonNo.Text = "ButtonYes";
        this.ButtonNo.UseVisualStyleBackColor = true;
        // 
        // QuestionWindow
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(499, 230);
        this.Controls.Add(this.ButtonNo);
        this.Controls.Add(this.ButtonYes);
        this.Controls.Add(this.CheckBox_RememberChoice);
        this.Controls.Add(this.Label_Message);
        this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
        this.Name = "QuestionWindow";
        this.Text = "QuestionWindow";
        this.Load += new System.EventHandler(QuestionWindow_Load);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private void ButtonNo_Click(object sender, EventArgs e)
    {
        Confirmed = false;
        RememberChoice = CheckBox_RememberChoice.Checked;
        Close();
    }

    private void ButtonYes_Click(object sender, EventArgs e)
    {
        Confirmed = true;
        RememberChoice = CheckBox_RememberChoice.Checked;
        Close();
    }

    private void QuestionWindow_Load(object sender, EventArgs e)
    {
        Label_Message.Text = Message;
        ButtonNo.Visible = ShowCancel;
    }

    private IContainer components = null;
    private Label Label_Message;
    private CheckBox CheckBox_RememberChoice;
    private Button ButtonYes;
    private Button ButtonNo;
    /// <summary>
    /// Closing the window without pressing either button leaves Confirmed and RememberChoice false.
    /// </summary>
    public bool Confirmed = false;
    public bool ShowCancel = false;
    public bool RememberChoice = false;
    public string Message = string.Empty;



}
