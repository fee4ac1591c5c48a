/*
 * Reads a start and end value in one of three input modes (unit, decimal address, hex address) and
 * checks them against a maximum that depends on the mode. In the two address modes it divides both
 * values by 4096 to turn them into unit numbers. Load wires the button and radio handlers and
 * selects unit mode. OK stores the values in the public fields, sets Result to ChunkBuffer.Flash
 * and closes the form. Cancel sets ChunkBuffer.None and closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public sealed class PickerDialog : Form
{
    private IContainer components;
    private Button okBtn;
    private Label startLabel;
    private Label endLabel;
    private TextBox startAddressText;
    private TextBox endAddressText;
    private Label rangeLabel;
    private Button cancelBtn;
    private GroupBox addressTypeGroup;
    private RadioButton addressRadioButton;
    private RadioButton unitRadioButton;
    private RadioButton HEXRadioButton;

    /// <summary>
    /// TryParse writes these even when parsing fails, so a rejected OK can leave them at 0.
    /// </summary>
    public int StartValue;
    public int EndValue;
    public ChunkBuffer Result;

    public PickerDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Inclusive upper bound on the typed end value. Only the radio Click handlers change it.
    /// </summary>
    private int maxAddress = 8191;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(PickerDialog));
        okBtn = new Button();
        startLabel = new Label();
        endLabel = new Label();
        startAddressText = new TextBox();
        endAddressText = new TextBox();
        rangeLabel = new Label();
        cancelBtn = new Button();
        addressTypeGroup = new GroupBox();
        HEXRadioButton = new RadioButton();
        addressRadioButton = new RadioButton();
        unitRadioButton = new RadioButton();
        addressTypeGroup.SuspendLayout();
        this.SuspendLayout();

        okBtn.Location = new Point(283, 215);
        okBtn.Name = "okBtn";
        okBtn.Size = new Size(166, 48);
        okBtn.TabIndex = 1;
        okBtn.Text = "OK";
        okBtn.UseVisualStyleBackColor = true;

        startLabel.AutoSize = true;
        startLabel.Location = new Point(22, 133);
        startLabel.Name = "startLabel";
        startLabel.Size = new Size(188, 17);
        startLabel.TabIndex = 2;
        startLabel.Text = "Start";

        endLabel.AutoSize = true;
        endLabel.Location = new Point(244, 133);
        endLabel.Name = "endLabel";
        endLabel.Size = new Size(170, 17);
        endLabel.TabIndex = 3;
        endLabel.Text = "End";

        startAddressText.Location = new Point(25, 153);
        startAddressText.Name = "startAddressText";
        startAddressText.Size = new Size(100, 24);
        startAddressText.TabIndex = 4;
        startAddressText.Text = "0";

        endAddressText.Location = new Point(247, 153);
        endAddressText.Name = "endAddressText";
        endAddressText.Size = new Size(100, 24);
        endAddressText.TabIndex = 5;
        endAddressText.Text = "0";

        rangeLabel.AutoSize = true;
        rangeLabel.Location = new Point(29, 93);
        rangeLabel.Name = "rangeLabel";
        rangeLabel.Size = new Size(80, 17);
        rangeLabel.TabIndex = 6;
        rangeLabel.Text = "0 - 1FFF";

        cancelBtn.Location = new Point(25, 215);
        cancelBtn.Name = "cancelBtn";
        cancelBtn.Size = new Size(166, 48);
        cancelBtn.TabIndex = 7;
        cancelBtn.Text = "Cancel";
        cancelBtn.UseVisualStyleBackColor = true;

        addressTypeGroup.Controls.Add(HEXRadioButton);
        addressTypeGroup.Controls.Add(addressRadioButton);
        addressTypeGroup.Controls.Add(unitRadioButton);
        addressTypeGroup.Location = new Point(25, 2);
        addressTypeGroup.Name = "addressTypeGroup";
        addressTypeGroup.Size = new Size(430, 67);
        addressTypeGroup.TabIndex = 8;
        addressTypeGroup.TabStop = false;
        addressTypeGroup.Text = "Input type";

        HEXRadioButton.AutoSize = true;
        HEXRadioButton.Location = new Point(258, 24);
        HEXRadioButton.Name = "HEXRadioButton";
        HEXRadioButton.Size = new Size(170, 21);
        HEXRadioButton.TabIndex = 2;
        HEXRadioButton.TabStop = true;
        HEXRadioButton.Text = "Address (HEX)";
        HEXRadioButton.UseVisualStyleBackColor = true;

        addressRadioButton.AutoSize = true;
        addressRadioButton.Location = new Point(136, 24);
        addressRadioButton.Name = "addressRadioButton";
        addressRadioButton.Size = new Size(116, 21);
        addressRadioButton.TabIndex = 1;
        addressRadioButton.TabStop = true;
        addressRadioButton.Text = "Address";
        addressRadioButton.UseVisualStyleBackColor = true;

        unitRadioButton.AutoSize = true;
        unitRadioButton.Location = new Point(7, 24);
        unitRadioButton.Name = "unitRadioButton";
        unitRadioButton.Size = new Size(107, 21);
        unitRadioButton.TabIndex = 0;
        unitRadioButton.TabStop = true;
        unitRadioButton.Text = "Unit";
        unitRadioButton.UseVisualStyleBackColor = true;

        this.AutoScaleDimensions = new SizeF(9F, 17F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(462, 275);
        this.Controls.Add(addressTypeGroup);
        this.Controls.Add(cancelBtn);
        this.Controls.Add(rangeLabel);
        this.Controls.Add(endAddressText);
        this.Controls.Add(startAddressText);
        this.Controls.Add(endLabel);
        this.Controls.Add(startLabel);
        this.Controls.Add(okBtn);
        this.Font = new Font("MS UI Gothic", 11F);
        this.Icon = (Icon)resources.GetObject("$this.Icon");
        this.Margin = new Padding(4);
        this.Name = "PickerDialog";
        this.Text = "Range";
        this.Load += PickerDialog_Load;
        addressTypeGroup.ResumeLayout(false);
        addressTypeGroup.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    private void okBtn_Click(object sender, EventArgs e)
    {

        Boolean illegalInput = false;

        if (HEXRadioButton.Checked)
        {
            // Each field is parsed on its own with NumberStyles.HexNumber, which rejects a "0x"
            // prefix.
            if (!Int32.TryParse(startAddressText.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out StartValue))
                illegalInput = true;
            if (!Int32.TryParse(endAddressText.Text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out EndValue))
                illegalInput = true;
        }
        else
        {
            // The || short-circuits, so when the start fails EndValue is not parsed.
            if (!Int32.TryParse(startAddressText.Text, out StartValue) ||
                !Int32.TryParse(endAddressText.Text, out EndValue))
            {
                illegalInput = true;
            }
        }
        // Unparsable input returns without a message and leaves the dialog open.
        if (illegalInput)
            return;

        if (StartValue < 0 || EndValue < 0)
        {
            MessageBox.Show("illegal address");
            return;
        }
        if (StartValue > EndValue)
        {
            MessageBox.Show("the start cannot be larger than the end");
            return;
        }

        // In address modes the bound is 0x7FF * 4096 + 4095 = 8388607.
        if (EndValue > maxAddress)
        {
            MessageBox.Show("illegal end address");
            return;
        }

        // Integer division truncates toward zero. For example, start 5000 and end 12000 become
        // units 1 and 2.
        if (addressRadioButton.Checked || HEXRadioButton.Checked)
        {
            EndValue = EndValue / 4096;
            StartValue = StartValue / 4096;
        }

        // Result is set before Close so the caller reads Flash rather than the previous value.
        Result = ChunkBuffer.Flash;
        Close();

    }

    private void PickerDialog_Load(object sender, EventArgs e)
    {
        okBtn.Click += okBtn_Click;
        cancelBtn.Click += cancelBtn_Click;
        
        unitRadioButton.Click += unitRadioButton_Click;
        addressRadioButton.Click += addressRadioButton_Click;
        HEXRadioButton.Click += HEXRadioButton_Click;
        // Setting Checked in code raises no Click, so maxAddress keeps its 8191 default, matching
        // this mode.
        unitRadioButton.Checked = true;

    }



    // In both Address modes the limit is the last address of unit 0x7FF, the range the label
    // shows once the address is scaled.
    private void HEXRadioButton_Click(object sender, EventArgs e)
    {
        rangeLabel.Text = "0 - 7FF";
        maxAddress = 0x7FF * 4096 + 4095;
    }


    private void addressRadioButton_Click(object sender, EventArgs e)
    {
        rangeLabel.Text = "0 - 7FF";
        maxAddress = 0x7FF * 4096 + 4095;
    }

    private void unitRadioButton_Click(object sender, EventArgs e)
    {
        rangeLabel.Text = "0 - 1FFF";
        maxAddress = 8191;
    }

    private void cancelBtn_Click(object sender, EventArgs e)
    {
        // StartValue and EndValue keep whatever an earlier rejected OK parsed into them.
        Result = ChunkBuffer.None;
        this.Close();

    }
}
