/*
 * Serves the local HTTP and HTTPS ports through one server object and routes each request by its
 * URL. Setup must run first: it stores the handler in App._httpRequestHandler, creates the server,
 * registers this handler as the server's processor and starts it. Exit stops the certificate
 * manager and then that same server. Process sets status 200 itself and answers with either an
 * HTML status page or the JSON returned by RequestManager.ProcessExec. The page is built from the
 * server, ParameterManager and the session list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BRABENIA;
using syroTra;

namespace lanlalixDispatcherService
{
    /// <summary>
    /// Answers the requests of the local HTTP and HTTPS service: "/" is the system-information
    /// page, every other URL goes to the providers.
    /// </summary>
    public class HttpRequestHandler : IHttpServerProcessor
    {
        public const uint HTTP_PORT = 8800;
        public const uint HTTPS_PORT = 8801;

        private IHttpsServer _httpsServer;

        public static void Setup()
        {
            App._httpRequestHandler = new HttpRequestHandler();
            App._httpRequestHandler._httpsServer = new HttpsSyroTraV2();
            App._httpRequestHandler._httpsServer.Setup(HTTP_PORT, HTTPS_PORT, App._httpRequestHandler);
            App._httpRequestHandler._httpsServer.Start();
        }

        public static void Exit()
        {
            HttpsTlsCertificateManager.Instance.Stop();
            App._httpRequestHandler._httpsServer.Stop();
        }

        public HttpSyroTraResponse Process(HttpSyroTraRequest httpServerRequest)
        {
            HttpSyroTraResponse httpRes = new HttpSyroTraResponse()
            {
                _httpStatus = 200,
                _httpServerRequest = httpServerRequest
            };

            // The match is exact, so "/index.html" is passed to RequestManager like any provider
            // URL.
            if (httpServerRequest._url == "/")
            {
                httpRes._contentType = "text/html; charset=UTF-8";
                httpRes._responseData = GetSystemInfoPage();
            }
            else
            {
                httpRes._contentType = "application/json; charset=UTF-8";
                httpRes._responseData = RequestManager.ProcessExec(httpServerRequest._url, httpServerRequest._requestData);
                // The wildcard origin lets scripts on any web page read the JSON answer; the
                // status page for "/" gets no such header.
                httpRes._headerDataList.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            }
            return httpRes;
        }

        private string GetSystemInfoPage()
        {
            // The server may have no certificate, and a null here is shown as "none" in the row
            // below.
            X509Certificate2 cert = _httpsServer.GetServerCert();
            StringBuilder page = new StringBuilder();
            page.Append("<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><title>lanlalix</title></head><body>");
            page.Append("<h1>lanlalix</h1><table>");
            AppendRow(page, "Version", ParameterManager.GetLanlalixVersion());
            AppendRow(page, $"HTTP ({HTTP_PORT})", _httpsServer.IsStarted(false) ? "started" : "stopped");
            AppendRow(page, $"HTTPS ({HTTPS_PORT})", _httpsServer.IsStarted(true) ? "started" : "stopped");
            AppendRow(page, "TLS certificate", cert == null ? "none" : $"s/n: {cert.GetSerialNumberString()}, valid till: {cert.GetExpirationDateString()}");
            AppendRow(page, "TLS certificate last check", ParameterManager.TlsCertLastCheckDateTime);
            AppendRow(page, "TLS certificate check status", $"{ParameterManager.TlsCertLastCheckStatus} ({ParameterManager.TlsCertLastCheckStatusInfo})");
            AppendRow(page, "Debug", _httpsServer.GetDebugString());
            page.Append("</table><h2>Sessions</h2><table><tr><th>Application</th><th>Auth</th><th>Created</th><th>Last access</th></tr>");
            // The loop reads the list reference once. SessionManager replaces the list instead of
            // changing it, so sessions opened or closed during the walk don't disturb it.
            foreach (SessionManager.SessionObj so in SessionManager.__sessionManager._sessionList)
            {
                // Only the application name is HTML-encoded in this row; the other cells hold an
                // enum value and two dates.
                page.Append($"<tr><td>{WebUtility.HtmlEncode(so.ApplicationName)}</td><td>{so.AuthMech}</td><td>{so.Created}</td><td>{so.LastAccess}</td></tr>");
            }
            page.Append("</table></body></html>");
            return page.ToString();
        }

        private static void AppendRow(StringBuilder page, string name, string value)
        {
            // Only the value is HTML-encoded, not the name, so names must be plain text such as
            // the fixed labels used above.
            page.Append($"<tr><th>{name}</th><td>{WebUtility.HtmlEncode(value)}</td></tr>");
        }
    }
}
