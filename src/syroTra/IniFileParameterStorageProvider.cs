/*
 * Stores parameters in a single key=value text file, cached in a dictionary keyed by lowercased
 * name. The constructor loads the file. Getters read only the cache. Setters reload first if the
 * last load failed, update the cache, then rewrite the whole file from it. Strings are written
 * quoted and numbers bare, so the type survives a round trip. Comments and section headers in the
 * file are dropped on the first write. The storageType argument is ignored throughout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using static BRABENIA.App;

namespace syroTra
{
    public class IniFileParameterStorageProvider : IParameterStorageProvider
    {
        /// <summary>
        /// Only "\n" is written; reading strips "\r", so CRLF files still load.
        /// </summary>
        const string LINE_SEPARATOR     = "\n";

        const string KEY_VALUE_SEPARATOR = "=";

        private string  _filePath; 
        private bool    _iniFileLoaded;

        /// <summary>
        /// A null _strValue marks an entry as numeric; this is how WriteIniFile chooses quoted or
        /// bare output.
        /// </summary>
        private Dictionary<string, ValueObj>  _valueDict = new Dictionary<string, ValueObj>();

        public IniFileParameterStorageProvider( string filePath)
        {
            _filePath = filePath;

            ReadIniFile();
        }

        /// <summary>
        /// For a numeric entry this returns null, not the number as text. For example, a stored 5
        /// makes GetParam return null and ignores defaultValue.
        /// </summary>
        public string GetParam(ParameterManager.StorageType storageType, string paramName, string defaultValue)
        {
            paramName   = paramName.ToLower();
            if (!_valueDict.ContainsKey(paramName))
            {
                return defaultValue;
            }

            return _valueDict[paramName]._strValue;
        }

        /// <summary>
        /// For a string entry this returns 0, because _numValue keeps its default.
        /// </summary>
        public int GetParamInt(ParameterManager.StorageType storageType, string paramName, int defaultValue)
        {
            paramName = paramName.ToLower();
            if( !_valueDict.ContainsKey (paramName))
            {
                return defaultValue;
            }

            return _valueDict[paramName]._numValue;
        }

        /// <summary>
        /// The cache keeps the new value even when WriteIniFile fails and this returns false.
        /// </summary>
        public bool SetParam(ParameterManager.StorageType storageType, string paramName, string value)
        {
            CheckLoaded();

            paramName   = paramName.ToLower();
            _valueDict[paramName]   = new ValueObj(value);

            return WriteIniFile();
        }

        public bool SetParamInt(ParameterManager.StorageType storageType, string paramName, int value)
        {
            CheckLoaded();

            paramName   = paramName.ToLower();
            _valueDict[paramName]   = new ValueObj(value);

            return WriteIniFile();
        }

        /// <summary>
        /// This retries a failed load, for example one where the file was missing at construction.
        /// </summary>
        public void CheckLoaded()
        {
            if( !_iniFileLoaded ) {
                ReadIniFile();
            }
        }

        /// <summary>
        /// Quoted values become strings, anything else must parse as int; a line with a bad number
        /// is logged and skipped.
        /// </summary>
        public void ReadIniFile()
        {
            // If the read itself fails, the cache is left as it was and the loaded flag is
            // cleared, so the next setter retries.
            try
            {
                var lines = File.ReadAllText(_filePath).Replace("\r","").Split(new string[] { LINE_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries );
                _valueDict.Clear();

                foreach (string readLine in lines)
                {
                    string          workLine    = readLine.Trim();
                    // Section headers are skipped, so keys from different sections share one
                    // namespace and later duplicates are rejected.
                    if (workLine=="" || workLine[0]== '#' || workLine [0]=='[' ) {
                        continue;
                    }

                    // The split is limited to two parts, so values may contain '='. Lines without
                    // '=' are ignored.
                    string[] parts = workLine.Split( new string[] { KEY_VALUE_SEPARATOR }, 2, StringSplitOptions.None );
                    if (parts.Length == 2)
                    {
                        ValueObj    valueObj    = new ValueObj();

                        string  value   = parts[1].Trim();
                        // An opening quote without a closing one leaves _strValue null and
                        // _numValue 0. For example, a="abc loads as the number 0.
                        if (value.StartsWith("\""))
                        {
                            value    = value.Remove(0,1);
                            if (value.EndsWith("\"")) {
                                valueObj._strValue = value.Remove(value.Length-1, 1);
                            }
                        }
                        else if (!int.TryParse(value, out valueObj._numValue))
                        {
                            Log.Error( $"#Error reading tag={parts[0].Trim()}, in{_filePath}" );
                            continue;
                        }


                        // On a duplicate key, Add throws and the first value is kept; the error is
                        // only logged.
                        string  dicKey  = parts[0].Trim().ToLower();
                        try {
                            _valueDict.Add(dicKey, valueObj);
                        } catch (Exception ex) {
                             Log.Error( $"#Error reading tag={dicKey}, in{_filePath}" );
                        }
                        
                    }
                
                }
                
                _iniFileLoaded  = true;
            }
            catch(Exception ex)
            {
                _iniFileLoaded  = false;
            }

        }

        /// <summary>
        /// Rebuilds the full file in dictionary enumeration order. String values are written
        /// without escaping. The write is tried up to 10 times with a 100 ms sleep after each
        /// failure, about one second in total, before returning false.
        /// </summary>
        public bool  WriteIniFile()
        {
            string content          = "";
            foreach( KeyValuePair<string, ValueObj> entry in _valueDict ) 
            {
                string  line        = "";
                if (entry.Value._strValue != null)
                {
                    line            = entry.Key + "=" + "\"" + entry.Value._strValue + "\"";
                }
                else 
                {
                    line            = string.Format("{0}={1}", entry.Key, entry.Value._numValue);
                }

                content             += line;
                content             += LINE_SEPARATOR;
            }

            int cnt                 = 10;
            bool result             = false;
            do {
                try {
                    File.WriteAllText(_filePath, content);
                    result          = true;
                }
                catch (Exception ex) {
                    Thread.Sleep(100);
                }

                cnt--;
            } while (cnt>0 && result==false);

            return result;
        }

        
        /// <summary>
        /// Holds either a string or an int; the constructor used decides which, and the
        /// parameterless one is filled in by ReadIniFile.
        /// </summary>
        public class ValueObj
        {
            public string _strValue = null;
            public int    _numValue = 0;

            public ValueObj()
            {

            }

            public ValueObj(int val)
            {
                _numValue           = val;
            }

            public ValueObj(string val)
            {
                _strValue           = val;
            }
        }
    }
}
