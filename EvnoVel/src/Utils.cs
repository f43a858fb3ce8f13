/*
 * Static helpers shared across the add-in. Settings and the log file path are cached in the
 * registry through RegistryHelper, with the extension's .config file as the fallback source; a new
 * log path is written into its log4net section. Date helpers derive calendar import windows,
 * recurring-event end dates and the next import time from ConfigInfo attributes on
 * WELLERIOManager, and write the next import time and timer into its shared fields. Other helpers
 * show message boxes, create temp folders, and zip files with Base64-encoded entry names that
 * GetZipEntry decodes again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using File = System.IO.File;
using Path = System.IO.Path;

// ReSharper disable once CheckNamespace
namespace EvnoVel
{
  public class Utils
  {
    public static void CheckUser()
    {
      string userName = SystemInformation.UserName;
      RegistryHelper helper = new RegistryHelper();
      // The last user is stored in the registry; a first run and a change of Windows account both
      // take the branch below.
      string lastUserName = helper.Read("LastUser");
      if (userName != lastUserName)
      {
        if (string.IsNullOrEmpty(lastUserName))
        {
          // With no stored user, this placeholder token is the text that gets replaced in the log
          // path.
          lastUserName = "Last-Norroro-User";
        }
        string currentLogInfo = helper.Read("LogFile");
        if (string.IsNullOrEmpty(currentLogInfo))
        {
          currentLogInfo = Constant.InitLogFile;
        }
        string newLogInfo = currentLogInfo.Replace(lastUserName, userName);
        SetLogFile(currentLogInfo, newLogInfo);
        helper.Save("LogFile", newLogInfo);
        helper.Save("LastUser", userName);
      }
    }

    public static string UrlEncode(string s)
    {
      return HttpUtility.UrlEncode(s);
    }

    /// <summary>
    /// Checks if the string is the equivalent of a date.
    /// </summary>
    /// <param name="date">string as a date.</param>
    /// <returns>Returns true if the string is a date.</returns>
    public static bool IsDate(string date)
    {
      try
      {
        // Parsing uses the current culture; null throws inside the try and so returns false.
        System.DateTime.Parse(date);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Checks if the string is a number.
    /// </summary>
    /// <param name="number">string as a number.</param>
    /// <returns>Returns true if the string is a number.</returns>
    public static bool IsNumeric(string number)
    {
      try
      {
        // Only whole numbers in Int32 range pass: "1.5" and "3000000000" both give false, and null
        // gives false through the catch.
        int.Parse(number);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// Extract the url without query string
    /// </summary>
    /// <param name="url">Url</param>
    /// <returns></returns>
    public static string TrimUrl(string url)
    {
      int indexOfQueryStringStart = url.IndexOf('?');
      string strUrl;
      // The test is greater than zero, not -1: "page.aspx?id=1" gives "page.aspx", but "?id=1" is
      // returned unchanged.
      if (indexOfQueryStringStart > 0)
      {
        strUrl = url.Substring(0, indexOfQueryStringStart);
      }
      else
      {
        strUrl = url;
      }

      return strUrl;
    }

    /// <summary>
    /// Append Request Type In URL
    /// </summary>
    /// <param name="requestType">Request Type</param>
    /// <param name="url">Url</param>
    /// <returns></returns>
    public static string AppendRequestTypeInURL(string requestType, string url)
    {
      // "list.aspx" becomes "list.aspx?RequestType=X", and "list.aspx?a=1" becomes
      // "list.aspx?a=1&RequestType=X"; requestType is appended as given.
      if (url.IndexOf("?") > 0)
      {
        url += "&";
      }
      else
      {
        url += "?";
      }
      url += "RequestType=" + requestType;
      return url;
    }

    public static string GetConfigSection(string name)
    {
      string xmlstring = null;
      RegistryHelper registryHelper = new RegistryHelper();
      // The registry copy wins whenever it is non-empty, whatever section name is requested; only
      // one section is cached, under ConfigXml.
      xmlstring = registryHelper.Read("ConfigXml");

      if (string.IsNullOrEmpty(xmlstring))
      {
        // On first use the section is read from the extension's .config beside the application
        // base and cached. Later edits to that file are not seen until SetConfigSection overwrites
        // the cache.
        xmlstring = GetRawXml(ConfigurationManager.OpenExeConfiguration(GetAppPath() + "Norroro MS Outlook Extension.dll"), name);
        registryHelper.Save("ConfigXml", xmlstring);
      }

      return xmlstring;
    }

    public static string GetLogFile()
    {
      RegistryHelper registryHelper = new RegistryHelper();
      return registryHelper.Read("LogFile");
    }

    public static void SetConfigSection(string xml)
    {
      RegistryHelper registryHelper = new RegistryHelper();
      registryHelper.Save("ConfigXml", xml);
    }

    public static void SetLogFile(string lastFile, string newFile)
    {
      // A plain text replace over the raw log4net XML changes every occurrence of lastFile, and
      // config.Save writes the file back.
      Configuration config = ConfigurationManager.OpenExeConfiguration(GetAppPath() + "Norroro MS Outlook Extension.dll");
      string rawXml = GetRawXml(config, "log4net");
      config.Sections["log4net"].SectionInformation.SetRawXml(rawXml.Replace(lastFile, newFile));
      config.Save();
    }

    /// <summary>
    /// Mono keeps no raw XML for a section it does not deserialize itself, so the section is then
    /// read from the config file.
    /// </summary>
    public static string GetRawXml(Configuration config, string name)
    {
      string xml = config.Sections[name].SectionInformation.GetRawXml();
      if (xml == null)
      {
        System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
        doc.Load(config.FilePath);
        // Takes the first child element of the root with this name; its OuterXml includes the
        // element tag itself.
        xml = doc.DocumentElement[name].OuterXml;
      }
      return xml;
    }

    public static string GetAppPath()
    {
      string appPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

      // Guarantees a trailing separator for the file name that callers append, e.g. "C:\App"
      // becomes "C:\App/".
      if (!appPath.EndsWith("\\") && !appPath.EndsWith("/"))
      {
        appPath += "/";
      }
      return appPath;
    }

    /// <summary>
    /// Gets the end date to use for upload recurring events to Norroro.
    /// </summary>
    public static System.DateTime GetRecurringEndDate(System.DateTime startDate)
    {
      string dateUnit = WELLERIOManager.ConfigInfo.GetAttribute("CalRecurringItemUploadUnit");
      string dateInterval = WELLERIOManager.ConfigInfo.GetAttribute("CalRecurringItemUploadInterval");
      System.DateTime endDate = System.DateTime.Now;

      try
      {
        // An interval that cannot be parsed jumps to the catch, which uses the same one-month
        // default as an unknown unit.
        int interval = int.Parse(dateInterval);

        switch (dateUnit)
        {
          // Unit codes are 0 for days, 1 for weeks and 2 for months, e.g. an interval of 3 with
          // unit "1" adds 21 days.
          case "0":
            endDate = startDate.AddDays(interval);
            break;
          case "1":
            endDate = startDate.AddDays(interval * 7);
            break;
          case "2":
            endDate = startDate.AddMonths(interval);
            break;
          default:
            endDate = startDate.AddMonths(1);
            break;
        }
      }
      catch (Exception ex)
      {
        endDate = startDate.AddMonths(1);
      }

      return endDate;
    }

    public static System.DateTime GetCalendarImportEndDate(System.DateTime startDate)
    {
      int calRefreshForw = Int32.Parse(WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshForw"));
      System.DateTime endDate = System.DateTime.Now;

      // Codes 4, 5 and 6 mean two months, six months and one year. Any other code gives (code + 1)
      // weeks, e.g. 0 gives 7 days and 2 gives 21 days. A missing or non-numeric attribute makes
      // Int32.Parse throw to the caller.
      switch (calRefreshForw)
      {
        case 4:
          endDate = startDate.AddMonths(2);
          break;
        case 5:
          endDate = startDate.AddMonths(6);
          break;
        case 6:
          endDate = startDate.AddYears(1);
          break;
        default:
          endDate = startDate.AddDays(7 + (calRefreshForw * 7));
          break;
      }
      return endDate;
    }

    public static System.DateTime GetCalendarImportStartDate(System.DateTime startDate)
    {
      int calRefreshBack = int.Parse(WELLERIOManager.ConfigInfo.GetAttribute("CalRefreshBack"));
      // Goes back CalRefreshBack whole weeks, e.g. 3 gives 21 days before startDate.
      return startDate.AddDays(-1 * calRefreshBack * 7);
    }

    public static void ShowMessage(string message, IconType iconType)
    {
      // Icon types other than these three show no box at all.
      if (iconType == IconType.Icon_Error)
      {
        MessageBox.Show(message, Constant.WellerioMsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      else if (iconType == IconType.Icon_Info)
      {
        MessageBox.Show(message, Constant.WellerioMsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      else if (iconType == IconType.Icon_Warning)
      {
        MessageBox.Show(message, Constant.WellerioMsgTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    public static void ShowMessage(string message, IconType iconType, string caption)
    {
      if (iconType == IconType.Icon_Error)
      {
        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      else if (iconType == IconType.Icon_Info)
      {
        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      else if (iconType == IconType.Icon_Warning)
      {
        MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    public static DialogResult ShowQuestion(string message, ButtonType buttonType)
    {
      if (buttonType == ButtonType.Button_Ok_Cancel)
      {
        return MessageBox.Show(message, Constant.WellerioMsgTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
      }

      if (buttonType == ButtonType.Button_Yes_No)
      {
        return MessageBox.Show(message, Constant.WellerioMsgTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      }

      // Other button types show nothing and return DialogResult.None.
      return DialogResult.None;
    }

    public static void SetNextApptImportDate()
    {
      string lastImportDate = WELLERIOManager.ConfigInfo.GetAttribute("CalLastImportDate");
      DateTime dtlastImportDate;

      if (!IsDate(lastImportDate))
      {
        // Parsing the long time string gives today's date at the current time, without
        // milliseconds.
        dtlastImportDate = DateTime.Parse(DateTime.Now.ToLongTimeString());
      }
      else
      {
        dtlastImportDate = DateTime.Parse(lastImportDate);
      }

      string importInterval = WELLERIOManager.ConfigInfo.GetAttribute("CalUpdateInterval");

      string importUnit = WELLERIOManager.ConfigInfo.GetAttribute("CalUpdateUnit");

      // Unit codes are 0 for minutes, 1 for hours, 2 for days and 3 for weeks. Each case adds the
      // interval to the last import date and sets TimerInterval in milliseconds from the same
      // interval, e.g. unit "2" with "2" adds two days and sets 2 × 24 × HourToSecond ×
      // SecondToMillisecond.
      switch (importUnit)
      {
        case "0":
          {
            WELLERIOManager.DateNextApptImportDate = dtlastImportDate.AddMinutes(double.Parse(importInterval));
            WELLERIOManager.TimerInterval = double.Parse(importInterval) * Constant.MinuteToSecond * Constant.SecondToMillisecond;
            break;
          }
        case "1":
          {
            WELLERIOManager.DateNextApptImportDate = dtlastImportDate.AddHours(double.Parse(importInterval));
            WELLERIOManager.TimerInterval = double.Parse(importInterval) * Constant.HourToSecond * Constant.SecondToMillisecond;
            break;
          }
        case "2":
          {
            WELLERIOManager.DateNextApptImportDate = dtlastImportDate.AddDays(double.Parse(importInterval));
            WELLERIOManager.TimerInterval = double.Parse(importInterval) * 24 * Constant.HourToSecond * Constant.SecondToMillisecond;
            break;
          }
        case "3":
          {
            WELLERIOManager.DateNextApptImportDate = dtlastImportDate.AddDays(double.Parse(importInterval) * 7);
            WELLERIOManager.TimerInterval = double.Parse(importInterval) * 24 * 7 * Constant.HourToSecond * Constant.SecondToMillisecond;
            break;
          }
        default:
          {
            // An unknown unit schedules the next import one day later and leaves TimerInterval as
            // it was.
            WELLERIOManager.DateNextApptImportDate = dtlastImportDate.AddDays(1);

            break;
          }
      }
    }

    public static string GetDirectory(string folder)
    {
      string dir = Path.GetTempPath();

      if (!System.IO.Directory.Exists(dir))
      {
        System.IO.Directory.CreateDirectory(dir);
      }

      // The result has no trailing separator; CreateDirectory also creates the intermediate
      // folder.
      dir = dir + "Norroro\\" + folder;

      if (!System.IO.Directory.Exists(dir))
      {
        System.IO.Directory.CreateDirectory(dir);
      }

      return dir;
    }

    public static string GetExtension(string fileName)
    {
      string extension = string.Empty;

      if (string.IsNullOrEmpty(fileName))
      {
        return extension;
      }

      extension = Path.GetExtension(fileName);

      if (string.IsNullOrEmpty(extension))
      {
        extension = string.Empty;
      }
      else
      {
        // Drops the leading dot, so "report.PDF" gives "PDF"; case is kept.
        extension = extension.Substring(1);
      }

      return extension;
    }

    public static bool IsValidExtension(string extension, string[] validExtensions)
    {
      bool valid = false;

      if ((string.IsNullOrEmpty(extension)) || (validExtensions == null))
      {
        valid = false;
      }
      else
      {
        // The comparison ignores case and expects extensions without the dot, as GetExtension
        // returns them.
        string myExtension = extension.ToLower();

        foreach (string item in validExtensions)
        {
          if (item.ToLower() == myExtension)
          {
            valid = true;
            break;
          }
        }
      }

      return valid;
    }

    public static void DeleteFolderAndFiles(string folderPath)
    {
      if (System.IO.Directory.Exists(folderPath))
      {
        // Only files directly in the folder are removed; Directory.Delete is not recursive and
        // throws if any subfolder remains.
        foreach (string file in System.IO.Directory.GetFiles(folderPath))
        {
          File.Delete(file);
        }

        System.IO.Directory.Delete(folderPath);
      }
    }

    public static void ZipFile(string targetFile, List<string> sourceFiles)
    {
      System.IO.FileStream fileWrite = null;
      System.IO.FileStream fileRead = null;
      ZipOutputStream stream = null;

      try
      {
        fileWrite = File.Create(targetFile);

        stream = new ZipOutputStream(fileWrite);

        // Level 9 is the strongest compression.
        stream.SetLevel(9);

        byte[] buffer = new byte[4096];

        foreach (var item in sourceFiles)
        {
          string fileName = Path.GetFileName(item);

          // Each entry name is the Base64 of the UTF-8 file name, with the directory dropped;
          // GetZipEntry reverses this, so names must stay in that form.
          fileName = Convert.ToBase64String(new UTF8Encoding().GetBytes(fileName));

          var entry = new ZipEntry(fileName);
          entry.DateTime = System.DateTime.Now;

          stream.PutNextEntry(entry);

          fileRead = File.OpenRead(item);

          int sourceBytes;

          // Copies in 4096-byte chunks until Read returns 0.
          do
          {
            sourceBytes = fileRead.Read(buffer, 0, buffer.Length);
            if (sourceBytes == 0)
            {
              break;
            }
            stream.Write(buffer, 0, sourceBytes);
          }
          while (sourceBytes > 0);

          fileRead.Close();

          // Cleared so that the finally block does not close it a second time.
          fileRead = null;
        }
      }
      finally
      {
        if (fileRead != null)
        {
          fileRead.Close();
        }

        if (stream != null)
        {
          // Finish completes the archive before the zip stream and then the file are closed.
          stream.Finish();
          stream.Close();
        }

        if (fileWrite != null)
        {
          fileWrite.Close();
        }
      }
    }

    public static List<Attachment> GetZipEntry(string zippedFile)
    {
      List<Attachment> attachments = new List<Attachment>();

      // A missing file gives an empty list, not an exception.
      if (!File.Exists(zippedFile))
      {
        return attachments;
      }

      using (ZipFile zipFile = new ZipFile(zippedFile))
      {
        string fileName = string.Empty;
        UTF8Encoding utf8 = new UTF8Encoding();

        foreach (ZipEntry entry in zipFile)
        {
          // Decodes the Base64 name that ZipFile wrote; an entry whose name is not Base64 throws
          // FormatException.
          fileName = utf8.GetString(Convert.FromBase64String(entry.Name));
          // The third argument tells whether the compressed size is below
          // Constant.MaxSingleFileSize.
          attachments.Add(new Attachment(fileName, entry.Size, entry.CompressedSize < Constant.MaxSingleFileSize, entry.CompressedSize));
        }
      }

      return attachments;
    }

    /// <summary>
    /// Converts a List of strings to a string of comma separated values.
    /// </summary>
    /// <param name="stringList">A List of strings.</param>
    /// <returns>One string of comma separated data.</returns>
    public static string ListValueToString(List<string> stringList)
    {
      // Sorts the caller's list in place before duplicates are removed, e.g. ["b","a","b"] gives
      // "a,b"; an empty list gives an empty string.
      stringList.Sort();
      IEnumerable<String> enumStringList = stringList.Distinct();

      string strResult = string.Empty;

      for (int i = 0; i < enumStringList.Count(); i++)
      {
        strResult += enumStringList.ElementAt(i).ToString();
        strResult += i == enumStringList.Count() - 1 ? string.Empty : ",";
      }

      return strResult;
    }
  }
}
