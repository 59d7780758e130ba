/*
 * Routes incoming requests to named providers. Setup registers a fixed list of providers.
 * ProcessExec creates that list on first use, splits the URL into a provider name and a query
 * string, and builds the provider input. It forwards the result and can wrap the reply in a
 * callback call. The input is either the caller's data, a Base64 DATA parameter, or all query
 * parameters turned into JSON.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using BRABENIA;

namespace syroTra
{
    /// <summary>
    /// Manage requests to server
    /// </summary>
    class RequestManager
    {
        /// <summary>
        /// Stays null until Setup runs. Only ProcessExec creates it on demand, so GetProviderByName
        /// and GetProviderList assume Setup has already run.
        /// </summary>
        private static List<IProvider> __providerList;

        /// <summary>
        /// Accepts only identifiers or dotted identifier paths. For example, "app.onResult" passes,
        /// while "cb(1)" or an empty name does not.
        /// </summary>
        private static readonly Regex __callbackNameRegex = new Regex(@"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$", RegexOptions.CultureInvariant);

        public static void Setup()
        {
            __providerList = new List<IProvider>();
            // Lookup walks this list in order, so the first provider with a given name wins.
            __providerList.Add(new ProviderSystem());
            __providerList.Add(new ProviderPcSc());
            __providerList.Add(new ProviderHHD());
            __providerList.Add(new ProviderQuarelor());
            __providerList.Add(new ProviderEmv());
            App.Log.Info("Setting up providers:");
            foreach (IProvider p in __providerList)
            {
                App.Log.Info(String.Format(" + {0}", p.GetProviderName()));
            }
        }

        public static IProvider GetProviderByName(string name)
        {
            foreach (IProvider p in __providerList)
            {
                if (p.GetProviderName() == name)
                {
                    return p;
                }
            }
            return null;
        }

        public static String[] GetProviderList()
        {
            String[] res = new String[__providerList.Count];
            int i = 0;
            foreach (IProvider p in __providerList)
            {
                res[i++] = p.GetProviderName();
            }
            return res;
        }

        public static String ProcessExec(String url, String dataIn)
        {
            // When dataIn is not empty, it goes to the provider unchanged, and the query string is
            // only used to find the provider.
            String dataOut = dataIn;
            String response = "";

            if (url == "exit")
            {
                LanlalixDataManager.Instance.LanlalixUI.ExitApplication();
                return "OK";
            }

            // example: http://127.0.0.1:1110/ecs.system?COMMAND=VERSION&DATA=gdfhfjusdl
            String data = "";
            String provider = "";
            // "/ecs.system" without a query gives provider "ecs.system" by dropping the first
            // character. "/ecs.system?COMMAND=VERSION" gives the same provider, with data
            // "COMMAND=VERSION". Here a fixed prefix and every slash are removed from the part
            // before "?".
            int pos = url.IndexOf("?", 0);
            if (pos == -1)
            {
                provider = url.Substring(1);
            }
            else
            {
                data = url.Substring(pos + 1);
                provider = url.Substring(0, pos).Replace("sct://app-server.example/", "").Replace("/", "");
            }

            string sCallback = "";
            if (__providerList == null)
            {
                Setup();
            }

            if (dataIn == "")
            {
                var res = BrabeniaTools.ParseQueryString(data);
                dynamic jsonData = new JObject();
                // Without DATA, each named parameter becomes a string property, including
                // callback. For example, "COMMAND=VERSION" turns into {"COMMAND": "VERSION"}.
                // Parameters without a name (null key) are skipped.
                if (res["DATA"] == null)
                {
                    foreach (string k in res)
                    {
                        if (k != null)
                        {
                            jsonData[k] = res[k];
                        }
                    }
                    dataOut = jsonData.ToString();
                }
                else
                {
                    // DATA holds Base64 of UTF-8 text. Invalid Base64 throws a FormatException out
                    // of ProcessExec.
                    byte[] data64 = Convert.FromBase64String(res["DATA"]);
                    dataOut = System.Text.Encoding.UTF8.GetString(data64);
                }
                // A callback is only read from the query when dataIn was empty, so callers that
                // pass dataIn never get a wrapped reply.
                sCallback = res["callback"];
            }

            IProvider ip = GetProviderByName(provider);
            if (ip != null)
            {
                response = ip.Process(dataOut);
            }
            else
            {
                // An unknown provider name yields a JSON object whose status is the
                // UnknownProvider reason code.
                dynamic resData = new JObject();
                resData.status = (int)LanlalixException.EReason.UnknownProvider;
                response = resData.ToString();
            }

            if (sCallback != null && sCallback != "" && __callbackNameRegex.IsMatch(sCallback))
            {
                // With callback "app.done" and response {"a":1}, the result is
                // "app.done({"a":1});".
                response = String.Format("{0}({1});", sCallback, response);
            }

            return response;
        }
    }
}
