using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// The status notice: shows Message under Title, and its buttons set Choice (be opens the site,
/// bd shows this notice no more). Closed any other way, Choice keeps what the caller set.
/// </summary>
internal sealed class MenuForm : Form
{
    public string Message;

    public string Title;

    public ReportState Mode;

    public MenuChoice Choice;

    private Label messageLabel = new Label();

    public MenuForm()
    {
        messageLabel.Location = new Point(12, 12);
        messageLabel.Size = new Size(360, 90);
        Controls.Add(messageLabel);
        AddButton("Open site", MenuChoice.be, 12);
        AddButton("Don't show again", MenuChoice.bd, 132);
        AddButton("Close", MenuChoice.Undecided, 252);
        ClientSize = new Size(384, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        Load += MenuForm_Load;
    }

    private void AddButton(string text, MenuChoice choice, int x)
    {
        Button button = new Button();
        button.Text = text;
        button.Location = new Point(x, 110);
        button.Size = new Size(120, 28);
        button.Click += (sender, e) => { Choice = choice; Close(); };
        Controls.Add(button);
    }

    private void MenuForm_Load(object sender, EventArgs e)
    {
        Text = Title;
        messageLabel.Text = Message;
    }
}
