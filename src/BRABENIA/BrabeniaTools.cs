using System.Collections.Specialized;
using System.Diagnostics;
using System.Web;

namespace BRABENIA
{
    public class BrabeniaTools
    {
        /// <summary>
        /// Decodes a URL query ("a=1&amp;b=2", without the '?'); a part without '=' is filed under
        /// the null key.
        /// </summary>
        public static NameValueCollection ParseQueryString(string query)
        {
            return HttpUtility.ParseQueryString(query);
        }

        /// <summary>
        /// Hands the URL to the system's default handler, which opens the default browser.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
