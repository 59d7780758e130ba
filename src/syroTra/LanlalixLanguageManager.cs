/*
 * Loads every .lan file from Contents/Resources under the current working directory into
 * LanguageObj tables keyed "[section].tag" in lowercase. It then selects the active table by the
 * stored language ID, falling back to the first file found or an empty table. Text lookups go
 * through the active table, and a missing tag yields "#NOT FOUND#". Setup must run before
 * GetLangText, since __activeLanObj is null until then. Setup does not clear the list, so each
 * call adds the files again.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using static BRABENIA.App;

namespace syroTra
{
    public class LanguageObj
    {
        private const string LINE_SEPARATOR_0 = "\r\n";
        private const string LINE_SEPARATOR_1 = "\n";
        private const string KEY_VALUE_SEPARATOR = "=";

        private Dictionary<string, string> _langTags = new Dictionary<string, string>();
        
        /// <summary>
        /// These header values come from the section written as [file] in the language file.
        /// </summary>
        public string id {
            get {
                return GetLanText("file","id");
            }
        }

        public string version {
            get {
                return GetLanText("file","version");
            }
        }

        public string language {
            get {
                return GetLanText("file","language");
            }
        }

        public string date {
            get {
                return GetLanText("file","date");
            }
        }
       
        /// <summary>
        /// A missing file produces an empty table, so id, language and every lookup return "#NOT
        /// FOUND#".
        /// </summary>
        public LanguageObj(string filePath)
        {
            // read
            if (File.Exists(filePath))
            {
                ReadLangFile(filePath);
            }
        }

        public string GetLanText(string section, string tag)
        {
            string result = "";

            try {
                string dicKey;
                // For example, section "File" and tag "ID" build the key "[file].id", matching how
                // ReadLangFile stores keys with the brackets kept.
                dicKey  = string.Format("[{0}].{1}", section.ToLower(), tag.ToLower());
                result = _langTags[dicKey];
            }
            catch(Exception ex) {
                result      = "#NOT FOUND#";
            }

            return result;
        }

        public void ReadLangFile(string filePath)
        {

            // Splitting on both "\r\n" and "\n" handles either line-ending style.
            string[]        Lines       = File.ReadAllText(filePath).Split( new string[] { LINE_SEPARATOR_0, LINE_SEPARATOR_1 }, StringSplitOptions.RemoveEmptyEntries );
            string          sectionName = "";

            foreach (string readLine in Lines)
            {
                string          workLine    = readLine.Trim();
                if (workLine=="" || workLine[0]== '#') {
                    continue;
                }

                //  Section-Line
                if (workLine[0]=='[') {
                    // The whole trimmed line, brackets included, becomes the prefix. Tags before
                    // any section get a key starting with ".", for example ".title".
                    sectionName = workLine;
                    continue;
                }


                // This split has no limit, so a value containing '=' gives more than two parts and
                // the line is silently dropped.
                string[] parts = workLine.Split( new string[] { KEY_VALUE_SEPARATOR }, StringSplitOptions.None );
                if (parts.Length == 2)
                {
                    string  value   = parts[1].Trim();
                    // The two quotes are stripped independently, so an unbalanced quote on either
                    // side is removed as well.
                    if (value.StartsWith("\"")) {
                        value       = value.Remove(0,1);
                    }
                    if (value.EndsWith("\"")) {
                        value       = value.Remove(value.Length-1, 1);
                    }

                    string  dicKey  = string.Format("{0}.{1}", sectionName.ToLower(), parts[0].Trim().ToLower());
                    try {
                        // On a duplicate key, the first value is kept and the error is logged.
                        _langTags.Add(dicKey, value);
                    } catch (Exception ex) {
                        Log.Error( string.Format("#Error adding language tag # tag: <{0}> file: <{1}>", dicKey, filePath) );
                    }
                    
                }                
            }

        }

    }
    
    public class LanlalixLanguageManager
    {
        static public List<LanguageObj>     __lanObjList = new List<LanguageObj>();
        static public           LanguageObj                 __activeLanObj;

        public static void Setup()
        {
            //  get lanuage-definition files
            try 
            {
                // The path is relative to the current working directory. If the directory is
                // missing, the outer catch swallows the error and the list stays empty.
                var directoryEntries   = Directory.EnumerateFiles(Directory.GetCurrentDirectory() + @"/Contents/Resources", "*.lan", System.IO.SearchOption.TopDirectoryOnly);

                foreach (string fileEntry in directoryEntries)
                {
                    try {
                        __lanObjList.Add( new LanguageObj(fileEntry) );
                    } catch(Exception ex) {
                        Log.Error($"#Error reading language file {fileEntry}: {ex.Message}");
                    }
                }                
            }
            catch(Exception ex)
            {

            }

            //  select active one
            __activeLanObj           = GetLangObjById( ParameterManager.GetLanguageID() );
            // With no files, an empty LanguageObj is used, whose id reads "#NOT FOUND#".
            if (__activeLanObj == null)
            {
                if( __lanObjList.Count() > 0 )
                    __activeLanObj       = __lanObjList[0];
                else
                    __activeLanObj       = new LanguageObj("");
            }

        }

        public static LanguageObj GetActiveLangObj()
        {
            return __activeLanObj;
        }

        public static List<LanguageObj> GetLangList()
        {
            return __lanObjList;
        }

        /// <summary>
        /// The choice is persisted through ParameterManager.SetLanguageID, so Setup picks it again
        /// later. A null argument throws.
        /// </summary>
        public static void SetActiveLanguage( LanguageObj activeLangObj )
        {
            __activeLanObj       = activeLangObj;
            ParameterManager.SetLanguageID( __activeLanObj.id );
        }

        /// <summary>
        /// The comparison ignores case; the first match in file enumeration order wins, and a null
        /// argument throws.
        /// </summary>
        public static LanguageObj GetLangObjByLang( string language )
        {
            foreach ( LanguageObj langObj in __lanObjList )
            {
                if (langObj.language.ToLower() == language.ToLower()) {
                    return langObj;
                }
            }

            return null;
        }

        public static LanguageObj GetLangObjById(string id)
        {
            foreach (LanguageObj langObj in __lanObjList)
            {
                if (langObj.id.ToLower() == id.ToLower())
                {
                    return langObj;
                }
            }

            return null;
        }


        /// <summary>
        /// This throws if Setup has not run, because __activeLanObj is still null.
        /// </summary>
        public static string GetLangText(string section, string tag)
        {
            return __activeLanObj.GetLanText(section, tag);
        }
    }
}
