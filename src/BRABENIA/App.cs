/*
 * Starts the service and routes its logging. Init sets up parameter storage and the instance
 * first. It then builds the file logger and writes a version banner plus one sample line per
 * level. After that it sets up languages, sessions, stored authentication data, TLS certificates,
 * HttpRequestHandler and TidManager, in that order. Text logged through ServiceLogger is split
 * into trimmed lines, each passed to App's static Log methods. Those write to the BrabeniaLogger
 * held in __log, and debug lines also go to the WriteToProtocol delegate when one is set.
 */
using lanlalixDispatcherService;
using syroTra;
using System;

namespace BRABENIA
{
    class ServiceLogger
    {
        /// <summary>
        /// "\r\n" is listed before "\n" and "\r" so a Windows line ending counts as one break, and
        /// RemoveEmptyEntries drops blank lines, so "a\r\n\r\nb" gives ["a", "b"]. A line of only
        /// spaces survives the split and is logged as an empty string after Trim.
        /// </summary>
        public string[] splitLines(string lines)
        {
            return lines.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Each level method forwards every non-empty line separately, so a multi-line message
        /// becomes several log entries at the same level.
        /// </summary>
        public void Debug(string line)
        {
            foreach (string toLog in splitLines(line))
                App.LogDebug(toLog.Trim());
        }

        public void Info(string line)
        {
            foreach (string toLog in splitLines(line))
                App.LogInfo(toLog.Trim());
        }

        public void Success(string line)
        {
            foreach (string toLog in splitLines(line))
                App.LogSuccess(toLog.Trim());
        }

        public void Warning(string line)
        {
            foreach (string toLog in splitLines(line))
                App.LogWarning(toLog.Trim());
        }

        public void Error(string line)
        {
            foreach (string toLog in splitLines(line))
                App.LogError(toLog.Trim());
        }

        public void Fatal(string line)
        {
            foreach (string toLog in splitLines(line))
                App.LogFatal(toLog.Trim());
        }
    }

    class App
    {
        /// <summary>
        /// Only SetupLogger assigns this; until then it is null and every App.Log* method
        /// dereferences it, so SetupLogger must run before anything logs.
        /// </summary>
        public static BrabeniaLogger __log;
        public static BrabeniaLogger LogFile
        {
            get { return __log; }
        }

        public static ServiceLogger Log;
        /// <summary>
        /// Optional extra sink that LogDebug feeds before the file; only debug lines reach it.
        /// </summary>
        public static WriteToProtocolDel WriteToProtocol;

        public static HttpRequestHandler _httpRequestHandler;

        public static void Init()
        {
            // A failure in any step skips all later steps; it is logged, or thrown while there is
            // no log yet.
            try
            {
                // These two steps run before the logger exists, so their exceptions leave Init
                // through the rethrow in the catch block.
                ParameterManager.SetupStorageProvider();
                SetupHelper.SetupInstance();
                
                SetupLogger();
                Log.Info("----------------------------------------------------------------");
                // The version line is written at Fatal level, and the block below writes one
                // sample line at each of the six levels.
                Log.Fatal("lanlalix Version:" + ParameterManager.GetLanlalixVersion());
                Log.Info("Logging:");
                {
                    Log.Fatal(" + Fatal");
                    Log.Error(" + Error");
                    Log.Success(" + Success");
                    Log.Warning(" + Warning");
                    Log.Info(" + Info");
                    Log.Debug(" + Debug");
                }

                LanlalixLanguageManager.Setup();
                SessionManager.CreateSessionManager();

                StoredAuthDataManager.StoredAuthDataObj.SetupStorageInterface();
                lanlalixDispatcherService.HttpsTlsCertificateManager.SetupInstance();

                HttpRequestHandler.Setup();

                lanlalixWtsDispatcher.TidManager.Setup();
            }
            catch (Exception ex)
            {
                if (LogFile == null)
                {
                    throw;
                }
                Log.Fatal("#Error in App.Init: " + ex.Message);
                Log.Fatal(" st: " + ex.StackTrace);
            }
        }

        public static void Exit()
        {
            try
            {
                // Any exception from shutting down the handler is swallowed so Environment.Exit(0)
                // is always reached and the process ends with exit code 0.
                HttpRequestHandler.Exit();
            }
            catch (Exception)
            {

            }

            Environment.Exit(0);
        }


        public static void SetupLogger()
        {
            Log = new ServiceLogger();
            int logLevel = ParameterManager.GetLogLevel(ParameterManager.StorageType.System);
            string logFile = ParameterManager.GetLogFile(ParameterManager.StorageType.System);

            // An empty configured name falls back to lanlalixService.log in the log directory, which
            // is created first. That directory string must end with a path separator because the
            // name is appended directly.
            if (logFile == "")
            {
                string daltavikSctLogDir = ParameterManager.GetDaltavikSctLogDir();
                System.IO.Directory.CreateDirectory(daltavikSctLogDir);
                logFile = daltavikSctLogDir + "lanlalixService.log";
            }
            // int & uint widens both operands to long, so the flag is true exactly when bit 31 of
            // logLevel is set. For example, 0x80000007 read as int -2147483641 gives true and is
            // passed on as uint 0x80000007, high bit included.
            __log = new BrabeniaLogger(logFile, ((logLevel & 0x80000000) > 0), (uint)logLevel);
           __log.Start();
        }

        public delegate void WriteToProtocolDel(string line);

        public static void LogDebug(string line)
        {
            // The delegate is checked for null and called before the file write, so a subscriber
            // sees each debug line first.
            if (WriteToProtocol != null)
                WriteToProtocol(line);

            LogFile.Debug(line);
        }

        public static void LogInfo(string line)
        {
            LogFile.Info(line);
        }

        public static void LogSuccess(string line)
        {
            LogFile.Success(line);
        }

        public static void LogWarning(string line)
        {
            LogFile.Warning(line);
        }

        public static void LogError(string line)
        {
            LogFile.Error(line);
        }

        public static void LogFatal(string line)
        {
            LogFile.Fatal(line);
        }

    }
}
