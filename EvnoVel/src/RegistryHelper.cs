/*
 * Stores and reads per-user settings under one subkey of HKEY_CURRENT_USER. Each value is
 * encrypted with Crypto before it is written and decrypted after it is read. ConfigInfo and
 * UserInfo objects are turned into XML by XmlDomHelper and saved as single values; reading them
 * back parses that XML and keeps the last matching node. Two static helpers read the iexplore.exe
 * launch command and its major version from machine-wide keys.
 */
using System;
using System.Windows.Forms;
using EvnoVel.Properties;
using Microsoft.Win32;
// ReSharper disable once CheckNamespace

namespace EvnoVel
{
  public class RegistryHelper
  {
    private const string RegistrySubKey = @"Software\Norroro\MSOutlookExtension";
    private const string RegistryUserInfo = "UserInfo";
    private const string RegistryConfigInfo = "ConfigInfo";
    /// <summary>
    /// Reassigned on every ReadConfigInfo or ReadUserInfo call; the save methods call toXml on
    /// whichever instance was built last.
    /// </summary>
    private XmlDomHelper helper = new XmlDomHelper();

    public RegistryHelper()
    {
      BaseRegistryKey = Registry.CurrentUser;
      SubKey = RegistrySubKey;
    }

    public RegistryKey BaseRegistryKey { get; private set; }

    public string SubKey { get; private set; }

    public static string ReadIECommand()
    {
      string command = Registry.ClassesRoot.OpenSubKey(@"Applications\iexplore.exe\shell\open\command").GetValue(string.Empty).ToString();
      // The search for ".exe" ignores case and stops at the first match; index + 4 keeps those
      // four characters and drops any arguments that follow.
      int index = command.ToLower().IndexOf(".exe");
      string extractedCommand = command.Substring(0, index + 4);
      // exceptional treatment to remove the redundant start "\"" like : "\"C:\Program Files (x86)\Internet Explorer\iexplore.exe\" -Embedding"
      if (extractedCommand.StartsWith("\""))
      {
        extractedCommand = extractedCommand.Substring(1);
      }
      return extractedCommand;
    }

    public static string ReadIEVersion()
    {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer"))
      {
        // Keeps only the text before the first dot, e.g. a svcVersion of "11.0.9600" gives "11".
        return key.GetValue("svcVersion").ToString().Split('.')[0];
      }
    }

    public void Save(string key, string value)
    {
      using (RegistryKey myKey = BaseRegistryKey.CreateSubKey(SubKey))
      {
        string encrptValue = Crypto.EncryptText(value);
        // Value names are upper-cased here and in Read, so "LogFile" and "LOGFILE" name the same
        // value.
        myKey.SetValue(key.ToUpper(), encrptValue);
      }
    }

    public string Read(string key)
    {
      using (RegistryKey myKey = BaseRegistryKey.OpenSubKey(SubKey))
      {
        // The subkey is missing until the first Save creates it; a missing value also gives null
        // rather than an exception.
        if (myKey == null) return null;
        string value = (string) myKey.GetValue(key.ToUpper());
        return value != null ? Crypto.DecryptText(value) : null;
      }
    }

    public bool SaveConfigInfo(ConfigInfo configInfo)
    {
      try
      {
        string xmlContent = helper.toXml(configInfo);
        Save(RegistryConfigInfo, xmlContent);
        return true;
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
        return false;
      }
    }

    public bool SaveUserInfo(UserInfo userInfo)
    {
      try
      {
        var xmlContent = helper.toXml(userInfo);
        Save(RegistryUserInfo, xmlContent);
        return true;
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
        return false;
      }
    }

    public ConfigInfo ReadConfigInfo()
    {
      try
      {
        ConfigInfo configInfo = new ConfigInfo();

        string xmlcontent = Read(RegistryConfigInfo);

        helper = new XmlDomHelper(xmlcontent);

        // If the XML holds several ConfigInfo nodes the last one wins; if it holds none, the empty
        // ConfigInfo created above is returned. Any exception, including one from parsing, gives
        // null instead.
        foreach (ConfigInfo item in helper.ReadAll<ConfigInfo>())
        {
          configInfo = item;
        }

        return configInfo;
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
        return null;
      }
    }

    public UserInfo ReadUserInfo()
    {
      try
      {
        UserInfo userInfo = new UserInfo();

        string xmlstr = Read(RegistryUserInfo);

        helper = new XmlDomHelper(xmlstr);

        // Same rule as ReadConfigInfo: the last UserInfo node wins, no node leaves an empty
        // UserInfo, and a failure returns null.
        foreach (UserInfo item in helper.ReadAll<UserInfo>())
        {
          userInfo = item;
        }

        return userInfo;
      }
      catch (Exception e)
      {
        Console.WriteLine(e);
        return null;
      }
    }
  }
}
