/*
 * Prepares the machine for the service. SetupLanlalix adds host-name mappings to the hosts file,
 * then creates the data and log directories and writes default language and log-level parameters.
 * The parameter step runs only until a setup flag is stored. Both results are combined with the
 * non-short-circuit |, so both steps run on every call.
 */
using System;
using syroTra;
using static BRABENIA.App;

namespace lanlalixDispatcherService
{
    public class SetupHelper
    {

        /// <summary>
        /// With |, both methods run. For example, hosts already patched (true) plus setup already
        /// done (false) gives true.
        /// </summary>
        public static bool SetupLanlalix()
        {
            return  InstallModifyHosts() |
                    SetupMacOsIniFile();
        }

        /// <summary>
        /// Runs only the parameter and directory step; the hosts file is left untouched.
        /// </summary>
        public static void SetupInstance()
        {
            SetupMacOsIniFile();
        }

        /// <summary>
        /// Returns true only on the call that actually performs setup. All exceptions are
        /// swallowed, so a failure returns false and leaves the flag unset, and the next call
        /// retries.
        /// </summary>
        public static bool SetupMacOsIniFile()
        {
            bool    setupDone   = false;

            try
            {
                if (!ParameterManager.GetParamIsSetup())
                {
                    System.IO.Directory.CreateDirectory(ParameterManager.GetDaltavikSctDataDir());
                    System.IO.Directory.CreateDirectory(ParameterManager.GetLanlalixDataDir());
                    System.IO.Directory.CreateDirectory(ParameterManager.GetDaltavikSctLogDir());

                    ParameterManager.SetLanguageID(ParameterManager.REG_ENT_LANGUAGE_ID_DEF);
                    ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LOG_LEVEL, ParameterManager.REG_ENT_LOG_LEVEL_DEF_SYSTEM);

                    // The flag is written last, so a failure in any earlier step leaves setup to
                    // be repeated.
                    ParameterManager.SetParamIsSetup(true);
                    setupDone   = true;
                }
            }
            catch (Exception)
            {

            }

            return setupDone;
        }

        /// <summary>
        /// Runs netsh to remove an HTTP.sys certificate binding. Stdout is read fully before
        /// WaitForExit so a full pipe cannot block the child. True means the process ran; its exit
        /// code is not checked.
        /// </summary>
        static bool RemoveAssignedSslCert()
        {
            Log.Info("Starting SetupHelper.RemoveAssignedSslCert()");

            var netshProcess                        = new System.Diagnostics.Process();
            bool result                             = false;

            try
            {
                netshProcess.StartInfo.UseShellExecute        = false;
                netshProcess.StartInfo.RedirectStandardOutput = true;
                netshProcess.StartInfo.FileName               = "netsh.exe";
                netshProcess.StartInfo.Arguments              = "http delete sslcert ipport=127.0.0.1:8801";
                netshProcess.Start();

                string res                              = netshProcess.StandardOutput.ReadToEnd();
                netshProcess.WaitForExit();

                Log.Info(res);
                result                                  = true;
                Log.Info("SSL Certificate successfully removed");
            }
            catch (Exception ex)
            {
                result = false;
                Log.Fatal("#ERROR in  SetupHelper.RemoveAssignedSslCert()");
                Log.Fatal(" ex: " + ex.Message);
                Log.Fatal(" st: " + ex.StackTrace);
            }

            Log.Info(string.Format("Exit SetupHelper.RemoveAssignedSslCert({0})", result));
            return result;
        }

        /// <summary>
        /// Returns true both when the lines are appended and when they are already present. An
        /// exception, for example missing write permission on the hosts file, returns false.
        /// </summary>
        static bool InstallModifyHosts()
        {
            bool result     = false;
            Log.Info("Starting SetupHelper.InstallModifyHosts()");
            try
            {   
                string  hostFile        = @"/etc/hosts";
                bool    lineAlreadyExists = false;

                if (System.IO.File.Exists(hostFile))
                {
                    foreach (var line in System.IO.File.ReadAllLines(hostFile))
                    {
                       // Only the first of the two appended lines is tested, by exact string match
                       // including the tab and space. A line that differs only in whitespace
                       // counts as absent, and both lines are appended again.
                       if (line == "127.0.0.1\t local-service.example")
                       {
                            lineAlreadyExists   = true;
                            break;
                       }
                    }
                }
                    

                if (!lineAlreadyExists)
                {
                    // AppendText creates the file if it does not exist, which is why the Exists
                    // check above only guards the read.
                    using (System.IO.StreamWriter file = System.IO.File.AppendText(hostFile))
                    {
                        file.WriteLine("127.0.0.1\t local-service.example");
                        file.WriteLine("127.0.0.1\t lanlalix");
                    }
                    Log.Info("hosts file sucessfully modified");
                }
                else
                {
                    Log.Info("hosts file already contains line");
                }
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                Log.Fatal("#ERROR in SetupHelper.InstallModifyHosts()");
                Log.Fatal(" ex: " + ex.Message);
                Log.Fatal(" st: " + ex.StackTrace);
            }

            Log.Info(string.Format("Exit SetupHelper.InstallModifyHosts({0})", result));
            return result;
        }
    }
}
