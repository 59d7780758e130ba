/*
 * Holds one decoded license and answers licensing questions about it. Setup decodes Base64 JSON
 * and verifies a SHA-256 value over a marked section of the raw text against the "_sc" field. It
 * then copies the license fields into private strings and an expiry time. The query methods read
 * only those fields, so Setup must succeed before they give meaningful answers.
 */
using System;
using System.Text;
using BRABENIA;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace syroTra
{
    /// <summary>
    /// Lizenz Object
    /// </summary>
    public class LicenseObj
    {
        private string _jsonLicenseData = "";
        private JObject _licenseData;
        private string _licCompany = "";
        private string _licName = "";
        private string _licEmail = "";
        private string _licProvider = "";
        private string _licReader = "";
        private DateTime _licValidTill;

        public void Setup(string licenseData)
        {
            try
            {
                var encoding = new System.Text.UTF8Encoding();

                // The input is Base64 text containing UTF-8 JSON. Bad Base64 or bad JSON throws
                // here and ends up in the catch block below.
                _jsonLicenseData = encoding.GetString(Convert.FromBase64String(licenseData));
                _licenseData = JObject.Parse(_jsonLicenseData);
                string licSig = (string)_licenseData["_sc"];

                // The signed text lies between the ">>>>>" and "<<<<<" markers in the raw JSON
                // string. The +5 skips the opening marker. For example, with ">>>>>" at index 10
                // and "<<<<<" at 30, the substring starts at 15 and is 15 characters long.
                int ssp = _jsonLicenseData.IndexOf(">>>>>");
                int ssa = _jsonLicenseData.IndexOf("<<<<<");
                string jsignchk = _jsonLicenseData.Substring(ssp + 5, ssa - ssp - 5);

                SHA256Managed tschk = new SHA256Managed();
                // The hash covers the ASCII bytes of the marked text followed by a fixed suffix.
                // It is compared byte-wise with the "_sc" value through MemBlock.
                MemBlock mSig = new MemBlock(tschk.ComputeHash(System.Text.Encoding.ASCII.GetBytes(jsignchk + "LICENSE_SALT_PLACEHOLDER")));
                MemBlock mCheck = new MemBlock(licSig);
                if (!mSig.Compare(mCheck))
                {
                    // This exception is also caught by the handler below, so a mismatch is logged
                    // and rethrown with the same reason.
                    throw new LanlalixException(LanlalixException.EReason.InvLicenseData);
                }

                _licCompany = (string)_licenseData["license"]["company"];
                _licName = (string)_licenseData["license"]["name"];
                _licEmail = (string)_licenseData["license"]["email"];
                _licProvider = (string)_licenseData["license"]["provider"];
                _licReader = (string)_licenseData["license"]["reader"];

                if (_licenseData["license"]["valid_till"] != null)
                {
                    // The expected format uses dashes in the time part ("yyyy-MM-dd HH-mm"), for
                    // example "…12-30". If the key is absent, a fixed far-future default applies
                    // instead.
                    _licValidTill = DateTime.ParseExact((string)_licenseData["license"]["valid_till"], "yyyy-MM-dd HH-mm", null);
                }
                else
                {
                    _licValidTill = new DateTime(2050, 1, 1);
                }

            }
            catch (Exception)
            {
                // Any failure in Setup, from decoding, hashing or parsing, reaches callers as a
                // single InvLicenseData exception.
                App.Log.Error("#Error: can't decode license");
                throw new LanlalixException(LanlalixException.EReason.InvLicenseData);
            }
        }

        public object GetLicenseData()
        {
            // Builds a new JSON object from the stored fields. The expiry is written as
            // "yyyy-MM-dd HH:mm:ss", which is not the format Setup accepts.
            dynamic jsonObj = new JObject();
            jsonObj["company"] = _licCompany;
            jsonObj["name"] = _licName;
            jsonObj["email"] = _licEmail;
            jsonObj["provider"] = _licProvider;
            jsonObj["reader"] = _licReader;
            jsonObj["valid_till"] = _licValidTill.ToString("yyyy-MM-dd HH:mm:ss");
            return jsonObj;
        }

        public bool IsProviderLicensed(string providerName)
        {
            // "system" is licensed regardless of the license. Any other name counts as licensed
            // when it appears anywhere inside the provider string.
            if (providerName == "system")
            {
                return true;
            }
            return (_licProvider.Contains(providerName));
        }

        public bool IsFeatureLicensed(string providerName, string feature)
        {
            // For provider "pcsc" and feature "read", the check passes if the provider string
            // contains either "pcsc.read" or "pcsc.*".
            string sFeature = string.Format("{0}.{1}", providerName, feature);
            string sFeature2 = string.Format("{0}.*", providerName);
            return (_licProvider.Contains(sFeature) || _licProvider.Contains(sFeature2));
        }

        public bool IsReaderLicensed(string readerName)
        {
            // An empty or "*" reader field allows every reader. Otherwise the field is a
            // comma-separated list of regular expressions, and the first pattern that matches the
            // name grants access.
            if (_licReader == "" || _licReader == "*")
            {
                return true;
            }

            string[] sArray = _licReader.Split(',');
            foreach (string s in sArray)
            {
                Regex r = new Regex(s);
                if (r.IsMatch(readerName))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsValidTime()
        {
            // Compares the expiry against the local clock. Exactly at the expiry time, the license
            // no longer counts as valid.
            return (DateTime.Now < _licValidTill);
        }
    }
}
