/*
 * Shows one column of check boxes per stage of lap times and returns the rows the user ticks. Load
 * reads Stages, stageColors and pickedNames, sets remainingRows to maxSelections minus
 * pickedNames.Count, then builds the panel. Each box click updates numberChecked, and
 * RefreshCounter disables Finish while more boxes are ticked than remainingRows. Finish turns each
 * ticked box's "stage,lap" Name into a CellPosition and sets Confirmed. SizeChanged stretches the
 * panel and moves the buttons relative to the sizes recorded at Load.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

public sealed class StagePickerForm : Form
{
    public bool Confirmed;
    /// <summary>
    /// Finish only appends and never clears. Entries follow allCheckBoxes order: per stage, the
    /// "all unselected" box first, then its laps.
    /// </summary>
    public List<CellPosition> Selections;
    public List<LapTimes> Stages;
    public List<Color> stageColors;
    /// <summary>
    /// Holds every check box initPanel creates, in creation order. Finish scans this list.
    /// </summary>
    private List<CheckBox> allCheckBoxes = new List<CheckBox>(0);
    public List<string> pickedNames;

    public int maxSelections = 6;

    /// <summary>
    /// Cap on ticked boxes. For example, maxSelections 6 with two picked names gives 4.
    /// </summary>
    int remainingRows;
    
    /// <summary>
    /// The sizes and positions below are the baseline captured at Load, used by the resize handler.
    /// </summary>
    int formHeight;
    int formWidth;
    int panelHeight;
    int panelWidth;
    Point goBackBtnPosition;
    Point finishBtnPosition;
    /// <summary>
    /// Running count of ticked boxes. Only lineSelection_Click changes it.
    /// </summary>
    int numberChecked;

    private IContainer components;
    private Label remainingRowsLabel;
    private Button finishBtn;
    private Button goBackBtn;
    private Panel selectionPanel;
    private Label selectionCountLabel;

    public StagePickerForm()
    {
        InitializeComponent();
        // This runs before Load sets remainingRows, so with 0 ticks against 0 the Finish button
        // starts enabled.
        RefreshCounter();
        Selections = new List<CellPosition>(0);
        pickedNames = new List<string>(maxSelections);
    }

    private void StagePickerForm_Load(object sender, EventArgs e)
    {
        formHeight = this.Height;
        formWidth = this.Width;
        panelHeight = selectionPanel.Height;
        panelWidth = selectionPanel.Width;
        goBackBtnPosition = goBackBtn.Location;
        finishBtnPosition = finishBtn.Location;
        selectionPanel.AutoScroll = true;
        // SizeChanged is subscribed before initPanel, so initPanel's own widening of the form also
        // stretches the panel and moves the buttons.
        this.SizeChanged += StagePickerForm_SizeChanged;
        finishBtn.Click += finishBtn_Click;
        goBackBtn.Click += goBackBtn_Click;




        remainingRows = maxSelections - pickedNames.Count;
        remainingRowsLabel.Text = string.Format("あと選択可能行数は{0}です",remainingRows);
        RefreshCounter();
        // The Boolean result of initPanel is ignored.
        initPanel();

    }

    private void goBackBtn_Click(object sender, EventArgs e)
    {
        Confirmed = false;
        this.Close();
    }

    private void finishBtn_Click(object sender, EventArgs e)
    {

        for (int i = 0; i < allCheckBoxes.Count; i++)
        {
            if (allCheckBoxes[i].Checked)
            {
                String result = allCheckBoxes[i].Name;
                // Names are "stage,lap", with lap -1 for the per-stage "all unselected" box.
                string[] resultOfSplit = result.Split(',');
                int line = 0;
                int colomn = -1;
                int.TryParse(resultOfSplit[0], out line);
                if (!int.TryParse(resultOfSplit[1], out colomn))
                    colomn = -1;
                CellPosition newResult = new CellPosition(line, colomn);
                Selections.Add(newResult);
            }
        }

        Confirmed = true;
        this.Close();
    }

    private void StagePickerForm_SizeChanged(object sender, EventArgs e)
    {
        // Differences are measured from the Load size. Shrinking below it leaves that axis
        // unchanged. For example, 50 pixels wider adds 50 to the panel width and both button X
        // positions.
        int diffWidth = this.Width - formWidth;
        int diffHeight = this.Height - formHeight;
        if (diffWidth >= 0)
        {
            selectionPanel.Width = panelWidth + diffWidth;
            goBackBtn.Location = new Point(goBackBtnPosition.X + diffWidth, goBackBtn.Location.Y);
            finishBtn.Location = new Point(finishBtnPosition.X + diffWidth, finishBtn.Location.Y);
        }
        if (diffHeight >= 0)
        {
            selectionPanel.Height = panelHeight + diffHeight;
            goBackBtn.Location = new Point(goBackBtn.Location.X, goBackBtnPosition.Y + diffHeight);
            finishBtn.Location = new Point(finishBtn.Location.X, finishBtnPosition.Y + diffHeight);
        }
    }

    private Boolean initPanel()
    {
        if (Stages == null)
        {
            return false;
        }
        // With no stages the panel and allCheckBoxes stay empty.
        if (Stages.Count < 1)
            return false;

        allCheckBoxes = new List<CheckBox>(30);
        selectionPanel.SuspendLayout();
        for (int i = 0; i < Stages.Count; i++)
        {
            Label groupname = new Label();
            groupname.Text = Stages[i].Note;
            groupname.ForeColor = Color.White;
            groupname.AutoSize = false;
            groupname.Size = new Size(150, 100);
            // Columns sit 170 pixels apart, so stage 2 starts at x = 350.
            groupname.Location = new Point(10 + 170 * i, 10);

            if (stageColors != null && stageColors.Count > i)
            {
                groupname.BackColor = stageColors[i];
            }

            selectionPanel.Controls.Add(groupname);

            CheckBox firstCheckBox = new CheckBox();
            firstCheckBox.Text = "全て未選択";
            firstCheckBox.Font = new Font("MS UI Gothic", 12.0F);
            firstCheckBox.AutoSize = false;
            firstCheckBox.Size = new Size(150, 40);
            firstCheckBox.Name = i.ToString() + ",-1";
            firstCheckBox.Location = new Point(10 + 170 * i, 120);
            firstCheckBox.Click += lineSelection_Click;
            selectionPanel.Controls.Add(firstCheckBox);
            allCheckBoxes.Add(firstCheckBox);


            // These look only at laps 1 through Count-2. minpoint ends on the largest LapTime and
            // maxpoint on the smallest. With times 60, 55, 70, 58 s, maxpoint is 1 and minpoint is
            // 2. With two or fewer laps, both stay 0.
            int maxpoint = 0;
            int minpoint = 0;
            if (Stages[i].Laps.Count > 2)
            {
                maxpoint = 1;
                minpoint = 1;
                for (int j = 1; j < (Stages[i].Laps.Count - 1); j++)
                {
                    if (Stages[i].Laps[j].LapTime > Stages[i].Laps[minpoint].LapTime)
                    {
                        minpoint = j;

                    }
                    if (Stages[i].Laps[j].LapTime < Stages[i].Laps[maxpoint].LapTime)
                    {
                        maxpoint = j;
                    }

                }

            }


            string s = string.Empty;
            // Lap boxes are created only when a stage has more than one lap.
            if (Stages[i].Laps.Count > 1)
            {
                for (int j = 0; j < Stages[i].Laps.Count; j++)
                {
                    firstCheckBox = new CheckBox();
                    firstCheckBox.Font = new Font("MS UI Gothic", 12.0F);
                    s = "結果";
                    s += (j + 1).ToString();
                    // Pads the displayed numbers 1 to 9 by one space.
                    if (j < 9)
                        s += " ";
                    // For example, 1 min 5 s 123 ms shows as "G01:005:00123".
                    firstCheckBox.Text = s+string.Format("G{0,2:D2}:{1,3:D3}:{2,5:D5}", Stages[i].Laps[j].LapTime.Minutes, Stages[i].Laps[j].LapTime.Seconds, Stages[i].Laps[j].LapTime.Milliseconds);
                    firstCheckBox.Name = i.ToString() + ","+j.ToString();
                    // Lap 0 sits at y = 160, below the "all unselected" box at 120.
                    firstCheckBox.Location = new Point(10 + 170 * i, 140 + 20 * (1 + j));
                    firstCheckBox.Click += lineSelection_Click;
                    firstCheckBox.AutoSize = true;

                    if (j == maxpoint)
                    {
                        firstCheckBox.BackColor = Color.DarkGray;
                    }
                    // When both indices match, LightGray overrides DarkGray because it is set
                    // second.
                    if (j == minpoint)
                    {
                        firstCheckBox.BackColor = Color.LightGray;
                    }
                    selectionPanel.Controls.Add(firstCheckBox);
                    allCheckBoxes.Add(firstCheckBox);
                }

            }

        }
        selectionPanel.ResumeLayout();
        // For example, three stages need a form at least 610 pixels wide.
        if (this.Width < 100 + 170 * Stages.Count)
        {
            this.Width = 100 + 170 * Stages.Count;
        }
        
            return true;
    }

    private void lineSelection_Click(object sender, EventArgs e)
    {
        CheckBox checkbox = (CheckBox)sender;
        string name = checkbox.Name;
        string[] result = name.Split(',');
        string receiver = result[1];
        int receivedIndex = -1;
        // Every Name built by initPanel has a numeric second part, so each click is counted.
        if (!int.TryParse(receiver, out receivedIndex))
            return;
        // "All unselected" boxes count toward the cap just like lap boxes.
        if (((CheckBox)sender).Checked)
        {
            numberChecked++;
        }
        else
        {
            numberChecked--;
        }

        RefreshCounter();

    }

    private void RefreshCounter()
    {
        // Shows "ticked/remaining", for example "3/4".
        selectionCountLabel.Text = numberChecked.ToString() + "/" + remainingRows.ToString();
        // More ticks than remainingRows turns the counter red and disables Finish. This is what
        // enforces the cap.
        if (numberChecked > remainingRows)
        {
            selectionCountLabel.ForeColor = Color.Red;
            finishBtn.Enabled = false;
        }
        else
        {
            selectionCountLabel.ForeColor = Color.Black;
            finishBtn.Enabled = true;
        }

    }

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
        remainingRowsLabel = new Label();
        finishBtn = new Button();
        goBackBtn = new Button();
        selectionPanel = new Panel();
        selectionCountLabel = new Label();
        this.SuspendLayout();

        remainingRowsLabel.AutoSize = true;
        remainingRowsLabel.Location = new Point(2, 9);
        remainingRowsLabel.Name = "remainingRowsLabel";
        remainingRowsLabel.Size = new Size(294, 18);
        remainingRowsLabel.TabIndex = 0;
        remainingRowsLabel.Text = "remainLines";

        finishBtn.Location = new Point(421, 440);
        finishBtn.Name = "finishBtn";
        finishBtn.Size = new Size(135, 39);
        finishBtn.TabIndex = 2;
        finishBtn.Text = "Finish";
        finishBtn.UseVisualStyleBackColor = true;

        goBackBtn.Location = new Point(282, 440);
        goBackBtn.Name = "goBackBtn";
        goBackBtn.Size = new Size(135, 39);
        goBackBtn.TabIndex = 3;
        goBackBtn.Text = "Cancel";
        goBackBtn.UseVisualStyleBackColor = true;

        selectionPanel.AutoScroll = true;
        selectionPanel.BorderStyle = BorderStyle.FixedSingle;
        selectionPanel.Location = new Point(5, 41);
        selectionPanel.Name = "selectionPanel";
        selectionPanel.Size = new Size(551, 393);
        selectionPanel.TabIndex = 4;

        selectionCountLabel.AutoSize = true;
        selectionCountLabel.Location = new Point(334, 9);
        selectionCountLabel.Name = "selectionCountLabel";
        selectionCountLabel.Size = new Size(109, 18);
        selectionCountLabel.TabIndex = 5;
        selectionCountLabel.Text = "0/6";

        this.AutoScaleDimensions = new SizeF(9F, 18F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.ClientSize = new Size(557, 483);
        this.Controls.Add(selectionCountLabel);
        this.Controls.Add(selectionPanel);
        this.Controls.Add(goBackBtn);
        this.Controls.Add(finishBtn);
        this.Controls.Add(remainingRowsLabel);
        this.Font = new Font("Meiryo UI", 12F);
        this.Margin = new Padding(4, 5, 4, 5);
        this.Name = "StagePickerForm";
        this.Text = "Selection";
        this.Load += StagePickerForm_Load;
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
