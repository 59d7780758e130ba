/*
 * Service endpoint that turns internal state into transfer objects. Session records come from the
 * shared SessionManager instance, and stored authorization records come from
 * StoredAuthDataManager. The configuration comes from the LanlalixDataManager singleton, and raw
 * requests are handed on unchanged to RequestManager.ProcessExec. Several operations ignore their
 * arguments and return a fixed value.
 */
using System.Collections.Generic;
using BRABENIA;
using NetCoreServer;
using System.Net.Sockets;

namespace syroTra
{
    public class LanlalixService : ISyroTra
    {
        public interface ILanlalixServiceCallback
        {
            [OperationContract]
            void OnCallback();
        }

        /// <summary>
        /// Builds a new list with a fresh SyroTraSessionData for each entry in the session
        /// manager's list, in the same order. When no sessions exist, the result is an empty list
        /// rather than null.
        /// </summary>
        public List<SyroTraSessionData> GetActiveSessions()
        {
            SessionManager sm = SessionManager.__sessionManager;
            List<SyroTraSessionData> res = new List<SyroTraSessionData>();
            foreach (SessionManager.SessionObj so in sm._sessionList)
            {
                SyroTraSessionData s = new SyroTraSessionData();
                s.SessionId = so.SessionId;
                s.ApplicationName = so.ApplicationName;
                s.Created = so.Created;
                s.LastAccess = so.LastAccess;
                s.AuthMech = so.AuthMech;
                res.Add(s);
            }
            return res;
        }

        public List<LanlalixStoredAuthData> GetStoredAuthData()
        {
            // Each stored entry is mapped field by field into a new transfer object, so the result
            // has exactly as many items as ListAuthData returned.
            List<StoredAuthDataManager.StoredAuthDataObj> ss = StoredAuthDataManager.ListAuthData();
            List<LanlalixStoredAuthData> res = new List<LanlalixStoredAuthData>();

            foreach (StoredAuthDataManager.StoredAuthDataObj sao in ss)
            {
                res.Add(new LanlalixStoredAuthData()
                {
                    ApplicationName = sao.ApplicationName,
                    AuthData = sao.AuthData,
                    Created = sao.Created,
                    LastAuth = sao.LastAuth
                });
            }

            return res;
        }

        public SyroTraConfigData GetConfig()
        {
            // Returns the object held in the data manager's SyroTraConfigData property, with no
            // conversion.
            return LanlalixDataManager.Instance.SyroTraConfigData;
        }

        public bool SetServerStatus(SyroTraConfigData.EServerStatus serverStatus)
        {
            // Always reports false and changes nothing.
            return false;
        }

        public bool SetSystrayData(SyroTraConfigData.ESystrayStatus systrayData, bool systrayNotification)
        {
            // Always reports true, whatever arguments are passed.
            return true;
        }

        public int ClearStoredAuthData()
        {
            // The result is the integer that StoredAuthDataManager.ClearAllAuthDataSets returns.
            return StoredAuthDataManager.ClearAllAuthDataSets();
        }

        public bool EnableAutostart(bool enableAutoStart)
        {
            return false;
        }

        public bool Show(bool show)
        {
            return true;
        }

        public string SyncTerm()
        {
            return "";
        }

        public string ProcessRequest(string uri, string dataIn)
        {
            // A uri of exactly "exit" makes ProcessExec close the application and return "OK". Any
            // other uri is routed to a provider.
            return RequestManager.ProcessExec(uri, dataIn);
        }
    }
}
