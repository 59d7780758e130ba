/*
 * Service contract, using System.ServiceModel attributes, through which a client reads active
 * sessions, stored auth data and config, and clears stored auth data. It also changes the server
 * status, the systray settings, autostart and visibility, and forwards SyncTerm and
 * ProcessRequest, the same signatures as in the dispatcher callback interface.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace syroTra
{
    [ServiceContract]
    public interface ISyroTra
    {

        [OperationContract]
        List<SyroTraSessionData> GetActiveSessions();

        [OperationContract]
        List<LanlalixStoredAuthData> GetStoredAuthData();

        [OperationContract]
        int ClearStoredAuthData();

        [OperationContract]
        SyroTraConfigData GetConfig();

        [OperationContract]
        bool SetServerStatus(SyroTraConfigData.EServerStatus serverStatus);

        [OperationContract]
        bool SetSystrayData(SyroTraConfigData.ESystrayStatus systrayData, bool systrayNotification);

        [OperationContract]
        bool EnableAutostart(bool enableAutoStart);

        [OperationContract]
        bool Show(bool show);

        [OperationContract]
        string SyncTerm();

        [OperationContract]
        string ProcessRequest(string uri, string dataIn);
    }
}
