/*
 * Forwards each access-data operation to one static storage provider. SetupStorageInterface
 * creates that provider as a JSON file in the data directory, and it must run before any other
 * call here. The nested StoredAuthDataObj is the record kept for each application name.
 */
using System;
using System.Collections.Generic;

namespace syroTra
{
    /// <summary>
    /// Access data that an application received when the user allowed it always; the application
    /// opens later sessions with it and no dialog.
    /// </summary>
    public class StoredAuthDataManager
    {
        public const string AUTH_DATA_FILE = "authdata.json";

        private static IStoredAuthDataStorageProvider __storageProvider;

        public class StoredAuthDataObj
        {
            public string ApplicationName { get; set; }
            public string AuthData { get; set; }
            public DateTime Created { get; set; }
            public DateTime LastAuth { get; set; }

            public static void SetupStorageInterface()
            {
                // The data directory and file name are joined by plain concatenation, so the
                // directory string must end with a path separator for the file to land inside it.
                __storageProvider = new JsonFileStoredAuthDataStorageProvider(ParameterManager.GetLanlalixDataDir() + AUTH_DATA_FILE);
            }
        }

        public static StoredAuthDataObj GetByAppName(string appName)
        {
            return __storageProvider.GetByAppName(appName);
        }

        public static void UpdateTimeStamp(StoredAuthDataObj storedAuthDataObj)
        {
            __storageProvider.UpdateTimeStamp(storedAuthDataObj);
        }

        public static void Store(StoredAuthDataObj storedAuthDataObj)
        {
            __storageProvider.Store(storedAuthDataObj);
        }

        public static void Delete(StoredAuthDataObj storedAuthDataObj)
        {
            __storageProvider.Delete(storedAuthDataObj);
        }

        public static List<StoredAuthDataObj> ListAuthData()
        {
            return __storageProvider.ListAuthData();
        }

        public static int ClearAllAuthDataSets()
        {
            return __storageProvider.ClearAllAuthDataSets();
        }
    }
}
