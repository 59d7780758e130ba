/*
 * Keeps access data sets in a list in memory and mirrors that list to a JSON file. The constructor
 * loads the file once, if it exists. After that, reads come from the list, and each change
 * (timestamp, store, delete, clear) edits the list and rewrites the whole file, all under one
 * lock. Entries are matched by application name. Store removes any entry with that name before
 * adding, so after a Store the name appears once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace syroTra
{
    /// <summary>
    /// Keeps all stored access data sets in one JSON file, one set per application, cached in
    /// memory and rewritten in full on every change.
    /// </summary>
    public class JsonFileStoredAuthDataStorageProvider : IStoredAuthDataStorageProvider
    {
        private string _filePath;
        private List<StoredAuthDataManager.StoredAuthDataObj> _authDataList;
        private object _lockObj = new object();

        /// <summary>
        /// A missing file starts an empty list.
        /// </summary>
        public JsonFileStoredAuthDataStorageProvider(string filePath)
        {
            _filePath = filePath;
            _authDataList = new List<StoredAuthDataManager.StoredAuthDataObj>();
            if (File.Exists(_filePath))
            {
                _authDataList = JsonConvert.DeserializeObject<List<StoredAuthDataManager.StoredAuthDataObj>>(File.ReadAllText(_filePath));
            }
        }

        public StoredAuthDataManager.StoredAuthDataObj GetByAppName(string appName)
        {
            lock (_lockObj)
            {
                // Find returns the stored object itself, not a copy, so UpdateTimeStamp can change
                // it in place and then save.
                return _authDataList.Find(a => a.ApplicationName == appName);
            }
        }

        public void UpdateTimeStamp(StoredAuthDataManager.StoredAuthDataObj storedAuthDataObj)
        {
            lock (_lockObj)
            {
                storedAuthDataObj.LastAuth = DateTime.Now;
                WriteFile();
            }
        }

        /// <summary>
        /// Replaces the set of the same application.
        /// </summary>
        public void Store(StoredAuthDataManager.StoredAuthDataObj storedAuthDataObj)
        {
            lock (_lockObj)
            {
                _authDataList.RemoveAll(a => a.ApplicationName == storedAuthDataObj.ApplicationName);
                _authDataList.Add(storedAuthDataObj);
                WriteFile();
            }
        }

        public void Delete(StoredAuthDataManager.StoredAuthDataObj storedAuthDataObj)
        {
            lock (_lockObj)
            {
                _authDataList.RemoveAll(a => a.ApplicationName == storedAuthDataObj.ApplicationName);
                WriteFile();
            }
        }

        public List<StoredAuthDataManager.StoredAuthDataObj> ListAuthData()
        {
            lock (_lockObj)
            {
                // The copy lets callers iterate while other threads change the list; the objects
                // inside it are still shared.
                return new List<StoredAuthDataManager.StoredAuthDataObj>(_authDataList);
            }
        }

        public int ClearAllAuthDataSets()
        {
            lock (_lockObj)
            {
                // The count of sets removed is returned; for example, 3 when three applications
                // had stored data.
                int count = _authDataList.Count;
                _authDataList.Clear();
                WriteFile();
                return count;
            }
        }

        private void WriteFile()
        {
            // The folder is created on every write, so the save succeeds even if the data
            // directory does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            File.WriteAllText(_filePath, JsonConvert.SerializeObject(_authDataList, Formatting.Indented));
        }
    }
}
