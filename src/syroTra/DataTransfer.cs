/*
 * Plain data classes that the service hands to its clients: a configuration snapshot, one record
 * per active session, and one record per stored authorization entry. Each class only holds values,
 * and the service fills new instances from its internal manager objects. The nested enums give the
 * allowed values for server status, tray mode, server mode and authentication mechanism.
 */
using System;
using System.Runtime.Serialization;

namespace syroTra
{
    [DataContract]
    public class SyroTraConfigData
    {
        public enum EServerStatus { NotConnected, Connected, ErrConnecting, Exit, Coronic, Unknown };
        public enum ESystrayStatus { NoSystray, SystrayActive, SystrayAlways, Unknown };
        public enum EServerMode { Local, Wts, Unknown };
        public string Version
        {
            get;
            set;
        }
        public EServerStatus ServerStatus
        {
            get;
            set;
        }
        public ESystrayStatus SystrayStatus
        {
            get;
            set;
        }
        public bool SystrayNotification
        {
            get;
            set;
        }
        /// <summary>
        /// The getter always returns 300, and the setter discards any value assigned to it.
        /// </summary>
        public int SessionTimeout
        {
            get
            {
                return 300;
            }
            set
            {
            }
        }
        /// <summary>
        /// The getter reports the file location of the currently executing assembly. Assigning a
        /// value has no effect.
        /// </summary>
        public string ExePath
        {
            get
            {
                return System.Reflection.Assembly.GetExecutingAssembly().Location;
            }
            set
            {                
            }
        }
        public string Tid
        {
            get;
            set;
        }
        public EServerMode ServerMode
        {
            get;
            set;
        }
    }

    [DataContract]
    public class SyroTraSessionData
    {
        /// <summary>
        /// The values are copied one-to-one from the session manager's objects in
        /// GetActiveSessions.
        /// </summary>
        public enum EAuthMech
        {
            AuthUserGranted,
            AuthPermaGranted,
            AuthPki,
			AuthNone
        };
        public string ApplicationName
        {
            get;
            set;
        }
        public string SessionId
        {
            get;
            set;
        }
        public DateTime Created
        {
            get;
            set;
        }
        public DateTime LastAccess
        {
            get;
            set;
        }
        public EAuthMech AuthMech
        {
            get;
            set;
        }
    }

    /// <summary>
    /// GetStoredAuthData fills one instance from each entry that StoredAuthDataManager.ListAuthData
    /// returns.
    /// </summary>
    [DataContract]
    public class LanlalixStoredAuthData
    {
        public string ApplicationName
        {
            get;
            set;
        }
        public string AuthData
        {
            get;
            set;
        }
        public DateTime Created
        {
            get;
            set;
        }
        public DateTime LastAuth
        {
            get;
            set;
        }
    }
}
