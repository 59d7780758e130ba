/*
 * Handles the JSON requests of the provider "ecs.system": VERSION returns the program version,
 * OPEN grants an application a session, and CLOSE ends a session by its SID. Process parses the
 * request, sets status to OK and dispatches on COMMAND. A LanlalixException from any step replaces
 * the whole answer with just its reason as status. OPEN either checks AUTHDATA against
 * StoredAuthDataManager or asks the user through the window. It may store fresh access data, and
 * it then has SessionManager open a session whose id is returned.
 */
using System;
using BRABENIA;
using Newtonsoft.Json.Linq;
using ProviderSystem;

namespace syroTra
{
    /// <summary>
    /// Provider "ecs.system": the version, and the sessions of the applications. Requests are JSON
    /// objects with upper-case keys; each answer carries its EReason as "status".
    /// </summary>
    class ProviderSystem : IProvider
    {
        public const int AUTH_DATA_LEN = 32;

        public string GetProviderName()
        {
            return "ecs.system";
        }

        public string Process(string dataIn)
        {
            dynamic resData = new JObject();
            try
            {
                JObject reqData = JObject.Parse(dataIn);
                resData.status = (int)LanlalixException.EReason.OK;
                // Keys are case-sensitive. A missing COMMAND casts to null and falls to default,
                // which gives UnknownCmd.
                switch ((string)reqData["COMMAND"])
                {
                    case "VERSION":
                        resData.version = ParameterManager.GetLanlalixVersion();
                        break;
                    case "OPEN":
                        Open(reqData, resData);
                        break;
                    case "CLOSE":
                        SessionManager.__sessionManager.CloseSession((string)reqData["SID"]);
                        break;
                    default:
                        throw new LanlalixException(LanlalixException.EReason.UnknownCmd);
                }
            }
            catch (LanlalixException ex)
            {
                // A fresh object drops fields such as version, sid or authdata set before the
                // failure, so an error answer carries only status.
                resData = new JObject();
                resData.status = (int)ex.Reason;
            }
            return resData.ToString();
        }

        /// <summary>
        /// AUTHDATA must match the data stored for the application; without it the user is asked.
        /// Allowing always stores new access data and hands it to the application.
        /// </summary>
        private void Open(JObject reqData, dynamic resData)
        {
            string appName = (string)reqData["APPNAME"];
            string authData = (string)reqData["AUTHDATA"];
            SyroTraSessionData.EAuthMech authMech;

            if (string.IsNullOrEmpty(appName))
            {
                throw new LanlalixException(LanlalixException.EReason.InvData);
            }

            if (!string.IsNullOrEmpty(authData))
            {
                StoredAuthDataManager.StoredAuthDataObj storedAuthData = StoredAuthDataManager.GetByAppName(appName);
                // A missing stored set and a wrong value both give InvAuthData, so the answer
                // doesn't show which of the two occurred.
                if (storedAuthData == null || storedAuthData.AuthData != authData)
                {
                    throw new LanlalixException(LanlalixException.EReason.InvAuthData);
                }
                StoredAuthDataManager.UpdateTimeStamp(storedAuthData);
                authMech = SyroTraSessionData.EAuthMech.AuthPermaGranted;
            }
            else
            {
                // This call blocks the request until the user answers the dialog; true offers the
                // always-allow choice.
                switch (LanlalixDataManager.Instance.LanlalixUI.UiAskForAccess(appName, true))
                {
                    case AskForAccessResult.AccessGratedByUserOnce:
                        authMech = SyroTraSessionData.EAuthMech.AuthUserGranted;
                        break;
                    case AskForAccessResult.AccessGratedByUserPermanent:
                        StoredAuthDataManager.StoredAuthDataObj newAuthData = new StoredAuthDataManager.StoredAuthDataObj()
                        {
                            ApplicationName = appName,
                            AuthData        = new MemBlock(MemBlock.GetRandom(AUTH_DATA_LEN)).StringNoSeperators,
                            Created         = DateTime.Now,
                            LastAuth        = DateTime.Now
                        };
                        StoredAuthDataManager.Store(newAuthData);
                        // Only this case returns authdata. The application must keep it to open
                        // later sessions without the dialog.
                        resData.authdata = newAuthData.AuthData;
                        authMech = SyroTraSessionData.EAuthMech.AuthPermaGranted;
                        break;
                    default:
                        // AccessDeniedByUser and Unknown both end here with AccessDeniedByUser.
                        throw new LanlalixException(LanlalixException.EReason.AccessDeniedByUser);
                }
            }

            // This is reached only after access was granted, and the new session's id is returned
            // as sid.
            resData.sid = SessionManager.__sessionManager.OpenSession(appName, authMech).SessionId;
        }
    }
}
