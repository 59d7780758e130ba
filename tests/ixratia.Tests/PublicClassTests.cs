using System;
using System.IO;
using System.Text;
using lanlalixDispatcherService;
using lanlalixWtsDispatcher;
using Newtonsoft.Json.Linq;
using syroTra;
using Xunit;

namespace ixratia.Tests
{
    /// <summary>
    /// The program's public classes, as their callers use them, in the running program's data folder.
    /// </summary>
    public class PublicClassTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Start runs before each one and must bear
        /// repeated calls.
        /// </summary>
        public PublicClassTests()
        {
            TheProgram.Start();
        }

        [Fact]
        public void ParameterManagerKeepsEachParameterInItsFile()
        {
            // Written as Private but read back as System: the test expects both types to share one
            // store.
            Assert.True(ParameterManager.SetParam(ParameterManager.StorageType.System, "TestText", "a b"));
            Assert.True(ParameterManager.SetParamInt(ParameterManager.StorageType.Private, "TestNumber", -7));

            // Each parameter is a file named after it plus ".param", holding the bare value. The
            // data dir must end in a separator.
            Assert.Equal("a b", File.ReadAllText(ParameterManager.GetLanlalixDataDir() + "TestText.param"));
            Assert.Equal("a b", ParameterManager.GetParam(ParameterManager.StorageType.System, "TestText", "x"));
            Assert.Equal(-7, ParameterManager.GetParamInt(ParameterManager.StorageType.System, "TestNumber", 0));
            Assert.Equal("x", ParameterManager.GetParam(ParameterManager.StorageType.System, "TestUnset", "x"));
            // Nothing stores the timeout here, so this expects no other test to change it.
            Assert.Equal(ParameterManager.REG_ENT_SESSION_TIMEOUT_DEF, ParameterManager.GetSessionTimeOut());
            Assert.True(ParameterManager.GetParamIsSetup());
            Assert.Throws<LanlalixException>(() => ParameterManager.GetLogLevel(ParameterManager.StorageType.Unknown));
        }

        [Fact]
        public void IniFileProviderReadsQuotedStringsAndNumbersAndSkipsTheRest()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lanlalix.ini");
            // The file mixes CRLF and LF. Keys match without regard to case, quotes are stripped,
            // and a section header is no key, so the default 5 comes back.
            File.WriteAllText(file, "# comment\r\n[section]\nName = \"Some Text\"\nCount=42\n");
            IniFileParameterStorageProvider provider = new IniFileParameterStorageProvider(file);
            Assert.Equal("Some Text", provider.GetParam(ParameterManager.StorageType.System, "name", ""));
            Assert.Equal(42, provider.GetParamInt(ParameterManager.StorageType.System, "COUNT", 0));
            Assert.Equal(5, provider.GetParamInt(ParameterManager.StorageType.System, "[section]", 5));

            Assert.True(provider.SetParam(ParameterManager.StorageType.System, "Other", "a=b"));
            // Fresh providers read the file again, which shows that SetParam kept the lines
            // already there.
            Assert.Equal(42, new IniFileParameterStorageProvider(file).GetParamInt(ParameterManager.StorageType.System, "count", 0));
            Assert.Equal("a=b", new IniFileParameterStorageProvider(file).GetParam(ParameterManager.StorageType.System, "other", ""));

            // A non-numeric value must not stop the lines after it from being read or from
            // surviving a write.
            File.WriteAllText(file, "first=1\nbad=one\nlast=3\n");
            IniFileParameterStorageProvider broken = new IniFileParameterStorageProvider(file);
            Assert.Equal(1, broken.GetParamInt(ParameterManager.StorageType.System, "first", 0));
            Assert.Equal(3, broken.GetParamInt(ParameterManager.StorageType.System, "last", 0));
            Assert.True(broken.SetParamInt(ParameterManager.StorageType.System, "first", 2));
            Assert.Equal(3, new IniFileParameterStorageProvider(file).GetParamInt(ParameterManager.StorageType.System, "last", 0));
        }

        [Fact]
        public void RegistryProviderAnswersDefaultsWhereThereIsNoRegistry()
        {
            RegistryParameterStorageProvider provider = new RegistryParameterStorageProvider();
            // Here every get gives its default and every set gives false.
            Assert.Equal("x", provider.GetParam(ParameterManager.StorageType.System, "LangID", "x"));
            Assert.Equal(3, provider.GetParamInt(ParameterManager.StorageType.Private, "LogLevel", 3));
            Assert.False(provider.SetParam(ParameterManager.StorageType.System, "LangID", "en"));
        }

        [Fact]
        public void LanguagesComeFromTheShippedFilesWithTheirFallbacks()
        {
            LanguageObj active = LanlalixLanguageManager.GetActiveLangObj();
            try
            {
                ParameterManager.SetLanguageID("EN");
                // The list is cleared before each Setup so that it is built again for the language
                // id just stored.
                LanlalixLanguageManager.__lanObjList.Clear();
                LanlalixLanguageManager.Setup();
                Assert.Equal("English", LanlalixLanguageManager.GetActiveLangObj().language);
                Assert.Equal("Status", LanlalixLanguageManager.GetLangText("MAIN", "labelHeaderStatus"));
                Assert.Equal("#NOT FOUND#", LanlalixLanguageManager.GetLangText("main", "noSuchKey"));

                // An unknown id falls back to the first of the two shipped languages.
                ParameterManager.SetLanguageID("xx");
                LanlalixLanguageManager.__lanObjList.Clear();
                LanlalixLanguageManager.Setup();
                Assert.Equal(2, LanlalixLanguageManager.GetLangList().Count);
                Assert.Same(LanlalixLanguageManager.GetLangList()[0], LanlalixLanguageManager.GetActiveLangObj());

                // Looking up by the lower-case name works, and activating stores the id "de".
                LanlalixLanguageManager.SetActiveLanguage(LanlalixLanguageManager.GetLangObjByLang("deutsch"));
                Assert.Equal("de", ParameterManager.GetLanguageID());
            }
            finally
            {
                // The active language goes back to what it was, since the id is stored in the
                // shared data folder.
                LanlalixLanguageManager.SetActiveLanguage(LanlalixLanguageManager.GetLangObjById(active.id));
            }
        }

        [Fact]
        public void LicenceCheckRefusesDataThatIsNotAValidlySignedLicence()
        {
            // Well-formed licence JSON without a valid signature must fail the same way as text
            // that is not Base64 at all.
            string unsigned = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"_sc\":\"00 11\",\">>>>>\":{\"license\":{\"company\":\"c\"}},\"<<<<<\":0}"));

            Assert.Equal(LanlalixException.EReason.InvLicenseData, Assert.Throws<LanlalixException>(() => LicenseManager.PreCheck(unsigned)).Reason);
            Assert.Equal(LanlalixException.EReason.InvLicenseData, Assert.Throws<LanlalixException>(() => LicenseManager.PreCheck("no licence")).Reason);
        }

        [Fact]
        public void TidManagerRegistersTheMacSessionAndNamesTheTid()
        {
            // The default TID names the mac session, which is registered with WTS session id 1.
            TidManager.TidObj mac = TidManager.GetTidObj(ParameterManager.REG_ENT_TID_MODE_DEF);
            Assert.Equal(1, mac._wtsSessionId);

            TidManager.Register("other", new MacOSLanlalixWtsDispatcherServiceCallback(), 2, "test");
            Assert.NotNull(TidManager.GetTidObj("other"));
            TidManager.UnRegister("other");
            Assert.Null(TidManager.GetTidObj("other"));

            TidManager.TidMode tidMode = TidManager.GetTidMode();
            Assert.Equal(0, tidMode._status);
            Assert.Equal(ParameterManager.REG_ENT_TID_MODE_DEF, tidMode.Tid);

            // With an empty TID mode the mac session's tid is expected. The stored value is put
            // back in finally because the parameter file outlives the test.
            ParameterManager.SetParam(ParameterManager.StorageType.System, ParameterManager.REG_ENT_TID_MODE, "");
            try
            {
                tidMode = TidManager.GetTidMode();
                Assert.Equal(0, tidMode._status);
                Assert.Equal(mac._tid, tidMode.Tid);
            }
            finally
            {
                ParameterManager.SetParam(ParameterManager.StorageType.System, ParameterManager.REG_ENT_TID_MODE, ParameterManager.REG_ENT_TID_MODE_DEF);
            }

            // The registered callback must answer exactly as RequestManager does.
            Assert.Equal(RequestManager.ProcessExec("/ecs.system?COMMAND=VERSION", ""), mac._callBack.ProcessRequest("/ecs.system?COMMAND=VERSION", ""));
        }

        [Fact]
        public void LanlalixServiceListsSessionsAndStoredDataAndClearsThem()
        {
            LanlalixService service = new LanlalixService();
            // Cleared first so that Single sees only the data of this open.
            StoredAuthDataManager.ClearAllAuthDataSets();
            JObject opened = TheProgram.Open("ServiceApp", "1001");

            SyroTraSessionData session = service.GetActiveSessions().Find(s => s.SessionId == (string)opened["sid"]);
            Assert.Equal("ServiceApp", session.ApplicationName);
            Assert.Equal(SyroTraSessionData.EAuthMech.AuthPermaGranted, session.AuthMech);
            LanlalixStoredAuthData stored = Assert.Single(service.GetStoredAuthData());
            Assert.Equal((string)opened["authdata"], stored.AuthData);

            // The result is the number of data sets removed.
            Assert.Equal(1, service.ClearStoredAuthData());
            Assert.Empty(service.GetStoredAuthData());

            Assert.Equal(ParameterManager.REG_ENT_TID_MODE_DEF, service.GetConfig().Tid);
            Assert.Equal(SyroTraConfigData.ESystrayStatus.SystrayAlways, service.GetConfig().SystrayStatus);
            // Here the command travels in the JSON body rather than in the query string.
            Assert.Equal("1.7.1.0", (string)JObject.Parse(service.ProcessRequest("/ecs.system", "{\"COMMAND\":\"VERSION\"}"))["version"]);
        }

        [Fact]
        public void FirstRunSetupWritesTheDefaultsOnce()
        {
            // Setup runs against a temporary folder, and the program's store is put back in
            // finally.
            IParameterStorageProvider programStore = ParameterManager.__parameterStorageProvider;
            string folder = Directory.CreateTempSubdirectory().FullName;
            ParameterManager.__parameterStorageProvider = new IniFileParameterStorageProvider2(folder);
            try
            {
                Assert.True(SetupHelper.SetupMacOsIniFile());
                Assert.Equal("de", File.ReadAllText(Path.Combine(folder, "LangID.param")));
                Assert.Equal("65535", File.ReadAllText(Path.Combine(folder, "LogLevel.param")));
                Assert.Equal("1", File.ReadAllText(Path.Combine(folder, "IsSetup.param")));
                // The second run finds IsSetup written and writes nothing, so it returns false.
                Assert.False(SetupHelper.SetupMacOsIniFile());
            }
            finally
            {
                ParameterManager.__parameterStorageProvider = programStore;
            }
        }
    }
}
