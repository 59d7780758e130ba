/*
 * Serves local HTTP and HTTPS requests with NetCoreServer and hands each one to a shared request
 * processor. HttpsSyroTraV2 owns both servers. Setup stores the ports and the processor and loads
 * the TLS certificate. Start then opens the HTTP server and after it the HTTPS server, and each
 * certificate-change event rebuilds the HTTPS server with the new certificate. Each server creates
 * one session per connection, and the session drops any peer whose address is not 127.0.0.1. Other
 * requests go to HttpsSyroTraV2.OnReceivedRequest, which answers CORS pre-flights itself and
 * routes everything else through IHttpServerProcessor.Process. Setup must run before Start,
 * because Start uses the stored ports and certificate.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Authentication;
using NetCoreServer;
using BRABENIA;
using syroTra;
using System.Security.Cryptography.X509Certificates;

namespace lanlalixDispatcherService
{
    /// <summary>
    /// One HTTPS connection. The server creates it through CreateSession, and it keeps the owning
    /// HttpsSyroTraV2 so that it can hand all request handling to it.
    /// </summary>
    class HttpsLanlalixSessionV2 : HttpsSession
    {
        protected HttpsSyroTraV2 _httpSyroTraV2;

        /// <summary>
        /// Initialize the session with a given server
        /// </summary>
        /// <param name="httpSyroTraV2">owning server</param>
        public HttpsLanlalixSessionV2(HttpsSyroTraV2 httpSyroTraV2) : base(httpSyroTraV2._httpsServer)
        {
            // The base session is bound to whatever _httpsServer the owner holds at this moment;
            // RestartHttpsServer assigns that field before it starts the server that calls
            // CreateSession.
            App.Log.Debug("HttpsLanlalixSessionV2.HttpsLanlalixSessionV2 ()");
            _httpSyroTraV2 = httpSyroTraV2;
        }

        protected override void OnReceivedRequest(HttpRequest request)
        {
            string remoteIp = ((IPEndPoint)Socket.RemoteEndPoint).Address.ToString();

            App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequest () - Start");

            if (remoteIp != "127.0.0.1")
            {
                App.Log.Warning($"## Received request from {remoteIp} -> skipping");
                return;
            }

            // The owner builds the reply into this session's Response object and returns it. It
            // catches its own processing exceptions, so a failing processor still yields an error
            // response here.
            HttpResponse response = _httpSyroTraV2.OnReceivedRequest(request, Response, true, this);

            // Sending is asynchronous, so the Stop log line below can appear before the response
            // has left the socket.
            SendResponseAsync(response);

            App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequest () - Stop");
        }

        protected override void OnReceivedRequestError(HttpRequest request, string error)
        {
            App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Start");
            // A request that could not be parsed goes to the owner, which writes the error text to
            // the console.
            _httpSyroTraV2.OnReceivedRequestError(request, error, this);
            App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Stop");
        }

        protected override void OnError(SocketError error)
        {
            App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Start");
            // Socket errors on this connection go to the owner, which writes them to the console.
            _httpSyroTraV2.OnError(error, this);
            App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Stop");
        }
    }

    /// <summary>
    /// HTTPS listener. Its one custom behaviour is creating HttpsLanlalixSessionV2 sessions tied to
    /// the owner; its own server-level socket errors are only logged, not forwarded.
    /// </summary>
    public class HttpsServerLanlalixV2 : HttpsServer
    {
        protected HttpsSyroTraV2 _httpSyroTraV2;

        public HttpsServerLanlalixV2(HttpsSyroTraV2 httpSyroTraV2, SslContext context, IPAddress address, int port) : base(context, address, port)
        {
            App.Log.Debug("HttpsServerLanlalixV2.HttpsServerLanlalixV2 () - Start");
            _httpSyroTraV2 = httpSyroTraV2;

            App.Log.Debug("HttpsServerLanlalixV2.HttpsServerLanlalixV2 () - Stop");
        }

        protected override SslSession CreateSession()
        {
            App.Log.Debug("HttpsServerLanlalixV2.CreateSession ()");
            // NetCoreServer calls this for each accepted connection, and every session gets the
            // same owner reference.
            return new HttpsLanlalixSessionV2(_httpSyroTraV2);
        }

        protected override void OnError(SocketError error)
        {
            App.Log.Debug($"HttpsServerLanlalixV2.OnError(e: {error})");
        }

        protected override void OnStarted()
        {
            App.Log.Debug("HttpsServerLanlalixV2.OnStarted ()");
        }

        protected override void OnStopped()
        {
            App.Log.Debug("HttpsServerLanlalixV2.OnStopped ()");
        }
    }

    /// <summary>
    /// Plain-HTTP counterpart of the HTTPS session, with the same loopback check and the same
    /// delegation to the owner. Its socket errors are only logged here, not forwarded.
    /// </summary>
    class HttpLanlalixSessionV2 : HttpSession
    {
        protected HttpsSyroTraV2 _httpSyroTraV2;

        /// <summary>
        /// Initialize the session with a given server
        /// </summary>
        /// <param name="httpSyroTraV2">owning server</param>
        public HttpLanlalixSessionV2(HttpsSyroTraV2 httpSyroTraV2) : base(httpSyroTraV2._httpServer)
        {
            // The base session is bound to the owner's _httpServer, which Start assigns before it
            // starts that server.
            App.Log.Debug("HttpLanlalixSessionV2.HttpLanlalixSessionV2 ()");
            _httpSyroTraV2 = httpSyroTraV2;
        }

        protected override void OnReceivedRequest(HttpRequest request)
        {
            App.Log.Debug("HttpLanlalixSessionV2.OnReceivedRequest () - Start");
            string remoteIp = ((IPEndPoint)Socket.RemoteEndPoint).Address.ToString();

            // Same loopback-only rule as the HTTPS session: other peers get no response.
            if (remoteIp != "127.0.0.1")
            {
                App.Log.Warning($"## Received request from {remoteIp} -> skipping");
                return;
            }

            HttpResponse response = _httpSyroTraV2.OnReceivedRequest(request, Response, true, this);

            SendResponseAsync(response);

            App.Log.Debug("HttpLanlalixSessionV2.OnReceivedRequest () - Stop");
        }

        protected override void OnReceivedRequestError(HttpRequest request, string error)
        {
            App.Log.Debug("HttpLanlalixSessionV2.OnReceivedRequestError ()");
            _httpSyroTraV2.OnReceivedRequestError(request, error, this);
        }

        protected override void OnError(SocketError error)
        {
            App.Log.Debug($"HttpLanlalixSessionV2.OnError(e: {error})");
        }
    }

    /// <summary>
    /// HTTP listener that creates HttpLanlalixSessionV2 sessions. Unlike the HTTPS server, it
    /// forwards its own socket errors to the owner.
    /// </summary>
    public class HttpServerLanlalixV2 : HttpServer
    {
        protected HttpsSyroTraV2 _httpSyroTraV2;

        /// <summary>
        /// Initialize HTTP server with a given IP address and port number
        /// </summary>
        /// <param name="address">IP address</param>
        /// <param name="port">Port number</param>
        public HttpServerLanlalixV2(HttpsSyroTraV2 httpSyroTraV2, IPAddress address, int port) : base(address, port)
        {
            App.Log.Debug("HttpServerLanlalixV2.HttpServerLanlalixV2 ()");
            _httpSyroTraV2 = httpSyroTraV2;
        }

        protected override TcpSession CreateSession() {
            App.Log.Debug("HttpServerLanlalixV2.CreateSession ()");
            return new HttpLanlalixSessionV2(_httpSyroTraV2);
        }

        protected override void OnError(SocketError error)
        {
            App.Log.Info("HttpServerLanlalixV2.OnError ()");
            _httpSyroTraV2.OnError(error, this);
        }

        protected override void OnStarted()
        {
            App.Log.Debug("HttpServerLanlalixV2.OnStarted ()");
        }

        protected override void OnStopped()
        {
            App.Log.Debug("HttpServerLanlalixV2.OnStopped ()");
        }
    }
    /// <summary>
    /// Owns both servers, the current certificate and the processor. It is the single request
    /// handler that both kinds of session call into.
    /// </summary>
    public class HttpsSyroTraV2 : IHttpsServer
    {
        /// <summary>
        /// Set by Setup; every request that is not a pre-flight is passed to it.
        /// </summary>
        public IHttpServerProcessor _httpServerProcessor;

        public HttpsServerLanlalixV2 _httpsServer;
        public HttpServerLanlalixV2 _httpServer;
        /// <summary>
        /// Set by Setup and replaced on each certificate-change event, always before the HTTPS
        /// server is rebuilt from it.
        /// </summary>
        public X509Certificate2 _x509Certificate2;

        /// <summary>
        /// Both ports are stored unsigned and cast to int when the servers are built.
        /// </summary>
        public uint _httpPort;
        public uint _httpsPort;

        /// <summary>
        /// Starts at -1, so the first build in Start brings it to 0 and each later rebuild adds
        /// one. For example, two certificate changes give 2, which GetDebugString reports as "rs:
        /// 2;".
        /// </summary>
        public int _httpsRestartCounter = -1;

        public HttpsSyroTraV2() { App.Log.Debug("HttpsSyroTraV2.HttpsSyroTraV2 ()"); }

        /// <summary>
        /// setup - only called once at startup
        /// 
        /// should be used to do anything that needs to be done only once like creating
        /// ports or starting services in Windows
        /// </summary>
        /// <param name="httpPort">http port</param>
        /// <param name="httpsPort">https port</param>
        /// <param name="httpServerProcessor"></param>
        public void Setup(uint httpPort, uint httpsPort, IHttpServerProcessor httpServerProcessor)
        {
            App.Log.Debug("HttpsSyroTraV2.Setup () - Start");
            _httpServerProcessor = httpServerProcessor;
            _httpPort = httpPort;
            _httpsPort = httpsPort;

            try
            {
                App.Log.Debug("Try to setup https server-cert");
                // If fetching the certificate throws, the error is logged and Setup still returns
                // normally, with _x509Certificate2 left unchanged. If it returns null, the field
                // stays null.
                _x509Certificate2 = HttpsTlsCertificateManager.Instance.GetTlsCert();
                if(_x509Certificate2 == null)
                {
                    App.Log.Warning("## No Tls-Certificate");
                } else
                {
                    App.Log.Info("TLS-Certificate: s/n: " + _x509Certificate2.GetSerialNumberString() + " - valid till: " + _x509Certificate2.GetExpirationDateString());
                }
                App.Log.Debug("Nice, https server sucessfully set up!");
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in setting up the https server-cert");
                App.Log.Error(" ex: " + ex.Message);
            }

            App.Log.Debug("HttpsSyroTraV2.Setup () - Stop");
        }

        public void Start()
        {
            App.Log.Debug("HttpsSyroTraV2.Start () - Start");

            try
            {
                App.Log.Debug($"Try to setup http server on port {_httpPort}");
                // Binds on all interfaces; the loopback restriction is applied per request in the
                // session, not at bind time.
                _httpServer = new HttpServerLanlalixV2(this, IPAddress.Any, (int)_httpPort);
                App.Log.Debug("Nice, http server sucessfully set up!");
                App.Log.Debug("Try to start http server....");
                _httpServer.Start();
                App.Log.Info($"Nice! http server sucessfully started (s:{_httpServer.IsStarted})");
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in starting the http server");
                App.Log.Error(" ex: " + ex.Message);
            }

            // The HTTPS server is built and started whether or not the HTTP server came up.
            // forceStart makes it start even though no earlier HTTPS server was running.
            RestartHttpsServer(true);
            // Subscribing after the first build means each later certificate change rebuilds the
            // server through onHttpsServerCertChanged.
            HttpsTlsCertificateManager.Instance.HttpsSslCertificateChanged += onHttpsServerCertChanged;

            App.Log.Debug("HttpsSyroTraV2.Start () - Stop");
        }

        public void Stop()
        {
            App.Log.Debug("HttpsSyroTraV2.Stop () - Start");

            // Each server is stopped in its own try block, so a failure stopping HTTP does not
            // keep HTTPS from stopping. Servers that were never created are skipped.
            try
            {
                if (_httpServer != null)
                {
                    _httpServer.Stop();
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error while stopping the http server");
                App.Log.Error(" ex: " + ex.Message);
            }

            try
            {
                if (_httpsServer != null)
                {
                    _httpsServer.Stop();
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error while stopping the https server");
                App.Log.Error(" ex: " + ex.Message);
            }
            App.Log.Debug("HttpsSyroTraV2.Stop () - Stop");
        }

        private void onHttpsServerCertChanged(X509Certificate2 x509Certificate)
        {
            App.Log.Info("HttpsSyroTraV2.onHttpsServerCertChanged () - Start");
            // The certificate must be stored before the rebuild, because RestartHttpsServer reads
            // _x509Certificate2 to build the SSL context.
            _x509Certificate2 = x509Certificate;
            RestartHttpsServer(true);
            App.Log.Info("HttpsSyroTraV2.onHttpsServerCertChanged () - Stop");
        }

        /// <summary>
        /// Replaces the HTTPS server with a newly built one, because the SSL context is fixed when
        /// a server is constructed. A running server is stopped first. The new one is started if
        /// the old one was running or forceStart is set; otherwise it is only created.
        /// </summary>
        private void RestartHttpsServer(bool forceStart)
        {
            App.Log.Debug("HttpsSyroTraV2.RestartHttpsServer () - Start");

            bool isRunning = false;

            try
            {
                if( _httpsServer != null )
                {
                    isRunning = _httpsServer.IsStarted;
                }
                App.Log.Debug($" - isStarted: {isRunning}");
                App.Log.Debug($" - forceStart: {forceStart}");

                if (isRunning)
                {
                    App.Log.Debug($" stopping https server....: {isRunning}");
                    _httpsServer.Stop();
                    App.Log.Debug(" https server stopped");
                    // Waits one second after stopping before the new server binds the same port.
                    Thread.Sleep(1000);
                }
            }
            catch(Exception e)
            {
                App.Log.Warning($"## Exception while stopping https server. e={e.Message}");
            }

            // The counter is incremented even when the stop above or the rebuild below fails.
            _httpsRestartCounter++;
            App.Log.Debug($" increasing restart counter to {_httpsRestartCounter}");

            try
            {
                App.Log.Debug("Try to setup context (1)...");
                // Only TLS 1.2 is offered. The context takes whatever certificate is stored, which
                // is null if Setup found none.
                SslContext context = new SslContext(SslProtocols.Tls12, _x509Certificate2);
                App.Log.Debug("Try to setup https server...");
                _httpsServer = new HttpsServerLanlalixV2(this, context, IPAddress.Any, (int)_httpsPort);

                // A stopped old server is never restarted as it was; the freshly built object is
                // the one that gets started.
                if (isRunning || forceStart)
                {
                    App.Log.Debug("Try to restart https server...");
                    _httpsServer.Start();

                    App.Log.Debug("Nice, restarted!");
                }
            }
            catch (Exception ex)
            {
                App.Log.Error($"## Exception while restarting https server. e={ex.Message}");
            }

            App.Log.Debug("HttpsSyroTraV2.RestartHttpsServer () - Stop");

        }
        /// <summary>
        /// Shared handler for both session kinds. It fills httpResponse from the request and
        /// returns it, and it is the only place the processor is called.
        /// </summary>
        public HttpResponse OnReceivedRequest(HttpRequest request, HttpResponse httpResponse, bool isHttps, object sessionObj)
        {
            try
            {
                App.Log.Debug("HttpsSyroTraV2.OnReceivedRequest () - Start");
                App.Log.Debug(" - url: " + request.Url);
                App.Log.Debug($" - https: {isHttps}");
                App.Log.Debug(" - methode: " + request.Method);

                // check if we have a pre-flight
                if (request.Method == "OPTIONS")
                {
                    App.Log.Debug("This is a pre-flight.");

                    // Pre-flights are answered directly with an empty 200 body, and the processor
                    // is not called. Access-Control-Max-Age 600 lets a browser reuse this answer
                    // for 600 seconds, i.e. ten minutes.
                    httpResponse = httpResponse.MakeGetResponse("", "text/plain; charset=UTF-8");
                    httpResponse.SetHeader("Access-Control-Allow-Origin", "*");
                    httpResponse.SetHeader("Access-Control-Max-Age", "600");
                }
                else
                {
                    // _context stays null because NetCoreServer provides no HttpListenerContext;
                    // only the URL, the body text and the scheme flag reach the processor.
                    HttpSyroTraRequest httpReq = new HttpSyroTraRequest()
                    {
                        _url = request.Url,
                        _requestData = request.Body,
                        _isHttps = isHttps,
                        _context = null
                    };

                    App.Log.Debug(" Start Process..");

                    HttpSyroTraResponse httpRes = _httpServerProcessor.Process(httpReq);

                    App.Log.Debug(" Setting up response..");

                    // MakeGetResponse builds a 200 response from the processor's body and content
                    // type, and the processor's extra headers are added on top of it.
                    httpResponse = httpResponse.MakeGetResponse(httpRes._responseData, httpRes._contentType);

                    foreach (var header in httpRes._headerDataList)
                    {
                        httpResponse.SetHeader(header.Key, header.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in HttpsSyroTraV2.OnReceivedRequest (0)");
                App.Log.Error(" ex: " + ex.Message);
                App.Log.Error(" st: " + ex.StackTrace);

                // Any exception above becomes an error response that carries the CORS origin
                // header, so a browser caller can read it. This path returns early and skips the
                // status log.
                httpResponse = httpResponse.MakeErrorResponse("Internal Error", HttpStatusCode.InternalServerError.ToString());
                httpResponse.SetHeader("Access-Control-Allow-Origin", "*");
                return httpResponse;
            }
            App.Log.Info(string.Format(" http status: {0}", httpResponse.Status));
            App.Log.Info("-------------------------------------------------------");

            App.Log.Debug("HttpsSyroTraV2.OnReceivedRequest () - Stop");
            return httpResponse;
        }

        public string GetDebugString()
        {
            return $"rs: {_httpsRestartCounter};";
        }

        public void OnReceivedRequestError(HttpRequest request, string error, object sessionObj)
        {
            Console.WriteLine("Request error: " + error);
        }

        public void OnError(SocketError error, object sessionObj)
        {
            Console.WriteLine($"HTTPS server caught an error: {error}");
        }

        public X509Certificate2 GetServerCert()
        {
            return _x509Certificate2;
        }

        public bool IsStarted(bool https)
        {
            bool res = false;

            // Reports false for a server that has not been created yet.
            if (https)
            {
                if (_httpsServer != null)
                {
                    res = _httpsServer.IsStarted;
                }
            }
            else
            {
                if (_httpServer != null)
                {
                    res = _httpServer.IsStarted;
                }
            }
            return res;
        }
    }
}
