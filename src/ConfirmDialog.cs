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
        ButtonYesAll.Visible = ShowCancel;
        ButtonYes.Click += ButtonYes_Click;
        ButtonYesAll.Click += ButtonYesAll_Click;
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
        this.CheckBox_CopyingRule = new System.Windows.Forms.CheckBox();
        this.ButtonYes = new System.Windows.Forms.Button();
        this.ButtonYesAll = new System.Windows.Forms.Button();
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
        // CheckBox_CopyingRule
        // 
        this.CheckBox_CopyingRule.AutoSize = true;
        this.CheckBox_CopyingRule.Location = new System.Drawing.Point(8, 150);
        this.CheckBox_CopyingRule.Name = "CheckBox_CopyingRule";
        this.CheckBox_CopyingRule.Size = new System.Drawing.Size(188, 22);
        this.CheckBox_CopyingRule.TabIndex = 1;
        this.CheckBox_CopyingRule.Text = "Copying by the rule";
        this.CheckBox_CopyingRule.UseVisualStyleBackColor = true;
        // 
        // ButtonNo
        // 
        this.ButtonYes.Location = new System.Drawing.Point(349, 178);
        this.ButtonYes.Name = "ButtonNo";
        this.ButtonYes.Size = new System.Drawing.Size(148, 49);
        this.ButtonYes.TabIndex = 2;
        this.ButtonYes.Text = "YES ALL";
        this.ButtonYes.UseVisualStyleBackColor = true;
        // 
        // ButtonYes
        // 
        this.ButtonYesAll.Location = new System.Drawing.Point(195, 178);
        this.ButtonYesAll.Name = "ButtonYes";
        this.ButtonYesAll.Size = new System.Drawing.Size(148, 49);
        this.ButtonYesAll.TabIndex = 3;
        this.ButtonYesAll.Text = "ButtonYes";
        this.ButtonYesAll.UseVisualStyleBackColor = true;
        // 
        // QuestionWindow
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(499, 230);
        this.Controls.Add(this.ButtonYesAll);
        this.Controls.Add(this.ButtonYes);
        this.Controls.Add(this.CheckBox_CopyingRule);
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

    private void ButtonYesAll_Click(object sender, EventArgs e)
    {
        // The declining button, visible only when ShowCancel is true.
        Confirmed = false;
        RememberChoice = CheckBox_CopyingRule.Checked;
        Close();
    }

    private void ButtonYes_Click(object sender, EventArgs e)
    {
        Confirmed = true;
        RememberChoice = CheckBox_CopyingRule.Checked;
        Close();
    }

    private void QuestionWindow_Load(object sender, EventArgs e)
    {
        // Later changes to Message are not displayed.
        Label_Message.Text = Message;
        // Reapplied because ShowCancel is still false in the constructor; callers set it before
        // showing.
        ButtonYesAll.Visible = ShowCancel;
    }

    private IContainer components = null;
    private Label Label_Message;
    private CheckBox CheckBox_CopyingRule;
    private Button ButtonYes;
    private Button ButtonYesAll;
    /// <summary>
    /// Closing the window without a button leaves Confirmed and RememberChoice false.
    /// </summary>
    public bool Confirmed = false;
    public bool ShowCancel = false;
    public bool RememberChoice = false;
    public string Message = string.Empty;



}
