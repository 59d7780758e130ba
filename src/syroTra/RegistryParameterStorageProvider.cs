/*
 * Stores settings in the Windows registry under one fixed key path, using the current-user hive
 * for Private settings and the local-machine hive for everything else. The constructor picks the
 * 32- or 64-bit registry view once, and every read and write then uses that view. Reads never
 * throw: a missing key, a missing value or a value of the wrong type yields the caller's default.
 * Writes create the key if needed, and on failure they log the error and return false.
 */
using Microsoft.Win32;
using System;

namespace syroTra
{
    public class RegistryParameterStorageProvider : IParameterStorageProvider
    {
        /// <summary>
        /// Starts as the 32-bit view; SetupRegistryView switches to 64-bit only when the key is
        /// found there.
        /// </summary>
        public RegistryView __regView = RegistryView.Registry32;

        public const string REG_MAIN_PATH_LANLALIX = @"SOFTWARE\DALTAVIK SCT\lanlalix";

        public RegistryParameterStorageProvider()
        {
            SetupRegistryView();
        }
        public void SetupRegistryView()
        {
            try
            {
                // Only the local-machine hive is probed, but the view chosen here also applies to
                // current-user reads and writes.
                if (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(REG_MAIN_PATH_LANLALIX, false) != null)
                {
                    __regView = RegistryView.Registry64;
                }
            }
            catch (Exception)
            {
                //ignore exception 
            }
        }
        public string GetParam( ParameterManager.StorageType storageType,  string paramName, string defaultValue)
        {
            string retValue = defaultValue;

            try
            {
                // If the key is absent, OpenSubKey returns null and the chained GetValue throws,
                // which the catch turns into the default; a non-string value also throws on the
                // cast and falls back the same way.
                retValue = (string)RegistryKey.OpenBaseKey(storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, __regView).OpenSubKey(REG_MAIN_PATH_LANLALIX, false).GetValue(paramName);
                if (retValue == null)
                {
                    retValue = defaultValue;
                }
            }
            catch (Exception)
            {
                retValue = defaultValue;
            }
            return retValue;
        }
        public int GetParamInt(ParameterManager.StorageType storageType,   string paramName, int defaultValue)
        {
            int retValue = defaultValue;

            try
            {
                object val = RegistryKey.OpenBaseKey(storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, __regView).OpenSubKey(REG_MAIN_PATH_LANLALIX, false).GetValue(paramName);
                if (val == null)
                {
                    retValue = defaultValue;
                }
                else
                {
                    // Unboxing succeeds only for a value stored as a 32-bit DWORD; a string such
                    // as "30" or a QWORD throws, and the catch returns the default.
                    retValue = (int)val;
                }
            }
            catch (Exception)
            {
                retValue = defaultValue;
            }
            return retValue;
        }

        public bool SetParam( ParameterManager.StorageType storageType,  string paramName,  string value)
        {
            bool retValue = false;
            try
            {
                RegistryKey regKey = RegistryKey.OpenBaseKey(storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, __regView);
                // CreateSubKey opens the key if it exists and creates it otherwise, so the
                // writable open on the next line finds it.
                regKey.CreateSubKey(REG_MAIN_PATH_LANLALIX);
                // A string value is stored as a registry string; a null value or missing write
                // access throws and ends in the catch, giving false.
                regKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, true).SetValue(paramName, value);
                retValue = true;
            }
            catch (Exception ex)
            {
                BRABENIA.App.Log.Error("SetParam() ex:" + ex.Message);
            }

            return retValue;
        }
        public bool SetParamInt(ParameterManager.StorageType storageType,  string paramName,  int value)
        {
            bool retValue = false;
            try
            {
                RegistryKey regKey = RegistryKey.OpenBaseKey(storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, __regView);
                regKey.CreateSubKey(REG_MAIN_PATH_LANLALIX);
                // The int is stored as a DWORD, which matches the unboxing in GetParamInt.
                regKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, true).SetValue(paramName, value);
                retValue = true;
            }
            catch (Exception ex)
            {
                BRABENIA.App.Log.Error("SetParamInt() ex:" + ex.Message);
            }

            return retValue;
        }
    }
}
