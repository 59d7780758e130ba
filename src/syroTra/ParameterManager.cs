/*
 * Central access point for the program's settings. Each setting is a named key with a default
 * value, read or written through one shared storage backend that is created lazily, plus an
 * in-memory table for values that last only as long as the process. Every persistent accessor goes
 * through GetParam, GetParamInt, SetParam or SetParamInt. These first call SetupStorageProvider,
 * so an INI-backed provider exists unless another provider was assigned to
 * __parameterStorageProvider earlier. Each setting is tagged with StorageType System or Private,
 * and the provider decides where each kind is kept. Path helpers build per-user data and log
 * directories under the local application data folder.
 */
using System;
using System.Collections.Specialized;

namespace syroTra
{
    public class ParameterManager
    {
        /// <summary>
        /// Fallback returned by GetLanlalixVersion when storage holds no version entry.
        /// </summary>
        public const string LANLALIX_VERSION = "1.7.1.0";

        /// <summary>
        /// The system-information page, which the window's button opens.
        /// </summary>
        public const string URL_SYSINFO = "http://127.0.0.1:8800";

        public const string URL_NEW_TLS_CERT = "https://dp.example/lanlalix/c.dat";

        public const string PWD_TLS_CERT_ZIP_1 = "";
        public const string PWD_TLS_CERT_ZIP_2 = "ZIP_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// Name of the System flag read by GetParamIsSetup; with default 0 a missing entry reads as
        /// not set up.
        /// </summary>
        public const string REG_ENT_ISSETUP = "IsSetup";
        public const int REG_ENT_ISSETUP_DEF = 0;
        public const string REG_ENT_LIC_REMOTE_SESSIONS = "LicRemoteSessions";
        /// <summary>
        /// When nothing is stored, the licence limits default to 100 remote sessions and 10 fast
        /// user switching sessions.
        /// </summary>
        public const int REG_ENT_LIC_REMOTE_SESSIONS_DEF = 100;
        public const string REG_ENT_LIC_FAST_USER_SWITCHING = "LicFastUserSwitching";
        public const int REG_ENT_LIC_FAST_USER_SWITCHING_DEF = 10;

        public const string REG_ENT_TID_MODE = "TidMode";
        public const string REG_ENT_TID = "tid";
        public const string REG_ENT_TID_DEF = "";
        public const string REG_ENT_TID_MODE_DEF = "0000000000000001";


        public const string REG_ENT_VERSION = "Version";
        public const string REG_ENT_VERSION_DEF = "1.7.1.0";
        public const string REG_ENT_CERT_STORE = "CertStore";
        public const string REG_ENT_CERT_STORE_DEF = "";
        public const string REG_ENT_LOG_LEVEL = "LogLevel";
        /// <summary>
        /// Both log-level defaults are 65535, so GetLogLevel returns the same value for System and
        /// Private when nothing is stored.
        /// </summary>
        public const int REG_ENT_LOG_LEVEL_DEF_SYSTEM = 65535;
        public const int REG_ENT_LOG_LEVEL_DEF_PRIVATE = 65535;
        public const string REG_ENT_LOG_FILE = "LogFile";
        public const string REG_ENT_LOG_FILE_DEF = "";

        public const int LANLALIX_TID_TIMEOUT = 120;

        public const string REG_ENT_TLS_CERT_LAST_CHECK_DATETIME = "TlsCertLastCheckDateTime";
        public const string REG_ENT_TLS_CERT_LAST_CHECK_DATETIME_DEF = "";
        public const string REG_ENT_TLS_CERT_LAST_CHECK_STATUS = "TlsCertLastCheckStatus";
        /// <summary>
        /// Value returned by TlsCertLastCheckStatus until a check result has been stored.
        /// </summary>
        public const int REG_ENT_TLS_CERT_LAST_CHECK_STATUS_DEF = -100;
        public const string REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO = "TlsCertLastCheckStatusInfo";
        public const string REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO_DEF = "";
        public const string REG_ENT_TLS_CERT_CHECK_FOR_NEW = "TlsCertCheckForNew";
        public const int REG_ENT_TLS_CERT_CHECK_FOR_NEW_DEF = 3600;
        /// <summary>
        /// Where the update thread downloads the certificate transfer file from.
        /// </summary>
        public const string REG_ENT_TLS_CERT_URL = "TlsCertUrl";
        public const string REG_ENT_TLS_CERT_URL_DEF = "https://downloads.example/cert/c.dat";


        public const int CONNECTION_LOCK_TIMEOUT = 120000; // 2 minutes

        public const string REG_ENT_SYSTRAY_STATUS = "SystrayStatus";
        public const string REG_ENT_SYSTRAY_NOTIFY = "SystrayNotify";

        public const string REG_ENT_SESSION_TIMEOUT = "SessionTimeout";
        public const int REG_ENT_SESSION_TIMEOUT_DEF = 30; //30 sec

        public const string REG_ENT_LANGUAGE_ID = "LangID";
        public const string REG_ENT_LANGUAGE_ID_DEF = "de";

        /// <summary>
        /// Keys and values for the in-memory temp table, used through SetTempParam and GetTempParam
        /// rather than the storage provider.
        /// </summary>
        public const string TEMP_ENT_ID = "ID";
        public const string TEMP_ENT_START_MODE = "StartMode";
        public const string TEMP_VAL_START_MODE_NORMAL = "normal";
        public const string TEMP_VAL_START_MODE_CORONIC = "coronic";

        /// <summary>
        /// Process-wide table shared by SetTempParam and GetTempParam; nothing here reaches the
        /// storage provider, so values are lost when the process ends. The default
        /// NameValueCollection constructor compares keys case-insensitively, so "ID" and "id"
        /// address the same entry.
        /// </summary>
        public static NameValueCollection _tempParameters = new NameValueCollection();

        /// <summary>
        /// Set by SetupStorageProvider to the root directory handed to the INI provider; stays
        /// empty until the first storage access.
        /// </summary>
        public static string __iniData = "";

        /// <summary>
        /// Null until SetupStorageProvider runs or code assigns a provider; whichever instance is
        /// here at first access serves all later reads and writes.
        /// </summary>
        public static IParameterStorageProvider __parameterStorageProvider = null;

        /// <summary>
        /// Creates the INI-backed provider once, rooted at the lanlalix data directory. A provider
        /// assigned beforehand, such as the registry one, is kept as it is.
        /// </summary>
        public static void SetupStorageProvider()
        {
            if (__parameterStorageProvider == null)
            {
                __iniData = GetLanlalixDataDir() ?? "";
                __parameterStorageProvider = new IniFileParameterStorageProvider2(__iniData);
            }
        }
        public static string GetParam( StorageType storageType,  string paramName, string defaultValue)
        {
            // Every persistent read and write first ensures a provider exists, so callers need no
            // separate initialisation call; the default is passed on to the provider, which
            // decides when it applies.
            SetupStorageProvider();
            return __parameterStorageProvider.GetParam(storageType, paramName, defaultValue);
        }
        public static int GetParamInt( StorageType storageType,  string paramName, int defaultValue)
        {
            SetupStorageProvider();
            return __parameterStorageProvider.GetParamInt( storageType, paramName, defaultValue);
        }


        public static bool SetParam( StorageType storageType,  string paramName,  string value)
        {
            SetupStorageProvider();
            // Returns the provider's success flag; the property setters further down discard it.
            return __parameterStorageProvider.SetParam( storageType, paramName, value);
        }
        public static bool SetParamInt( StorageType storageType,  string paramName,  int value)
        {
            SetupStorageProvider();
            return __parameterStorageProvider.SetParamInt( storageType, paramName, value);
        }


        public static bool GetParamIsSetup()
        {
            // Any stored nonzero value counts as set up: a stored 2 returns true, while a missing
            // entry yields the default 0 and false.
            return GetParamInt(StorageType.System, REG_ENT_ISSETUP, REG_ENT_ISSETUP_DEF) != 0;
        }
        public static bool SetParamIsSetup( bool on)
        {
            // Stores the flag as 1 or 0, so a round trip through GetParamIsSetup gives back the
            // same bool.
            return SetParamInt( StorageType.System, REG_ENT_ISSETUP, on ? 1 : 0);
        }
        public static int GetLicRemoteSessionsCount()
        {
            return GetParamInt( StorageType.System, REG_ENT_LIC_REMOTE_SESSIONS, REG_ENT_LIC_REMOTE_SESSIONS_DEF);
        }
        public static int GetLicFastUserSwitchingCount()
        {
            return GetParamInt( StorageType.System, REG_ENT_LIC_FAST_USER_SWITCHING, REG_ENT_LIC_FAST_USER_SWITCHING_DEF);
        }
        public static string GetLanlalixVersion()
        {
            // Falls back to the LANLALIX_VERSION constant when storage holds no version.
            return GetParam(StorageType.System, REG_ENT_VERSION, LANLALIX_VERSION);
        }
        
        public static string GetParamTidMode()
        {
            return GetParam(StorageType.System, REG_ENT_TID_MODE, REG_ENT_TID_MODE_DEF);
        }

        public static string GetTlsCertStore()
        {
            // An empty string is the fallback when no certificate store name is stored.
            return GetParam(StorageType.System, REG_ENT_CERT_STORE, "");
        }
        public static int GetTlsCertCheckForNew()
        {
            return GetParamInt(StorageType.System, REG_ENT_TLS_CERT_CHECK_FOR_NEW, REG_ENT_TLS_CERT_CHECK_FOR_NEW_DEF);
        }

        public static string GetTlsCertUrl()
        {
            return GetParam(StorageType.System, REG_ENT_TLS_CERT_URL, REG_ENT_TLS_CERT_URL_DEF);
        }

        public static string GetLanlalixDataDir()
        {
            // Builds the path from GetDaltavikSctDataDir, which already ends in a separator, and
            // adds "lanlalix" plus a trailing separator.
            return GetDaltavikSctDataDir() + System.IO.Path.DirectorySeparatorChar + "lanlalix" + System.IO.Path.DirectorySeparatorChar;
        }
        public static string GetDaltavikSctLogDir()
        {
            // The log directory is built the same way as the lanlalix directory, under the same
            // data root.
            return GetDaltavikSctDataDir() + System.IO.Path.DirectorySeparatorChar + "log" + System.IO.Path.DirectorySeparatorChar;
        }
        public static string GetDaltavikSctDataDir()
        {
            // Per-user local application data folder, followed by "DALTAVIK SCT" and a trailing
            // separator.
            return System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + System.IO.Path.DirectorySeparatorChar + "DALTAVIK SCT" + System.IO.Path.DirectorySeparatorChar;
        }
        public static string GetApplicationDir()
        {
            // Directory of the running process's main executable, not the current working
            // directory.
            return System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        /// <summary>
        /// This class caches nothing: every get and every set calls the provider directly.
        /// </summary>
        public static string TlsCertLastCheckDateTime
        {
            get { return GetParam(StorageType.System, REG_ENT_TLS_CERT_LAST_CHECK_DATETIME, REG_ENT_TLS_CERT_LAST_CHECK_DATETIME_DEF); }
            set { SetParam(StorageType.System, REG_ENT_TLS_CERT_LAST_CHECK_DATETIME, value); }
        }
        public static int TlsCertLastCheckStatus
        {
            get { return GetParamInt(StorageType.System, REG_ENT_TLS_CERT_LAST_CHECK_STATUS, REG_ENT_TLS_CERT_LAST_CHECK_STATUS_DEF); }
            // The setter drops SetParamInt's result, so a failed write is not reported to the
            // caller.
            set { SetParamInt(StorageType.System, REG_ENT_TLS_CERT_LAST_CHECK_STATUS, value); }
        }
       
        public static string TlsCertLastCheckStatusInfo
        {
            get { return GetParam(StorageType.System, REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO, REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO_DEF); }
            set { SetParam(StorageType.System, REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO, value); }
        }

        public static int GetLogLevel( StorageType storageType)
        {
            int defVal = 0;
            // Picks the default by StorageType; Unknown throws LanlalixException with InvData
            // before any storage access.
            switch(storageType)
            {
                case StorageType.System:
                    defVal = REG_ENT_LOG_LEVEL_DEF_SYSTEM;
                    break;
                case StorageType.Private:
                    defVal = REG_ENT_LOG_LEVEL_DEF_PRIVATE;
                    break;
                default:
                    throw new LanlalixException(LanlalixException.EReason.InvData);
            }
            return GetParamInt(storageType, REG_ENT_LOG_LEVEL, defVal);
        }

        public static string GetLogFile(StorageType storageType)
        {
            // Uses the same key for both storage types; the provider decides which place is read.
            return GetParam(storageType, REG_ENT_LOG_FILE, REG_ENT_LOG_FILE_DEF);
        }


        public static void SetTempParam( string paramName,  string value)
        {
            // Assigning through the indexer replaces any earlier value stored under the same name.
            _tempParameters[paramName] = value;
        }
        public static string GetTempParam( string paramName)
        {
            // Returns null when the name was never set, because the NameValueCollection indexer
            // yields null for missing keys.
            return _tempParameters[paramName];
        }

        public static int GetSessionTimeOut()
        {
            // Session timeout, language and TID are read from Private storage, unlike the
            // System-scoped licence, version and certificate settings.
            return GetParamInt( StorageType.Private, REG_ENT_SESSION_TIMEOUT, REG_ENT_SESSION_TIMEOUT_DEF);
        }
        public static string GetLanguageID()
        {
            return GetParam(StorageType.Private, REG_ENT_LANGUAGE_ID, REG_ENT_LANGUAGE_ID_DEF);
        }
        public static bool SetLanguageID( string langID)
        {
            return SetParam( StorageType.Private, REG_ENT_LANGUAGE_ID, langID);
        }

        public static string TID
        {
            // TID is Private-scoped, and an empty string comes back when none is stored.
            get { return GetParam(StorageType.Private, REG_ENT_TID, REG_ENT_TID_DEF); }
            set { SetParam(StorageType.Private, REG_ENT_TID, value); }
        }

        /// <summary>
        /// The registry provider maps Private to the current-user hive and every other value,
        /// Unknown included, to the local-machine hive; GetLogLevel rejects Unknown outright.
        /// </summary>
        public enum StorageType
        {
            System,
            Private,
            Unknown
        };
    }

}
