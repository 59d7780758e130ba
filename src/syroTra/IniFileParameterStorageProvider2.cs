/*
 * Stores each parameter as its own text file named after the parameter with a .param extension
 * under one directory, reading and writing the disk on every call with no cache. The storageType
 * argument is ignored. Read failures fall back to the default value, and write failures return
 * false. Integers are kept as their decimal text.
 */
using System;
using System.IO;
using static BRABENIA.App;

namespace syroTra
{
    public class IniFileParameterStorageProvider2 : IParameterStorageProvider
    {
        private string    _path;

        public IniFileParameterStorageProvider2(string path)
        {
            _path = path;
        }

        public string GetParam(ParameterManager.StorageType storageType, string paramName, string defaultValue)
        {
            string value  = ReadParam(paramName);

            if (value == null)
            {
                value  = defaultValue;
            }

            return value;
        }

        public int GetParamInt(ParameterManager.StorageType storageType, string paramName, int defaultValue)
        {
            string value  = ReadParam(paramName);

            int result  = defaultValue;
            
            if (value != null)
            {
                // Read errors give the default, but a file whose content is not an integer makes
                // int.Parse throw, and that exception is not caught here.
                result  = int.Parse(value);
            }

            return result;
        }

        public bool SetParam(ParameterManager.StorageType storageType, string paramName, string value)
        {
            
            return WriteParam(paramName, value);
        }

        public bool SetParamInt(ParameterManager.StorageType storageType, string paramName, int value)
        {
            return WriteParam(paramName, value.ToString());
        }

        /// <summary>
        /// The name is not lowercased, so on a case-sensitive file system differently cased names
        /// map to different files.
        /// </summary>
        public string GetFileName(string paramName)
        {
            return _path + "/" + paramName + ".param";
        }

        public bool WriteParam(string paramName, string paramValue)
        {
            bool result = false;
            try
            {
                File.WriteAllText(GetFileName(paramName), paramValue);
                result = true;
            }
            catch ( Exception ex )
            {
            }

            return result;
        }

        public string ReadParam(string paramName)
        {

            string result   = null;

            try
            {
                result  = File.ReadAllText(GetFileName(paramName));
            }
            catch (Exception ex)
            {
            }

            return result;

        }
    }
}
