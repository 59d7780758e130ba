/*
 * Storage contract for StoredAuthDataObj records, fetched by app name, with store, delete,
 * timestamp refresh, list-all, and a clear-all that returns an int.
 */
using System.Collections.Generic;

namespace syroTra
{
    public interface IStoredAuthDataStorageProvider
    {
        StoredAuthDataManager.StoredAuthDataObj GetByAppName(string appName);

        void UpdateTimeStamp(StoredAuthDataManager.StoredAuthDataObj storedAuthDataObj);

        void Store(StoredAuthDataManager.StoredAuthDataObj storedAuthDataObj);

        void Delete(StoredAuthDataManager.StoredAuthDataObj storedAuthDataObj);

        List<StoredAuthDataManager.StoredAuthDataObj> ListAuthData();

        int ClearAllAuthDataSets();

    }
}
