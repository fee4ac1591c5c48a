/*
 * Keeps the program's settings in one ProtocolMessage value and moves them to and from an XML file
 * that sits under the application's base directory. The constructor fills defaults and builds the
 * file path. Load then overwrites those defaults with what it finds in the file, and Save writes
 * the current values back in the same nesting that Load expects. While reading, Load tracks which
 * group it is in through a numeric section code, set at depth 1 and raised at depth 2. It accepts
 * a value only when the element sits under the matching group. GetDirectory is a separate path
 * helper that touches no state.
 */
using System;
using System.Collections.Generic;
using System.Xml;

//-------------------------------------------------
public sealed class ConfigFile
{
  /// <summary>
  /// Full path of the XML file that both Load and Save open; the constructor builds it from the
  /// application base directory and a name from StringTable.
  /// </summary>
  public string ConfigPath;

  /// <summary>
  /// Holds every value Load reads and Save writes; callers read the current values here after Load.
  /// </summary>
  public ProtocolMessage Settings;

  /// <summary>
  /// Set false at the start of every Load and set true only when the whole file was read without an
  /// exception.
  /// </summary>
  public bool IsLoaded;

  //
  //  PUBLIC INTERFACE
  //

  //--------------------------------------------------
  public ConfigFile()
  {
    // The file name comes from StringTable and the base directory is then put in front of it by
    // plain concatenation, with no separator added between them.
    ConfigPath = StringTable.Get(-23635657);
    string folder = AppDomain.CurrentDomain.BaseDirectory;
    ConfigPath = folder + ConfigPath;

    // Defaults stay in place when Load is not called or the file lacks an element: counter 1; tag,
    // date and time included; device visible; parity legend with error correction; last directory
    // set to the program folder.
    Settings = default(ProtocolMessage);
    Settings.Device.Display.Counter = 1;
    Settings.Device.Display.IncludeTag = true;
    Settings.Device.Display.IncludeDate = true;
    Settings.Device.Display.IncludeTime = true;
    Settings.Device.Visible = true;
    Settings.Status.Legend = ChartLegend.Parity;
    Settings.Status.CorrectErrors = true;
    Settings.Paths.LastDirectory = folder;
    // -1 for both ends of the span is also what Load stores when an x_position or y_position value
    // does not parse as an integer.
    Settings.Span.Start = -1;
    Settings.Span.End = -1;
  }

  //--------------------------------------------------
  public string GetDirectory(string filepath)
  {
    // Cuts the string at the last backslash or platform separator, dropping that separator and
    // everything after it; for example "C:\data\run.xml" becomes "C:\data". The scan starts one
    // character before the end and stops before index 0, so a separator in the last or first
    // position is never the cut point. A string of two characters or fewer, or one with no
    // separator, comes back unchanged. A null argument throws when Length is read.
    string part = filepath;

    if (part.Length > 2)
      // Work from the far end towards the beginning of the string
      for (int index = part.Length-2; index > 0; index--)
        // Check for '\' or the system's directory separators
        if (part[index] == '\\' || part[index] == System.IO.Path.DirectorySeparatorChar)
        {
          part = part.Remove(index);
          // Setting index to -1 ends the loop after the rightmost match, so only one trailing
          // segment is removed.
          index = -1;
        }
     return part;
  }

  //--------------------------------------------------
  public bool Load()
  {
    // Cleared first so that a failed Load leaves IsLoaded false even if an earlier Load succeeded.
    IsLoaded = false;

    XmlReader reader;
    try
    {
      // If the file is missing or cannot be opened, Create throws, Load returns false and Settings
      // keeps its earlier values.
      reader = XmlReader.Create(ConfigPath);
    }
    catch (Exception)
    {
      return false;
    }

    // Section variable
    int section = 0;
    // Element string
    string name = String.Empty;
    // integer value
    int num = 0;
    // lowered holds lowercase text for the on/off and keyword comparisons, and text holds the raw
    // value, because CustomText is stored exactly as written.
    string lowered = String.Empty;
    string text = String.Empty;

    try
    {
      // Read Values from Xml elements
      while (reader.Read())
      {
        // Only start elements are examined and their content is pulled with ReadString, so end
        // tags and text nodes pass through the loop without effect.
        if (reader.IsStartElement())
        {
          // Set data returned to trimmed lowercase for comparison
          name = reader.Name.Trim().ToLower();

          // Depth decides the element's role: 0 is the root, 1 chooses a group, 2 holds a group's
          // values or opens the nested display group, and 3 holds values inside that nested group.
          switch (reader.Depth)
          {
            case 0:
              // A root with any name other than settings rejects the whole file before any value
              // is applied.
              if (name != "settings")
              {
                reader.Close();
                return false;
              }
              break;
            case 1:
              // Section codes are checksum 10, colours 20, settings 30, waveform 40 and zoom 50. A
              // group name not listed here leaves the code from the previous group unchanged.
              switch (name)
              {
                case "checksum":
                  section = 10;
                  break;
                case "colours":
                  section = 20;
                  break;
                case "settings":
                  section = 30;
                  break;
                case "waveform":
                  section = 40;
                  break;
                case "zoom":
                  section = 50;
                  break;
              }
              break;
            case 2:
              if (name == "x_position")
              {
                if (section == 50)
                {
                  // A value that is not an integer is stored as -1, which matches the constructor
                  // default.
                  if (!int.TryParse(reader.ReadString(), out num))
                    num = -1;
                  Settings.Span.Start = num;
                }
              }
              else if (name == "y_position")
              {
                if (section == 50)
                {
                  if (!int.TryParse(reader.ReadString(), out num))
                    num = -1;
                  Settings.Span.End = num;
                }
              }
              else if (name == StringTable.Get(-23635458))
              {
                // Entering the nested display group adds 5 to the section code. Under colours (20)
                // this gives 25, the only code the depth-3 branch accepts.
                section += 5;
              }
              else if (name == "subfolder")
              {
                // The same subfolder name maps to a different field in each group: checksum sets
                // ReportDirectory, colours sets Download.LastDirectory and waveform sets
                // Paths.LastDirectory. The text is stored untrimmed.
                if (section == 10)
                  Settings.Paths.ReportDirectory = reader.ReadString();
                if (section == 20)
                  Settings.Download.LastDirectory = reader.ReadString();
                if (section == 40)
                  Settings.Paths.LastDirectory = reader.ReadString();
              }
              else if (name == StringTable.Get(-23635514))
              {
                if (section == 20)
                  Settings.Device.Enabled = (reader.ReadString().ToLower() == "on");
              }
              else if (name == "errordetection")
              {
                if (section == 30)
                {
                  lowered = reader.ReadString().ToLower();
                  // A value other than checksum, none or the StringTable keyword leaves Legend as
                  // it was.
                  if (lowered == "checksum")
                    Settings.Status.Legend = ChartLegend.Checksum;
                  else if (lowered == "none")
                    Settings.Status.Legend = ChartLegend.None;
                  else if (lowered == StringTable.Get(-23635346))
                    Settings.Status.Legend = ChartLegend.Parity;
                }
              }
              else if (name == "correcterror")
              {
                if (section == 30)
                  Settings.Status.CorrectErrors = (reader.ReadString().ToLower() == "on");
              }
              else if (name == "showstatus")
              {
                if (section == 30)
                  Settings.Status.ShowStatus = (reader.ReadString().ToLower() == "on");
              }
              break;
            case 3:
              // get value from the reader
              text = reader.ReadString();

              // Trim and convert to lowercase for comparisons
              lowered = text.Trim().ToLower();

              // Each display value is accepted only under section code 25, inside the display
              // group of colours. Flags become true only for the trimmed text on, in any case.
              if (name == StringTable.Get(-23634907))
              {
                if (section == 25)
                  Settings.Device.Display.IncludeDevice = (lowered == "on");
              }
              else if (name == StringTable.Get(-23634898))
              {
                if (section == 25)
                  Settings.Device.Display.IncludeTag = (lowered == "on");
              }
              else if (name == StringTable.Get(-23634918))
              {
                if (section == 25)
                  Settings.Device.Display.IncludeDate = (lowered == "on");
              }
              else if (name == StringTable.Get(-23634939))
              {
                if (section == 25)
                  Settings.Device.Display.IncludeTime = (lowered == "on");
              }
              else if (name == StringTable.Get(-23634832))
              {
                if (section == 25)
                  Settings.Device.Display.IncludeCustomText = (lowered == "on");
              }
              else if (name == StringTable.Get(-23634819))
              {
                // CustomText keeps the raw element text, with its original case and any
                // surrounding whitespace.
                if (section == 25)
                  Settings.Device.Display.CustomText = text;
              }
              else if (name == StringTable.Get(-23634864))
              {
                if (section == 25)
                  Settings.Device.Display.IncludeCounter = (lowered == "on");
              }
              else if (name == StringTable.Get(-23634852))
              {
                if (section == 25)
                {
                  num = 0;
                  // A counter that does not parse leaves Counter at its previous value (1 by
                  // default) instead of overwriting it.
                  if (int.TryParse(text, out num))
                    Settings.Device.Display.Counter = num;
                }
              }
              break;
            default:
              break;
          }
        }
      }
    }
    catch (Exception)
    {
      // Any exception while reading closes the reader and returns false. Values applied before the
      // failing element stay in Settings.
      reader.Close();
      return false;
    }
    reader.Close();
    IsLoaded = true;
    return true;
  }

  //--------------------------------------------------
  public bool Save()
  {
    // Writes the groups in the nesting Load expects: a root settings element containing settings,
    // checksum, zoom, waveform and colours, with the display group nested inside colours. Returns
    // false if the file cannot be created or if writing throws.
    XmlWriterSettings settings = new XmlWriterSettings();
    settings.NewLineOnAttributes = true;
    settings.Indent = true;

    XmlWriter writer;
    try
    {
      // Create replaces any existing file at ConfigPath.
      writer = XmlWriter.Create(ConfigPath, settings);
    }
    catch
    {
      return false;
    }

    try
    {

      writer.WriteStartDocument();

      // <settings>
      writer.WriteStartElement("settings");

      // <settings>
      writer.WriteStartElement("settings");
      // Legend is written as Parity unless it is Checksum or None, so any other legend value is
      // also saved as Parity. Load lowercases the text before comparing.
      string check = "Parity";
      if (Settings.Status.Legend == ChartLegend.Checksum)
        check = "checksum";
      if (Settings.Status.Legend == ChartLegend.None)
        check = "none";
      writer.WriteElementString("errordetection", check);
      check = "off";
      if (Settings.Status.CorrectErrors)
        check = "on";
      writer.WriteElementString("correcterror", check);
      check = "off";
      if (Settings.Status.ShowStatus)
        check = "on";
      writer.WriteElementString("showstatus", check);
      // This closes only the inner settings group; the root stays open until WriteEndDocument.
      writer.WriteEndElement();

      // <checksum>
      writer.WriteStartElement("checksum");
      writer.WriteElementString("subfolder", Settings.Paths.ReportDirectory);
      writer.WriteEndElement();

      // <zoom>
      writer.WriteStartElement("zoom");
      // Written as plain integers, so Load reads them back: 120 as "120", 0 as "0" and -1 as "-1".
      writer.WriteElementString("x_position", String.Format("{0}", Settings.Span.Start));
      writer.WriteElementString("y_position", String.Format("{0}", Settings.Span.End));
      writer.WriteEndElement();

      // <waveform>
      writer.WriteStartElement("waveform");
      writer.WriteElementString("subfolder", Settings.Paths.LastDirectory);
      writer.WriteEndElement();

      // <colours>
      writer.WriteStartElement("colours");
      writer.WriteElementString("subfolder", Settings.Download.LastDirectory);
      // The device flag goes directly under colours, which matches the depth-2 read in Load.
      writer.WriteElementString(StringTable.Get(-23635514), Settings.Device.Enabled ? "on" : "off");

      // the nested display group
      writer.WriteStartElement(StringTable.Get(-23635458));
      writer.WriteElementString(StringTable.Get(-23634907), Settings.Device.Display.IncludeDevice ? "on" : "off");
      writer.WriteElementString(StringTable.Get(-23634898), Settings.Device.Display.IncludeTag ? "on" : "off");
      writer.WriteElementString(StringTable.Get(-23634918), Settings.Device.Display.IncludeDate ? "on" : "off");
      writer.WriteElementString(StringTable.Get(-23634939), Settings.Device.Display.IncludeTime ? "on" : "off");
      writer.WriteElementString(StringTable.Get(-23634832), Settings.Device.Display.IncludeCustomText ? "on" : "off");
      writer.WriteElementString(StringTable.Get(-23634819), Settings.Device.Display.CustomText);
      writer.WriteElementString(StringTable.Get(-23634864), Settings.Device.Display.IncludeCounter ? "on" : "off");
      writer.WriteElementString(StringTable.Get(-23634852), Settings.Device.Display.Counter.ToString());
      // This closes the display group only. The colours element and the root are still open and
      // are closed by WriteEndDocument, which ends every open element.
      writer.WriteEndElement();

      writer.WriteEndDocument();

      writer.Flush();
      writer.Close();
    }
    catch (Exception)
    {
      return false;
    }

    return true;
  }


//-------------------------------------------------
}
