using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Threading;
using BRABENIA;
using syroTra;

namespace lanlalixDispatcherService
{
    class HttpsSyroTraV1 : IHttpsServer
    {
	    Thread                  _serverThread;
	    string                  _rootDirectory;
		HttpListener            _listener;
		uint                    _port;
		uint                    _portSsl;
        /// <summary>
        /// Read by Listen to tell a shutdown exception from a real error; Stop must set it before
        /// stopping the listener.
        /// </summary>
        bool                    _endThreads;
        IHttpServerProcessor    _httpServerProcessor;
		
        public uint Port
        {
            get { return _port; }
            private set { }
        }

        public uint PortSsl
        {
            get { return _portSsl; }
            private set { }
        }

        public HttpsSyroTraV1() { }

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
            _httpServerProcessor = httpServerProcessor;
            Initialize("", httpPort, httpsPort);
        }

        public void Start()
        {
            // Setup has already started the listener through Initialize.
            if (_serverThread != null && _serverThread.IsAlive)
            {
                return;
            }
            _serverThread = new Thread(this.Listen);
            _serverThread.Start();
        }

        public void Stop()
        {
            _endThreads = true;
            // Stopping the listener makes the blocked GetContext throw; the listener thread then
            // sees the flag and exits.
            _listener.Stop();
            // Waits for the listener thread to end, then pauses one second.
            _serverThread.Join();
            Thread.Sleep(1000);
        }

        private void Initialize(string path, uint port, uint portSsl)
	    {
            App.Log.Info(string.Format("Initializing HTTP/S Server with port {0}/{1}", port, portSsl));
            _endThreads = false;
            _rootDirectory = path;
		    _port = port;
            _portSsl = portSsl;
		    _serverThread = new Thread(this.Listen);
		    _serverThread.Start();
	    }

	    private void Listen()
	    {
			try
			{
				_listener = new HttpListener();
				// The "*" host matches any host name, so one listener serves plain HTTP on _port
				// and HTTPS on _portSsl.
				_listener.Prefixes.Add("http://*:" + _port.ToString() + "/");
                _listener.Prefixes.Add("https://*:" + _portSsl.ToString() + "/");
				_listener.Start();
				while (true)
				{
					try
					{
						// Blocks until a request arrives. Each request runs on its own thread, so
						// a slow processor does not hold up accepting the next one.
						HttpListenerContext context = _listener.GetContext();
						Thread thread = new Thread(Process);
						thread.Start(context);
					}
					catch (Exception ex)
					{
						if (_endThreads)
						{
							App.LogInfo("Stopping HTTP Server(1)");
							// Rethrown during shutdown so that the outer catch ends the loop and
							// with it the thread.
							throw ex;
						}
						else
						{
							// Errors outside shutdown are logged and the loop keeps accepting.
							App.Log.Error("#Error in SimpleHTTPServer.Listen(0)");
							App.Log.Error(" ex: " + ex.Message);
							App.Log.Error(" st: " + ex.StackTrace);
						}
					}
				}
			}
			catch (Exception ex)
			{
				if(_endThreads)
				{
					App.LogInfo("Stopping HTTP Server(2)");	
				}
				else
				{
					App.Log.Error("#Error in SimpleHTTPServer.Listen(1)");
					App.Log.Error(" ex: " + ex.Message);
					App.Log.Error(" st: " + ex.StackTrace);
				}
			}
			
	    }

	    private void Process(object contextInp)
	    {
			HttpListenerContext context = null;
            try
            {
                App.Log.Info("-------------------------------------------------------");
                UTF8Encoding encoderUTF = new UTF8Encoding();

                context = (HttpListenerContext)contextInp;
                string remoteIp = context.Request.RemoteEndPoint.Address.ToString();

                // A non-local peer is turned into an exception, so it gets the 500 response from
                // the catch below.
                if (remoteIp != "127.0.0.1")
                {
                    App.Log.Error($"#ERROR Request not from 127.0.0.1 but from {remoteIp}");
                    throw new Exception($"Inv. Request from {remoteIp}");
                }

                // The whole request body is read into one string before processing starts.
                string data = new StreamReader(context.Request.InputStream).ReadToEnd();

                HttpSyroTraRequest httpReq = new HttpSyroTraRequest()
                {
                    _url = context.Request.RawUrl,
                    _requestData = data,
                    _context = context
                };

                HttpSyroTraResponse httpRes = _httpServerProcessor.Process(httpReq);

                // ContentLength64 is the byte count of the UTF-8 encoding, not the character
                // count. For example, a body "ä" is one character but two bytes.
                byte[] buffer = encoderUTF.GetBytes(httpRes._responseData);

                // Every response that reaches this point is sent with status 200, whatever the
                // processor's content.
                context.Response.StatusCode = 200;
                context.Response.ContentType = httpRes._contentType;
                context.Response.ContentLength64 = buffer.Length;

                foreach(var header in httpRes._headerDataList)
                {
                    context.Response.AddHeader(header.Key, header.Value);
                }

                context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                context.Response.OutputStream.Flush();
            }
            catch (Exception ex)
		    {
			    App.Log.Error("#Error in SimpleHTTPServer.Process (0)");
                App.Log.Error(" ex: " + ex.Message);
                App.Log.Error(" st: " + ex.StackTrace);
                try
                {
                    // Only the status and the CORS header are set on failure; the body stays
                    // empty.
                    context.Response.StatusCode = 500;
                    context.Response.AddHeader("Access-Control-Allow-Origin", "*");
                }
                catch (Exception exResponse)
                {
                    // the headers may already be sent, e.g. when the client left during the write
                    App.Log.Error(" response: " + exResponse.Message);
                }
            }
            App.Log.Info(string.Format("http status: {0}", context.Response.StatusCode));
            App.Log.Info("-------------------------------------------------------");
            try
            {
                // Closing the output stream completes the response on both the success path and
                // the error path.
                context.Response.OutputStream.Close();
            }
            catch (ObjectDisposedException)
            {
                // Stop closed the listener, and with it this response, while it was answered
                App.Log.Info("Response closed by stopping the HTTP Server");
            }
	    }

        public X509Certificate2 GetServerCert()
        {
            // This server keeps no certificate object, so there is none to report.
            return null;
        }

        public string GetDebugString()
        {
            return ";";
        }

        public bool IsStarted(bool https)
        {
            // The https argument is not consulted. Both protocols share one listener, so its state
            // answers for both.
            return _listener != null && _listener.IsListening;
        }
    }
}
