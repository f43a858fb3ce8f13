/*
 * Sets up log4net once per process and gives each caller a thin wrapper around a per-type log4net
 * logger. The static constructor keeps two registry values, the last Windows user and the log file
 * path, in step with the current user. It then builds the log4net XML config from the registry
 * copy, or from the extension's config file when that copy is empty. ExtendLog writes only when
 * the loaded configuration asks for the extended log level.
 */
using log4net;
using log4net.Config;
using System;
using System.Windows.Forms;
using System.Xml;
using System.Configuration;

namespace EvnoVel
{
    /// <summary>
    /// Logger class,user the log4net component.
    /// </summary>
    public class Logger
    {

        /// <summary>
        /// Runs before the first Logger is built, so every Logger instance shares the log4net setup
        /// made here.
        /// </summary>
        static Logger()
        {
            try
            {
                string windowsUser = SystemInformation.UserName;
                RegistryHelper rh = new RegistryHelper();
                string lastUser = rh.Read("LastUser");
                // The config is rewritten only when the Windows user has changed since the last
                // run, including the first run when LastUser is still empty.
                if (windowsUser != lastUser)
                {
                    SaveLogInfo(windowsUser);
                    if (string.IsNullOrEmpty(lastUser))
                    {
                        // With no earlier user, the placeholder token stands in for the old name,
                        // so the Replace below swaps the placeholder in the initial log file path.
                        lastUser = "Last-Norroro-User";
                    }

                    string logFile = rh.Read("LogFile");
                    if (string.IsNullOrEmpty(logFile))
                    {
                        logFile = Constant.InitLogFile;
                    }

                    // For example, if the stored path contains the old user's name, that name is
                    // replaced by the current user's name. On a first run, the placeholder in
                    // Constant.InitLogFile is replaced instead.
                    rh.Save("LogFile", logFile.Replace(lastUser, windowsUser));

                    rh.Save("LastUser", windowsUser);

                }

                // Reads the copy just saved on a user change, or the copy stored by an earlier
                // run.
                string logInfo = ReadLogInfo();
                XmlDocument logConfigXml = new XmlDocument();
                logConfigXml.LoadXml(logInfo);
                XmlConfigurator.Configure(logConfigXml.DocumentElement);
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user and not rethrown, so loggers can still be
                // created afterwards.
                MessageBox.Show(ex.Message);
            }
        }

        public Logger(Type type)
        {
            logger = LogManager.GetLogger(type);
        }

        /// <summary>
        /// Takes the raw log4net section from the extension's config file, puts the given user name
        /// where the placeholder token stands, and stores the result in the registry under
        /// LogConfig.
        /// </summary>
        public static void SaveLogInfo(string username)
        {
            string configPath = Utils.GetAppPath() + "Norroro MS Outlook Extension.dll";
            var config = ConfigurationManager.OpenExeConfiguration(configPath);
            string logInfo = Utils.GetRawXml(config, "log4net");
            logInfo = logInfo.Replace("Last-Norroro-User",username);
            RegistryHelper rh = new RegistryHelper();
            rh.Save("LogConfig",logInfo);
        }

        private static string ReadLogInfo()
        {
            string currentUser = SystemInformation.UserName;
            RegistryHelper rh = new RegistryHelper();
            string logInfo=rh.Read("LogConfig");
            // An empty registry value falls back to the config file, with the same placeholder
            // swap that SaveLogInfo does.
            if (string.IsNullOrEmpty(logInfo))
            {
                string configPath = Utils.GetAppPath() + "Norroro MS Outlook Extension.dll";
                var config = ConfigurationManager.OpenExeConfiguration(configPath);
                logInfo = Utils.GetRawXml(config, "log4net");
                logInfo = logInfo.Replace("Last-Norroro-User", currentUser);
            }
            return logInfo;
        }

        #region log
        /// <summary>
        /// A log4net logger named after the type passed to the constructor.
        /// </summary>
        private ILog logger;

        /// <summary>
        /// Error log.print the error logs in log file.
        /// </summary>
        /// <param name="ex"></param>
        public void ErrorLog(Exception ex)
        {
            logger.Error("Error encountered,", ex);
        }

        /// <summary>
        /// Common log.print the common logs in log file.
        /// </summary>
        /// <param name="info"></param>
        public void BasicLog(string info)
        {  
            logger.Info(info);
        }

        /// <summary>
        /// Extended log.print the extended logs in log file.
        /// </summary>
        /// <param name="info"></param>
        public void ExtendLog(string info)
        {  
            // Messages are dropped when no configuration is loaded or when LogLevel differs from
            // Constant.LogLevelExtend. BasicLog and ErrorLog have no such check.
            if (WELLERIOManager.ConfigInfo != null)
            {
                string strLogLevel = WELLERIOManager.ConfigInfo.GetAttribute("LogLevel");
                if (!string.IsNullOrEmpty(strLogLevel) && Constant.LogLevelExtend.Equals(strLogLevel))
                {
                    logger.Info(info);
                }
            }
        }

        /// <summary>
        /// Exception log.Show the MessageBox and log it.
        /// </summary>
        /// <param name="ex"></param>
        public void ExceptionLog(Exception ex)
        {
            logger.Error("Error encountered,", ex);
            // Unlike ErrorLog, this also tells the user through a message box after writing to the
            // log.
            Utils.ShowMessage(MessageResource.EncounteredError, IconType.Icon_Error);
        }
        #endregion
    }
}
