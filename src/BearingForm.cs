/*
 * Lets the user set a heading on a track bar and pick one of two scales, turns them into integer
 * NorthOffset and EastOffset values, and parses typed latitude and longitude. A caller sets the
 * public fields and shows the form. On load the heading is recovered from the offsets. Each
 * track-bar move then runs ReadInputs, redraws the arrow preview and rewrites the coordinate
 * boxes. ComputeHeading and ComputeMagnitude invert ReadInputs, so offsets it writes give back the
 * same heading and close to the same scale. Coordinates are tried as plain numbers, then as
 * degrees-minutes-seconds, then as degrees with a degree sign.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

/// <summary>
/// Dialog that turns a heading and scale into a (NorthOffset, EastOffset) vector and parses typed
/// coordinates. Its public fields stay readable after OK or Cancel close it.
/// </summary>
public sealed class BearingForm : Form {
	private System.ComponentModel.IContainer components;
	private Label longitudeLabel;
	private Label latitudeLabel;
	private TextBox latitudeTextBox;
	private TextBox longitudeTextBox;
	private Label scaleLabel;
	private ComboBox scaleComboBox;
	private PictureBox arrowPictureBox;
	private Label headingLabel;
	private TrackBar headingTrackBar;
	private Button okButton;
	private Button cancelButton;
	private Label titleLabel;
	CultureInfo culture;
	int initialScaleIndex;
	public double Longitude;
	public double Latitude;
	public int EastOffset;
	public int Heading;
	public bool Confirmed;
	public int Scale = 100;
	/// <summary>
	/// With the defaults (12, 0), ComputeHeading gives 0, so a form shown without setting offsets
	/// opens at heading 0.
	/// </summary>
	public int NorthOffset = 12;

	public BearingForm() {
		InitializeComponent();

		scaleComboBox.Items.Add(StringTable.Get(-23655017));
		scaleComboBox.Items.Add(StringTable.Get(-23655039));
		scaleComboBox.SelectedIndex = initialScaleIndex;

		// The track bar runs from -180 to 180, the same range ComputeHeading returns, so
		// OnFormLoad can assign that result to Value, which rejects numbers outside the range.
		headingTrackBar.Maximum = 180;
		headingTrackBar.Minimum = -180;
		headingTrackBar.LargeChange = 1;

		headingTrackBar.Scroll += new EventHandler(OnHeadingScroll);
		this.Load += new EventHandler(OnFormLoad);
		cancelButton.Click += new EventHandler(OnCancelClick);
		okButton.Click += new EventHandler(OnOkClick);

		culture = CultureInfo.InvariantCulture;
	}
	protected override void Dispose( bool disposing ) {
		if( disposing && components != null ) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent() {
		this.longitudeLabel = new System.Windows.Forms.Label();
		this.latitudeLabel = new System.Windows.Forms.Label();
		this.latitudeTextBox = new System.Windows.Forms.TextBox();
		this.longitudeTextBox = new System.Windows.Forms.TextBox();
		this.scaleLabel = new System.Windows.Forms.Label();
		this.scaleComboBox = new System.Windows.Forms.ComboBox();
		this.headingLabel = new System.Windows.Forms.Label();
		this.headingTrackBar = new System.Windows.Forms.TrackBar();
		this.okButton = new System.Windows.Forms.Button();
		this.cancelButton = new System.Windows.Forms.Button();
		this.arrowPictureBox = new System.Windows.Forms.PictureBox();
		this.titleLabel = new System.Windows.Forms.Label();
		((System.ComponentModel.ISupportInitialize)(this.headingTrackBar)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.arrowPictureBox)).BeginInit();
		this.SuspendLayout();
		// 
		// longitudeLabel
		// 
		this.longitudeLabel.AutoSize = true;
		this.longitudeLabel.Location = new System.Drawing.Point(60, 105);
		this.longitudeLabel.Name = StringTable.Get(-23630518);
		this.longitudeLabel.Size = new System.Drawing.Size(71, 18);
		this.longitudeLabel.TabIndex = 1;
		this.longitudeLabel.Text = StringTable.Get(-23655028);
		// 
		// latitudeLabel
		// 
		this.latitudeLabel.AutoSize = true;
		this.latitudeLabel.Location = new System.Drawing.Point(60, 72);
		this.latitudeLabel.Name = StringTable.Get(-23630368);
		this.latitudeLabel.Size = new System.Drawing.Size(58, 18);
		this.latitudeLabel.TabIndex = 2;
		this.latitudeLabel.Text = StringTable.Get(-23654916);
		// 
		// latitudeTextBox
		// 
		this.latitudeTextBox.Location = new System.Drawing.Point(139, 69);
		this.latitudeTextBox.Name = StringTable.Get(-23654933);
		this.latitudeTextBox.Size = new System.Drawing.Size(135, 26);
		this.latitudeTextBox.TabIndex = 3;
		// 
		// longitudeTextBox
		// 
		this.longitudeTextBox.Location = new System.Drawing.Point(139, 102);
		this.longitudeTextBox.Name = StringTable.Get(-23654975);
		this.longitudeTextBox.Size = new System.Drawing.Size(135, 26);
		this.longitudeTextBox.TabIndex = 4;
		// 
		// scaleLabel
		// 
		this.scaleLabel.AutoSize = true;
		this.scaleLabel.Location = new System.Drawing.Point(12, 162);
		this.scaleLabel.Name = StringTable.Get(-23630190);
		this.scaleLabel.Size = new System.Drawing.Size(82, 18);
		this.scaleLabel.TabIndex = 5;
		this.scaleLabel.Text = StringTable.Get(-23654856);
		// 
		// scaleComboBox
		// 
		this.scaleComboBox.FormattingEnabled = true;
		this.scaleComboBox.Location = new System.Drawing.Point(139, 159);
		this.scaleComboBox.Name = StringTable.Get(-23654871);
		this.scaleComboBox.Size = new System.Drawing.Size(135, 26);
		this.scaleComboBox.TabIndex = 6;
		// 
		// headingLabel
		// 
		this.headingLabel.AutoSize = true;
		this.headingLabel.Location = new System.Drawing.Point(290, 13);
		this.headingLabel.Name = StringTable.Get(-23654911);
		this.headingLabel.Size = new System.Drawing.Size(71, 18);
		this.headingLabel.TabIndex = 8;
		this.headingLabel.Text = StringTable.Get(-23634557);
		// 
		// headingTrackBar
		// 
		this.headingTrackBar.Location = new System.Drawing.Point(293, 164);
		this.headingTrackBar.Maximum = 360;
		this.headingTrackBar.Name = StringTable.Get(-23654794);
		this.headingTrackBar.Size = new System.Drawing.Size(116, 45);
		this.headingTrackBar.TabIndex = 9;
		this.headingTrackBar.TickFrequency = 36;
		// 
		// okButton
		// 
		this.okButton.Location = new System.Drawing.Point(293, 205);
		this.okButton.Name = StringTable.Get(-23654801);
		this.okButton.Size = new System.Drawing.Size(115, 55);
		this.okButton.TabIndex = 10;
		this.okButton.Text = StringTable.Get(-23654817);
		this.okButton.UseVisualStyleBackColor = true;
		// 
		// cancelButton
		// 
		this.cancelButton.Location = new System.Drawing.Point(160, 205);
		this.cancelButton.Name = StringTable.Get(-23633042);
		this.cancelButton.Size = new System.Drawing.Size(115, 55);
		this.cancelButton.TabIndex = 11;
		this.cancelButton.Text = StringTable.Get(-23629666);
		this.cancelButton.UseVisualStyleBackColor = true;
		// 
		// arrowPictureBox
		// 
		this.arrowPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.arrowPictureBox.Location = new System.Drawing.Point(293, 42);
		this.arrowPictureBox.Name = StringTable.Get(-23654839);
		this.arrowPictureBox.Size = new System.Drawing.Size(116, 116);
		this.arrowPictureBox.TabIndex = 7;
		this.arrowPictureBox.TabStop = false;
		// 
		// titleLabel
		// 
		this.titleLabel.AutoSize = true;
		this.titleLabel.Location = new System.Drawing.Point(12, 24);
		this.titleLabel.Name = StringTable.Get(-23630027);
		this.titleLabel.Size = new System.Drawing.Size(158, 18);
		this.titleLabel.TabIndex = 12;
		this.titleLabel.Text = StringTable.Get(-23654723);
		// 
		// BearingForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(415, 266);
		this.Controls.Add(this.titleLabel);
		this.Controls.Add(this.cancelButton);
		this.Controls.Add(this.okButton);
		this.Controls.Add(this.headingTrackBar);
		this.Controls.Add(this.headingLabel);
		this.Controls.Add(this.arrowPictureBox);
		this.Controls.Add(this.scaleComboBox);
		this.Controls.Add(this.scaleLabel);
		this.Controls.Add(this.longitudeTextBox);
		this.Controls.Add(this.latitudeTextBox);
		this.Controls.Add(this.latitudeLabel);
		this.Controls.Add(this.longitudeLabel);
		this.Font = new System.Drawing.Font(StringTable.Get(-23638907), 12F);
		this.Margin = new System.Windows.Forms.Padding(4);
		this.Name = StringTable.Get(-23654760);
		this.Text = StringTable.Get(-23654771);
		((System.ComponentModel.ISupportInitialize)(this.headingTrackBar)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.arrowPictureBox)).EndInit();
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	/// <summary>
	/// Both buttons run ReadInputs so the offsets and coordinates reflect the last edits; only
	/// Confirmed tells the caller which button closed the form.
	/// </summary>
	private void OnOkClick(object sender, EventArgs e) {		// OK
		ReadInputs();
		Confirmed = true;
		this.Close();
	}

	private void OnCancelClick(object sender, EventArgs e) {		// キャンセル
		ReadInputs();
		Confirmed = false;
		this.Close();
	}

	private void OnFormLoad(object sender, EventArgs e) {
		// Picks the list entry nearer the incoming Scale: 70 selects index 0 (60), while 80,
		// equally far from both, selects index 1 (100).
		if (Math.Abs(Scale - 100) > Math.Abs(Scale - 60))
			scaleComboBox.SelectedIndex = 0;
		else
			scaleComboBox.SelectedIndex = 1;

		// Heading must come from the offsets before the track bar is set. The ReadInputs call
		// inside OnHeadingScroll then rebuilds the offsets from that rounded heading, so a
		// heading-30 vector (216, -125) comes back unchanged.
		Heading = (int)ComputeHeading();
		headingTrackBar.Value = Heading;
		OnHeadingScroll(null, null);
	}

	private void OnHeadingScroll(object sender, EventArgs e) {
		Heading = headingTrackBar.Value;
		UpdateDisplay();

	}

	private void UpdateDisplay() {
		// ReadInputs must run before RenderArrow, which draws from the offsets just recomputed.
		// The boxes are then rewritten from the parsed fields, so typed text such as 12°30' is
		// shown back through the format string.
		ReadInputs(); // set Scale
		
		// The arrow drawn before is freed once replaced.
		Image shown = arrowPictureBox.Image;
		arrowPictureBox.Image = RenderArrow(arrowPictureBox.Width, false);
		if (shown != null)
			shown.Dispose();
		headingLabel.Text = String.Format(StringTable.Get(-23654657), Heading);

		latitudeTextBox.Text = String.Format(StringTable.Get(-23654700), Latitude);
		longitudeTextBox.Text = String.Format(StringTable.Get(-23654700), Longitude);
	}


	public void ReadInputs() {

		double angle;		// 入力中の方向
		double x, y;
		string longitudeText, latitudeText;
		
		double value;

		// Index 0 means 60; anything else, including -1 for no selection, means 100.
		int index = scaleComboBox.SelectedIndex;
		if (index == 0)
			Scale = 60;
		else
			Scale = 100;

		// Adding 90 makes NorthOffset follow the cosine of Heading and EastOffset minus its sine:
		// with Scale 100 the length is 100 / 0.4 = 250, so heading 0 gives (250, 0) and heading 90
		// gives (0, -250).
		angle = Heading + 90;

		while (angle < -180)
			angle += 360;
		while (angle > +180)
			angle -= 360;


		x = Scale / 0.4 * Math.Sin(Math.PI * angle / 180.0);
		y = Scale / 0.4 * Math.Cos(Math.PI * angle / 180.0);

		// The casts truncate toward zero, so 216.5 becomes 216.
		NorthOffset = (int)x;
		EastOffset = (int)y;

		longitudeText = longitudeTextBox.Text;
		latitudeText = latitudeTextBox.Text;

		// Comma decimals such as 35,5 become 35.5 before any parser sees them.
		longitudeText = longitudeText.Replace(',', '.');
		latitudeText = latitudeText.Replace(',', '.');

		value = Longitude;

		// Each parser is tried in turn and the field changes only on success, so an empty or
		// unreadable box leaves Longitude as it was.
		if (double.TryParse(longitudeText, System.Globalization.NumberStyles.Float, culture, out value))
			Longitude = value;
		else if (TryParseDms(longitudeText, ref value))
			Longitude = value;
		else if (TryParseDecimalDegrees(longitudeText, ref value))
			Longitude = value;

		value = Latitude;

		if (double.TryParse(latitudeText, System.Globalization.NumberStyles.Float, culture, out value))
			Latitude = value;
		else if (TryParseDms(latitudeText, ref value))
			Latitude = value;
		else if (TryParseDecimalDegrees(latitudeText, ref value))
			Latitude = value;
	}

	public double ComputeMagnitude() {
		// 距離を返す
		double magnitude;

		// The factors 0.2 and 2 (0.4 overall) undo the Scale / 0.4 of ReadInputs: (250, 0) gives
		// 100, and (216, -125) gives sqrt(62281) * 0.4 ≈ 99.8, rounded to 100.
		magnitude = Math.Sqrt(NorthOffset * NorthOffset + EastOffset * EastOffset);

		magnitude *= 0.2;

		magnitude *= 2;

		magnitude = Math.Round(magnitude);

		return magnitude;
	}

	public double ComputeHeading() {
		// The arguments go in (NorthOffset, EastOffset) order; subtracting 90 restores the
		// heading: (216, -125) gives 120.06, rounded to 120, minus 90 = 30.
		double heading = Math.Round(Math.Atan2(NorthOffset, EastOffset) / Math.PI * 180);

		heading -= 90;
		// One wrap in each direction is enough because Atan2 gives -180..180 degrees, which
		// becomes -270..90 after subtracting 90.
		if (heading < -180)
			heading += 360;
		if (heading > 180)
			heading -= 360;

		return heading;
	}

	public Bitmap RenderArrow(int size, bool showInfo) {

		// The caller owns the returned bitmap; UpdateDisplay disposes the one it replaces.
		Bitmap bitmap = new Bitmap(size, size);
		Graphics g = Graphics.FromImage(bitmap);

		g.FillRectangle(new SolidBrush(Color.Wheat), 0, 0, size, size);

		// Angles run clockwise from straight up (X adds the sine, Y subtracts the cosine), so
		// offsets (250, 0) give pi/2 and the tip points right. For size 116 the center is (58,
		// 58), using integer division, and the radius is 46.4.
		double angle = Math.Atan2(NorthOffset, EastOffset);
		double leftAngle = angle - Math.PI / 2;
		double rightAngle = angle + Math.PI / 2;

		double radius = size * 0.4;

		PointF center = new PointF(size / 2, size / 2);
		PointF left = center; // 左
		left.X += (float)(radius * Math.Sin(leftAngle));
		left.Y -= (float)(radius * Math.Cos(leftAngle));

		PointF right = center; // 右
		right.X += (float)(radius * Math.Sin(rightAngle));
		right.Y -= (float)(radius * Math.Cos(rightAngle));

		PointF tip = center; // 上
		tip.X += (float)(radius * Math.Sin(angle));
		tip.Y -= (float)(radius * Math.Cos(angle));

		// The head strokes run from the tip back to 0.8 of the radius, 0.1 radian either side of
		// the shaft.
		PointF headA = center;
		headA.X += (float)(radius * 0.8 * Math.Sin(angle + 0.1));
		headA.Y -= (float)(radius * 0.8 * Math.Cos(angle + 0.1));

		PointF headB = center;
		headB.X += (float)(radius * 0.8 * Math.Sin(angle - 0.1));
		headB.Y -= (float)(radius * 0.8 * Math.Cos(angle - 0.1));

		// The red bar spans the full diameter at right angles to the arrow.
		g.DrawLine(new Pen(Color.Red, 4), right, left);

		g.DrawLine(new Pen(Color.Black, 2), center, tip);
		g.DrawLine(new Pen(Color.Black, 2), tip, headA);
		g.DrawLine(new Pen(Color.Black, 2), tip, headB);

		// The info text stacks heading, offsets and magnitude at y 0, 20 and 40.
		if (showInfo) {
			g.DrawString(ComputeHeading().ToString(), new Font(StringTable.Get(-23638907), 10), new SolidBrush(Color.Black), 0, 0);
			g.DrawString(String.Format(StringTable.Get(-23635734), NorthOffset, EastOffset), new Font(StringTable.Get(-23638907), 10), new SolidBrush(Color.Black), 0, 20);

			g.DrawString(String.Format(StringTable.Get(-23638024), (int)ComputeMagnitude()), new Font(StringTable.Get(-23638907), 10), new SolidBrush(Color.Black), 0, 40);
		}
		g.Dispose();
		return bitmap;
	}

	private bool TryParseDecimalDegrees(string text, ref double value) {
		// Degree signs and commas become spaces, so 35.5° reduces to one token. Two numbers such
		// as 35 30 give two tokens and fail.
		text = text.Replace('°', ' ');
		text = text.Replace(',', ' ');
		text = text.Trim();

		string[] parts;
		List<string> tokens = new List<string>(4);

		parts = text.Split(new char[] { ',', ' ' });

		for (int i = 0; i < parts.Length; i++) {
			if (parts[i] == string.Empty) continue;

			tokens.Add(parts[i]);
		}
		if (tokens.Count != 1)
			return false;

		double v;
		v = 0;

		if (!Double.TryParse(tokens[0], NumberStyles.Float, culture, out v))
			return false;

		value = v;
		return true;

	}

	private bool TryParseDms(string text, ref double value) {		// 12°34'56" を変換
		int state = 0; // 0;なんか 1:度 2:分 3:秒
		int i;

		text = text.Trim();

		// The scan checks only the order of marks: a ° must come before a minute mark or a comma.
		// Text that never reaches one, such as 12°30, stays in state 1 and fails.
		for (i = 0; i < text.Length; i++) {
			switch (state) {
				case 0:
					switch (text[i]) {
						case '°':
							state = 1;
							break;
						case '\'':
							return false;
						case ',':
							return false;
						case '"':
							return false;
					}
					break;
				case 1:
					switch (text[i]) {
						case '°':
							return false;
						case '\'':
							state = 2;
							break;
						case '′':
							state = 2;
							break;
						case ',':
							state = 3;
							break;
						case '"':
							return false;
					}
					break;
				case 2:
					if (text[i] == '\'')
						return false;
					else if (text[i] == ',')
						state = 3;
					else if (text[i] == '°')
						return false;
					break;

				default:
					break;
			}
		}
		if (state < 2)
			return false;

		bool negative;
		negative = false;

		string[] sections;
		string[] fields;

		sections = text.Split(new char[] { ',' });
		if (sections.Length < 1)
			return false;

		// Passing the scan puts a ° in the first comma section, so fields has at least two
		// entries; for 12°34'56" they are 12, 34, 56 and an empty string.
		fields = sections[0].Split(new char[] { '°', '\'', '"', '′' });

		// The sign comes from the text, not the parsed value, so "-0°30'" still gives -0.5. With no
		// degrees before the sign there is no sign, and the degrees do not parse.
		negative = fields[0].StartsWith("-");

		double d, m, s;

		d = 0;
		m = 0;
		s = 0;

		if (!double.TryParse(fields[0], System.Globalization.NumberStyles.Float, culture, out d))
			return false;

		if (!double.TryParse(fields[1], System.Globalization.NumberStyles.Float, culture, out m))
			return false;

		// A missing or unreadable seconds field counts as 0 rather than failing.
		if (fields.Length > 2)
			if (!double.TryParse(fields[2], System.Globalization.NumberStyles.Float, culture, out s))
				s = 0;

		if (s >= 60)
			s = 60;
		if (m >= 60)
			m = 60;

		// 0.01666667 approximates 1/60: 12°34'56" gives m ≈ 34.9333 and d ≈ 12.5822.
		m += s * 0.01666667;
		// The minutes are added to the absolute degrees and the sign is applied afterwards, so
		// -12°30' gives -12.5, not -11.5.
		d = Math.Abs(d);
		d += m * 0.01666667;

		value = d;

		if (negative)
			value *= -1;

		return true;
	}
}
