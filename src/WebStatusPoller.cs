/*
 * Downloads a status page on its own thread, started by the constructor, and reads key=value
 * entries from it. It raises a notice through Events when the parsed values call for one, then
 * watches for threshold changes. Run steps through phase numbers. Other code reads StatusTitle,
 * StatusMessage and Severity after an event, answers through UserChoice, and sends thresholds
 * through SetThreshold. The loop polls these fields with short sleeps.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;

internal sealed class WebStatusPoller
{
    public bool Stopped;
    public bool IsAlarmActive;
    public int Counter;
    public MenuChoice UserChoice;

    private bool thresholdChanged;
    private Timer timer;
    private int phase;
    private int retryCount;

    /// <summary>
    /// Stays at 99999 when no ver entry is parsed, so phase 200 raises the notice.
    /// </summary>
    public int CurrentLevel = 99999;
    public int MinimumLevel = 1;
    public string StationName = string.Empty;
    public int CurrentStationId = -1;
    public string CurrentStationLabel = string.Empty;
    public int CurrentStationLevel = -1;

    public string LastMessage = string.Empty;
    public int LowerLimit = -1;
    public string StatusNote = string.Empty;
    public int ThresholdLevel = -1;

    private List<string> names = new List<string>(1);
    private List<string> values = new List<string>(1);

    public EventDispatcher Events = new EventDispatcher();
    public ConfigFile Settings = new ConfigFile();
    public string StatusTitle = string.Empty;
    public string StatusMessage = string.Empty;
    public ReportState Severity = ReportState.bf;

    private WebClient webClient = new WebClient();
    private string statusUrl =
        StringTable.Get(-23639410);
    private byte[] downloadedData = new byte[0];
    private List<string> lines = new List<string>(0);
    private string keyPrefix =
        StringTable.Get(-23639330);
    private List<KeyValueEntry> entries = new List<KeyValueEntry>(32);
    private KeyValueEntry currentEntry = new KeyValueEntry();

    public WebStatusPoller()
    {
        System.Threading.Thread thread = new System.Threading.Thread(this.Run);
		thread.Start();
    }

	/// <summary>
	/// Collects digits and dots from the end of text and parses them with the current culture. For
	/// example, "v3" gives 3. A string with no trailing digits, or one that fails to parse, gives
	/// 0.
	/// </summary>
	private float ParseTrailingNumber(string text)
	{
		float result = 0f;
		string digits = string.Empty;
		bool scanning = true;
		for (int index = text.Length - 1; index >= 0 && scanning != false; index--)
		{
			char c = text[index];
			if (c >= '0' && c <= '9' || c == '.')
			{
				digits = c + digits;
			}
			else
			{
				scanning = false;
			}
		}
		if(!float.TryParse(digits, out result))
		{
			result = 0f;
		}
		return result;
	}

	/// <summary>
	/// Phase 300 picks up the truncated value within about a second and runs the check in phase
	/// 310.
	/// </summary>
	public void SetThreshold(string text)
	{
		this.ThresholdLevel = (int)this.ParseTrailingNumber(text);
		this.thresholdChanged = true;
	}

	private void OnTimerTick(object sender, System.EventArgs e)
	{
		this.Run();
		if (this.Stopped)
		{
			this.timer.Stop();
		}
	}

	/// <summary>
	/// Every case ends in continue, so each pass re-reads phase until Stopped is set.
	/// </summary>
	private void Run()
	{
		while (!this.Stopped)
		{
			switch (this.phase)
			{
			case 0:
				this.phase = 100;
				continue;
			case 100:
                try
                {
                    downloadedData = webClient.DownloadData(statusUrl);
                }
                catch (Exception)
                {
                    phase = 102;
                    continue;
                }
                phase = 110;
				continue;
			case 101:
				continue;
			case 102:
				// A download failure comes here. Each retry waits 100 ms, and the eleventh failure
				// sets Stopped.
				if ((this.retryCount = this.retryCount + 1) > 10)
				{
					this.Stopped = true;
				}
				else
				{
					this.phase = 100;
				}
				System.Threading.Thread.Sleep(100);
				continue;

			case 110:
                {
                    string s = string.Empty;
                    int state = 0;
                    // state counts matched keyPrefix characters. At keyPrefix.Length, the key is
                    // read up to '='. Past that, values split on ',' until '<' closes the entry
                    // and adds it to entries.
                    for (int i = 0; i < downloadedData.Length; i++)
                    {
                        char ch = Convert.ToChar(downloadedData[i]);
                        if (state == keyPrefix.Length + 1)
                        {
                            switch (ch)
                            {
                                case ',':
                                    // CSVの区切り
                                    currentEntry.Values.Add(s);
                                    s = string.Empty;
                                    break;

                                case '<':
                                    // 項目の最後
                                    currentEntry.Values.Add(s);
                                    entries.Add(currentEntry);
                                    // The same '<' is still tested against the first prefix
                                    // character below, so it can begin the next match.
                                    state = 0;
                                    break;

                                default:
                                    s = s + ch;
                                    break;
                            }
                        }

						if (state == keyPrefix.Length)
						{
							if (ch == '=')
							{
								currentEntry = new KeyValueEntry();
								currentEntry.Key = s;
								s = string.Empty;
								state++;
							}
							else
							{
								s = s + ch;
							}
							if (s.Length > 256)
							{
								// 変数名の上限は256文字におさめる
								s = string.Empty;
								state = 0;
							}
                        }
                        if (state < keyPrefix.Length)
                        {
                            if (ch == keyPrefix[state])
                            {
                                state++;
                                s = string.Empty;
                            }
                            else
                            {
                                state = 0;
                            }
                            continue;
                        }
                    }
                    phase = 120;
                }
				continue;

			case 120:
				names.Clear();
				values.Clear();

                for (int index = 0; index < entries.Count; index++)
                {
                    // Every entry was closed by '<', which adds a value, so Values[0] exists. When
                    // a key repeats, the last entry wins.
                    switch (entries[index].Key)
                    {
                        case "ver":
                            if (!int.TryParse(entries[index].Values[0], out CurrentLevel))
                            {
                                CurrentLevel = 9999;
                            }
                            break;

                        case "uri":
                            StationName = entries[index].Values[0];
                            CurrentStationId = (int)this.ParseTrailingNumber(entries[index].Values[0]);
                            entries[index].Key = string.Empty;
                            break;

                        case "aid":
                            CurrentStationLabel = entries[index].Values[0];
                            CurrentStationLevel = (int)this.ParseTrailingNumber(entries[index].Values[0]);
                            if (CurrentStationLabel == "0")
                            {
                                // A label of exactly "0" gives level 10 instead of the 0 it parses
                                // to.
                                CurrentStationLevel = 0x0a;
                            }
                            entries[index].Key = string.Empty;
                            break;
                    }

                }
				phase = 200;
				continue;

			case 200:
				// The notice is skipped only when the station values are non-negative and the
				// level is at or below LowerLimit or equals ShownLevel. Negative station values go
				// to phase 999, which has no case and loops through default. Any other
				// CurrentLevel raises the notice.
				if (CurrentLevel == MinimumLevel)
				{
					if (CurrentStationId < 0)
					{
						this.IsAlarmActive = false;
						this.phase = 999;
						continue;
					}
					if (CurrentStationLevel < 0)
					{
						this.IsAlarmActive = false;
						this.phase = 999;
						continue;
					}
					this.IsAlarmActive = true;
					if (CurrentStationLevel <= LowerLimit)
					{
						this.phase = 300;
						continue;
					}
					if (CurrentStationLevel == this.Settings.Settings.Notice.ShownLevel)
					{
						this.phase = 300;
						continue;
					}
				}
				// Sets the notice fields before RaiseEvent, so a handler that reads them sees the
				// new values.
				this.StatusTitle = StringTable.Get(-23639213);
                this.StatusMessage = string.Format(StringTable.Get(-23639117), CurrentStationLabel);
                this.Severity = ReportState.be;
                this.Events.RaiseEvent(CommandKind.be, null);
				this.phase = 201;
				continue;
			case 201:
				// Waits in 300 ms steps while UserChoice is bf. be passes the StringTable string
				// to Process.Start and shows a message box if that throws. bd saves the level that
				// phase 200 compares with ShownLevel.
				if (this.UserChoice == MenuChoice.bf)
				{
					System.Threading.Thread.Sleep(300);
				}
				else
				{
					switch (this.UserChoice)
					{
					case MenuChoice.be:
						{
							string str = StringTable.Get(-23639166);  //サイトURL
							try
							{
								System.Diagnostics.Process.Start(str);
							}
							catch (Exception)
							{
								MessageBox.Show(StringTable.Get(-23639061) + str + StringTable.Get(-23639023));
							}
						}
						break;
					case MenuChoice.bd:
						this.Settings.Settings.Notice.ShownLevel = this.CurrentStationLevel;
						break;

					}
					this.phase = 300;
				}
				continue;
			case 300:
				// Checks for a new threshold once a second. The flag is cleared only when it was
				// seen set, so a change made meanwhile is kept for the next check.
				System.Threading.Thread.Sleep(1000);
				if (this.thresholdChanged)
				{
					this.thresholdChanged = false;
					this.phase = 310;
				}
				continue;
			case 310:
				// Notifies only when the id is above ThresholdLevel and differs from ShownId. With
				// a threshold of 5, id 7 notifies and id 5 does not.
				if (this.CurrentStationId <= this.ThresholdLevel)
				{
					this.phase = 300;
					continue;
				}
				if (this.CurrentStationId == this.Settings.Settings.Notice.ShownId)
				{
					this.phase = 300;
					continue;
				}
				this.StatusTitle = StringTable.Get(-23639025);
				this.StatusMessage = string.Format(StringTable.Get(-23638939), StationName);
				this.Severity = ReportState.bf;
				// Resetting the choice before the event makes phase 315 wait for a new answer.
				this.UserChoice = MenuChoice.bf;
				this.phase = 315;
				this.Events.RaiseEvent(CommandKind.be, null);
				continue;
			case 315:
				if (this.UserChoice == MenuChoice.bf)
				{
					System.Threading.Thread.Sleep(300);
				}
				else
				{
					switch (this.UserChoice)
					{
					case MenuChoice.be:
						{
							string str = StringTable.Get(-23639166);  //サイトURL
							try
							{
								System.Diagnostics.Process.Start(str);
							}
							catch (Exception)
							{
								MessageBox.Show(StringTable.Get(-23639061) + str + StringTable.Get(-23638854));
                            }
						}
						break;
					case MenuChoice.bd:
						// A saved id makes phase 310 skip this station on later threshold changes.
						this.Settings.Settings.Notice.ShownId = this.CurrentStationId;
						break;

					}
					this.phase = 300;
				}
				continue;
			default:
				continue;
			}
		}
	}
}
