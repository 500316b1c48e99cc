/*
 * Turns a time trigger read from XML into a plugin DTO whose name is a schedule kind and whose
 * properties describe that schedule. The constructor reads the trigger's key/value settings into
 * fBSProperties first, because every helper reads from that dictionary. It then maps the numeric
 * "Frequency" code to a schedule name, and the switch on that name picks one builder. Each builder
 * collects properties, turning numeric codes and flags into the named values the plugin expects.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Continua.Plugins.DTO;
using System.Xml;

namespace ImportFBS.Triggers
{
  internal class TimeTrigger : Trigger
  {
    #region Constructors

    public TimeTrigger(XPathNavigator xml) : base(xml)
    {
      PlugIn = new PlugInDTO();
      // Must run before GetTimeFrequency and the builders, which all read this dictionary.
      fBSProperties = GetTriggerPropertiesFromXml(xml);
      // An unknown or missing Frequency yields "", so no case matches and Properties is left as
      // set by PlugInDTO.
      PlugIn.Name = GetTimeFrequency();
      switch (PlugIn.Name)
      {
        case DAILY:
          PlugIn.Properties = GetDailyProperties();
          break;
        case WEEKLY:
          PlugIn.Properties = GetWeeklyProperties();
          break;
        case MONTHLY:
          PlugIn.Properties = GetMonthlyProperties();
          break;
        case ONCEOFF:
          PlugIn.Properties = GetOnceOffProperties();
          break;
        case PERIODIC:
          PlugIn.Properties = GetPeriodicProperties();
          break;
        default:
          break;
      }
    }

    #endregion

    #region Static Constants

    private const string DAILY = "Daily";
    private const string MONTHLY = "Monthly";
    private const string ONCEOFF = "Once Off";
    private const string WEEKLY = "Weekly";
    private const string PERIODIC = "Periodic";

    #endregion

    #region Methods

    /// <summary>
    /// Time of day plus a Repeat value, and for Repeat "EverySoManyDays" also the repeat interval.
    /// </summary>
    private List<PlugInPropertyDTO> GetDailyProperties()
    {
      var result = new List<PlugInPropertyDTO>();
      result.Add(GetStartDateTime("Time", "{0:HH:mm:ss}"));

      var schedule = GetDailySchedule();
      result.Add(schedule);
      // GetDailySchedule returns null for an absent or unknown code, so the null check guards the
      // Value read.
      if (schedule != null && schedule.Value == "EverySoManyDays")
      {
        result.Add(GetfBSProperty("DailyFrequency", "RepeatInterval"));
      }
      return result;
    }

    private List<PlugInPropertyDTO> GetWeeklyProperties()
    {
      var result = new List<PlugInPropertyDTO>();
      result.Add(GetStartDateTime("Time", "{0:HH:mm:ss}"));
      var frequency = GetfBSProperty("WeeklyFrequency", "RunEvery");
      if (frequency != null) result.Add(frequency);
      result.Add(GetSelectedDays());
      // The week start is always written as Sunday, whatever the source settings hold.
      result.Add(new PlugInPropertyDTO("StartsOn", "Sunday"));
      return result;
    }

    private List<PlugInPropertyDTO> GetMonthlyProperties()
    {
      var result = new List<PlugInPropertyDTO>();
      result.Add(GetStartDateTime("Time", "{0:HH:mm:ss}"));
      result.AddRange(GetMonthlyInterval());

      return result;
    }

    private List<PlugInPropertyDTO> GetOnceOffProperties()
    {
      var result = new List<PlugInPropertyDTO>();
      // Once-off triggers keep the full date, formatted with the "G" pattern of the current
      // culture, not just the time.
      result.Add(GetStartDateTime("DateTime", "{0:G}"));
      return result;
    }

    private List<PlugInPropertyDTO> GetPeriodicProperties()
    {
      var result = new List<PlugInPropertyDTO>();
      var interval = GetPeriodicInterval();
      if (interval != null)
      {
        result.Add(interval);
      }
      return result;
    }

    /// <summary>
    /// Joins the count and a unit with a newline, e.g. IntervalScheduleValue "15" and
    /// IntervalSchedule "0" give "15\nMinutes"; an unknown unit code or a missing key gives null,
    /// leaving the periodic list empty.
    /// </summary>
    private PlugInPropertyDTO GetPeriodicInterval()
    {
      if (fBSProperties != null &&
          fBSProperties.ContainsKey("IntervalSchedule") &&
          fBSProperties.ContainsKey("IntervalScheduleValue"))
      {
        string result = fBSProperties["IntervalScheduleValue"];
        switch (fBSProperties["IntervalSchedule"])
        {
          case "0": result += "\nMinutes"; break;
          case "1": result += "\nHours"; break;
          case "2": result += "\nDays"; break;
          default: return null;
        }
        return new PlugInPropertyDTO("Interval", result);
      }
      return null;
    }

    private string GetTimeFrequency()
    {
      if (fBSProperties != null && fBSProperties.ContainsKey("Frequency"))
      {

        switch (fBSProperties["Frequency"])
        {
          case "0": return DAILY;
          case "1": return WEEKLY;
          case "2": return MONTHLY;
          case "3": return ONCEOFF;
          case "4": return PERIODIC;
          default: return "";
        }
      }
      return "";
    }

    private PlugInPropertyDTO GetStartDateTime(string pluginPropertyName = "Time", string formatString =  "{0:HH:mm:ss}")
    {
      if (fBSProperties != null && fBSProperties.ContainsKey("StartDateTime"))
      {
        // Local mode converts the XML date to local time before formatting; a string that is not a
        // valid XML date makes XmlConvert throw.
        var xmlDate = XmlConvert.ToDateTime(fBSProperties["StartDateTime"], XmlDateTimeSerializationMode.Local);
        return new PlugInPropertyDTO(pluginPropertyName, string.Format(formatString, xmlDate));
      }
      return null;
    }

    /// <summary>
    /// Lists each day whose RunOn{Day} flag is exactly "true", in Sunday-to-Saturday order and
    /// newline-terminated, e.g. Monday and Friday give "Monday\nFriday\n"; no flags give "".
    /// </summary>
    private PlugInPropertyDTO GetSelectedDays()
    {
      if (fBSProperties != null)
      {
        var allDays = new string[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
        string result = "";
        foreach (var day in allDays)
        {
          if (fBSProperties.ContainsKey(string.Format("RunOn{0}", day)) &&
              fBSProperties[string.Format("RunOn{0}", day)] == "true")
          {
            result += string.Format("{0}\n", day);
          }
        }
        return new PlugInPropertyDTO("Day", result);
      }
      return null;

    }

    private PlugInPropertyDTO GetDailySchedule()
    {
      if (fBSProperties != null && fBSProperties.ContainsKey("DailySchedule"))
      {
        switch (fBSProperties["DailySchedule"])
        {
          case "0": return new PlugInPropertyDTO("Repeat", "EveryDay");
          case "1": return new PlugInPropertyDTO("Repeat", "WeekDaysOnly");
          case "2": return new PlugInPropertyDTO("Repeat", "EverySoManyDays");
        }
      }
      return null;
    }

    /// <summary>
    /// With UseMonth_DayOf "true", emits a week position from WeekNumber (1 to 4, or -1 for last)
    /// and a weekday from Month_DayOf; otherwise it emits OnDayNumber with DayOfMonth. If
    /// UseMonth_DayOf is absent, the list is empty.
    /// </summary>
    private List<PlugInPropertyDTO> GetMonthlyInterval()
    {
      var result = new List<PlugInPropertyDTO>();
      if (fBSProperties != null && fBSProperties.ContainsKey("UseMonth_DayOf"))
      {
        if (fBSProperties["UseMonth_DayOf"] == "true")
        {
          if (fBSProperties.ContainsKey("WeekNumber"))
          {
            // A WeekNumber outside the listed codes falls back to the first week.
            var repeat = "OnTheFirst";
            switch (fBSProperties["WeekNumber"])
            {
              case "1": repeat = "OnTheFirst"; break;
              case "2": repeat = "OnTheSecond"; break;
              case "3": repeat = "OnTheThird"; break;
              case "4": repeat = "OnTheFourth"; break;
              case "-1": repeat = "OnTheLast"; break;
            }
            result.Add(new PlugInPropertyDTO("Repeat", repeat));
          }
          
          int day;
          if (fBSProperties.ContainsKey("Month_DayOf") && int.TryParse(fBSProperties["Month_DayOf"], out day))
          {
            result.Add(new PlugInPropertyDTO("Day", GetDayOfWeek(day)));
          }
        }
        else if (fBSProperties.ContainsKey("DayOfMonth"))
        {
          result.Add(new PlugInPropertyDTO("Repeat", "OnDayNumber"));
          result.Add(new PlugInPropertyDTO("DayNumber", fBSProperties["DayOfMonth"]));
        }
      }
      return result;
    }

    /// <summary>
    /// Maps 0 to Sunday through 6 to Saturday; any other number also yields Sunday.
    /// </summary>
    private static string GetDayOfWeek(int day)
    {
      switch (day)
      {
        case 0: return "Sunday";
        case 1: return "Monday";
        case 2: return "Tuesday";
        case 3: return "Wednesday";
        case 4: return "Thursday";
        case 5: return "Friday";
        case 6: return "Saturday";
        default: return "Sunday";
      }
    }
    #endregion
  }
}
