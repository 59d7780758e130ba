/*
 * Reports one fixed console session instead of querying the system. The active console session id
 * is always 1. GetWtsSessionData fills its record from the process's user and domain, with state
 * "Active" and protocol CONSOLE, whatever id it is given.
 */
using System;

namespace BRABENIA
{
    /// <summary>
    /// Session information of the machine. On macOS there is one console session, id 1, which
    /// belongs to the current user.
    /// </summary>
    public class SysInfo
    {
        public const int CONSOLE_SESSION_ID = 1;

        public class WtsSessionData
        {
            public enum ProtocolType { CONSOLE, ICA, RDP };

            public int          _sessionId;
            public string       _userName;
            public string       _domainName;
            public string       _connectState;
            public ProtocolType _protocolType;
        }

        public static int GetActiveConsoleSessionId()
        {
            return CONSOLE_SESSION_ID;
        }

        public static WtsSessionData GetWtsSessionData(int sessionId)
        {
            // The id is copied into the record unchecked, so an id other than 1 still yields the
            // current user's data.
            return new WtsSessionData()
            {
                _sessionId      = sessionId,
                _userName       = Environment.UserName,
                _domainName     = Environment.UserDomainName,
                _connectState   = "Active",
                _protocolType   = WtsSessionData.ProtocolType.CONSOLE
            };
        }
    }
}
