using System;
using System.Collections.Generic;
using System.Threading;
using BRABENIA;

namespace syroTra
{
    /// <summary>
    /// The open sessions of the applications. The list is replaced, never changed in place, so a
    /// reader may walk _sessionList while another thread opens or closes a session.
    /// </summary>
    class SessionManager
    {
        public static SessionManager __sessionManager;

        public List<SessionObj> _sessionList = new List<SessionObj>();

        private object  _lockObj = new object();
        private Timer   _timeoutTimer;

        public class SessionObj
        {
            public string SessionId { get; set; }
            public string ApplicationName { get; set; }
            public DateTime Created { get; set; }
            public DateTime LastAccess { get; set; }
            public SyroTraSessionData.EAuthMech AuthMech { get; set; }
        }

        /// <summary>
        /// Checks once a second for sessions idle longer than the session timeout.
        /// </summary>
        public static void CreateSessionManager()
        {
            __sessionManager = new SessionManager();
            __sessionManager._timeoutTimer = new Timer(state => __sessionManager.RemoveTimedOutSessions(), null, 1000, 1000);
        }

        public SessionObj OpenSession(string applicationName, SyroTraSessionData.EAuthMech authMech)
        {
            SessionObj sessionObj = new SessionObj()
            {
                SessionId       = new MemBlock(MemBlock.GetRandom(16)).StringNoSeperators,
                ApplicationName = applicationName,
                Created         = DateTime.Now,
                LastAccess      = DateTime.Now,
                AuthMech        = authMech
            };
            App.Log.Info($"Opening session for {applicationName} ({authMech})");
            UpdateSessionList(list => list.Add(sessionObj));
            return sessionObj;
        }

        /// <summary>
        /// Refreshes the session's last access; an unknown id throws InvalidSid.
        /// </summary>
        public SessionObj GetSession(string sessionId)
        {
            SessionObj sessionObj = _sessionList.Find(s => s.SessionId == sessionId);
            if (sessionObj == null)
            {
                throw new LanlalixException(LanlalixException.EReason.InvalidSid);
            }
            sessionObj.LastAccess = DateTime.Now;
            return sessionObj;
        }

        public void CloseSession(string sessionId)
        {
            SessionObj sessionObj = GetSession(sessionId);
            App.Log.Info($"Closing session of {sessionObj.ApplicationName}");
            UpdateSessionList(list => list.Remove(sessionObj));
        }

        /// <summary>
        /// Runs on the timer's thread, so a failure is only logged.
        /// </summary>
        public void RemoveTimedOutSessions()
        {
            try
            {
                DateTime idleSince = DateTime.Now.AddSeconds(-ParameterManager.GetSessionTimeOut());
                if (_sessionList.Exists(s => s.LastAccess < idleSince))
                {
                    App.Log.Info("Removing timed out sessions");
                    UpdateSessionList(list => list.RemoveAll(s => s.LastAccess < idleSince));
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in SessionManager.RemoveTimedOutSessions(): " + ex.Message);
            }
        }

        /// <summary>
        /// Changes a copy of the list, puts it in place and tells the window the new count.
        /// </summary>
        private void UpdateSessionList(Action<List<SessionObj>> change)
        {
            int count;
            lock (_lockObj)
            {
                List<SessionObj> newList = new List<SessionObj>(_sessionList);
                change(newList);
                _sessionList = newList;
                count = newList.Count;
            }
            LanlalixDataManager.Instance.LanlalixUI.NotifyLanlalixSessionsChanged(count);
        }
    }
}
