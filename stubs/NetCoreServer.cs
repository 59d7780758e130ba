// Stand-in for the NetCoreServer package, which no registry here serves: own code, written from
// what src/lanlalixDispatcherService/HttpsLanlalixSessionV2.cs calls, and nothing more. A server
// listens on its socket and serves each connection on a thread of its own: it reads each HTTP/1.1
// request, hands it to the session's OnReceivedRequest and writes the response it is handed.
// HTTPS wraps the connection in SslStream with the context's certificate and protocols.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace NetCoreServer
{
    public class SslContext
    {
        public SslProtocols Protocols { get; }
        public X509Certificate2 Certificate { get; }

        public SslContext(SslProtocols protocols, X509Certificate2 certificate)
        {
            Protocols = protocols;
            Certificate = certificate;
        }
    }

    public class HttpRequest
    {
        public string Method { get; internal set; }
        public string Url { get; internal set; }
        public string Body { get; internal set; }
    }

    public class HttpResponse
    {
        private List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private string _body = "";

        public int Status { get; private set; }

        public HttpResponse MakeGetResponse(string body, string contentType)
        {
            return Make(HttpStatusCode.OK, body, contentType);
        }

        /// <summary>
        /// status names the HttpStatusCode, e.g. "InternalServerError".
        /// </summary>
        public HttpResponse MakeErrorResponse(string content, string status)
        {
            return Make(Enum.Parse<HttpStatusCode>(status), content, "text/plain; charset=UTF-8");
        }

        public HttpResponse SetHeader(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        private HttpResponse Make(HttpStatusCode status, string body, string contentType)
        {
            Status = (int)status;
            _body = body ?? "";
            _headers.Clear();
            return SetHeader("Content-Type", contentType);
        }

        internal byte[] GetBytes()
        {
            byte[] body = Encoding.UTF8.GetBytes(_body);
            StringBuilder head = new StringBuilder($"HTTP/1.1 {Status} {(HttpStatusCode)Status}\r\n");
            foreach (KeyValuePair<string, string> header in _headers)
            {
                head.Append($"{header.Key}: {header.Value}\r\n");
            }
            head.Append($"Content-Length: {body.Length}\r\n\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            byte[] result = new byte[headBytes.Length + body.Length];
            headBytes.CopyTo(result, 0);
            body.CopyTo(result, headBytes.Length);
            return result;
        }
    }

    /// <summary>
    /// The listening part that HttpServer and HttpsServer share.
    /// </summary>
    public abstract class ServerBase
    {
        private IPAddress _address;
        private int _port;
        private Socket _listener;

        public bool IsStarted { get; private set; }

        protected ServerBase(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        /// <summary>
        /// Unlike NetCoreServer, which returns false when already started, this stub binds again
        /// without checking IsStarted.
        /// </summary>
        public bool Start()
        {
            Socket listener = new Socket(_address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Bind(new IPEndPoint(_address, _port));
            listener.Listen(100);
            _listener = listener;
            IsStarted = true;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            OnStarted();
            return true;
        }

        /// <summary>
        /// Unlike NetCoreServer, which returns false when the server is not started, this stub
        /// always returns true.
        /// </summary>
        public bool Stop()
        {
            IsStarted = false;
            _listener?.Close();
            OnStopped();
            return true;
        }

        protected virtual void OnError(SocketError error)
        {
        }

        protected virtual void OnStarted()
        {
        }

        protected virtual void OnStopped()
        {
        }

        internal abstract void Serve(Socket socket);

        private void Accept(Socket listener)
        {
            while (IsStarted)
            {
                try
                {
                    Socket socket = listener.Accept();
                    new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                }
                catch (SocketException ex)
                {
                    if (IsStarted)
                    {
                        OnError(ex.SocketErrorCode);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
    }

    public class HttpServer : ServerBase
    {
        public HttpServer(IPAddress address, int port) : base(address, port)
        {
        }

        protected virtual TcpSession CreateSession()
        {
            return new HttpSession(this);
        }

        internal override void Serve(Socket socket)
        {
            CreateSession().Run(socket, new NetworkStream(socket, true));
        }
    }

    public class HttpsServer : ServerBase
    {
        private SslContext _context;

        public HttpsServer(SslContext context, IPAddress address, int port) : base(address, port)
        {
            _context = context;
        }

        protected virtual SslSession CreateSession()
        {
            return new HttpsSession(this);
        }

        /// <summary>
        /// A failed handshake, e.g. without a certificate, only closes the connection.
        /// </summary>
        internal override void Serve(Socket socket)
        {
            SslStream sslStream = new SslStream(new NetworkStream(socket, true));
            try
            {
                sslStream.AuthenticateAsServer(_context.Certificate, false, _context.Protocols, false);
            }
            catch (Exception)
            {
                sslStream.Dispose();
                return;
            }
            CreateSession().Run(socket, sslStream);
        }
    }

    /// <summary>
    /// One connection: reads requests until the peer closes it.
    /// </summary>
    public abstract class SessionBase
    {
        private Stream _stream;

        public Socket Socket { get; private set; }
        public HttpResponse Response { get; } = new HttpResponse();

        /// <summary>
        /// Unlike NetCoreServer, which queues the bytes and sends them asynchronously, this stub
        /// writes and flushes on the calling thread before it returns.
        /// </summary>
        public bool SendResponseAsync(HttpResponse response)
        {
            byte[] data = response.GetBytes();
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
            return true;
        }

        protected virtual void OnReceivedRequest(HttpRequest request)
        {
        }

        protected virtual void OnReceivedRequestError(HttpRequest request, string error)
        {
        }

        protected virtual void OnError(SocketError error)
        {
        }

        internal void Run(Socket socket, Stream stream)
        {
            Socket = socket;
            _stream = stream;
            try
            {
                using (BufferedStream input = new BufferedStream(stream))
                {
                    while (ReadRequest(input))
                    {
                    }
                }
            }
            catch (IOException ex) when (ex.InnerException is SocketException socketEx)
            {
                OnError(socketEx.SocketErrorCode);
            }
            catch (Exception)
            {
            }
            finally
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// Reads the request line, the headers and the body; false once the connection is at its
        /// end or the request can't be read.
        /// </summary>
        private bool ReadRequest(BufferedStream input)
        {
            string requestLine = ReadLine(input);
            if (requestLine == null)
            {
                return false;
            }

            string[] parts = requestLine.Split(' ');
            HttpRequest request = new HttpRequest() { Method = parts[0], Url = parts.Length > 1 ? parts[1] : "" };
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/"))
            {
                OnReceivedRequestError(request, $"Invalid request line: {requestLine}");
                return false;
            }

            int contentLength = 0;
            string header;
            while ((header = ReadLine(input)) != "")
            {
                if (header == null)
                {
                    return false;
                }
                int pos = header.IndexOf(':');
                if (pos > 0 && header.Substring(0, pos).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    && !int.TryParse(header.Substring(pos + 1).Trim(), out contentLength))
                {
                    OnReceivedRequestError(request, $"Invalid header: {header}");
                    return false;
                }
            }
            byte[] body = new byte[contentLength];
            input.ReadExactly(body);
            request.Body = Encoding.UTF8.GetString(body);

            OnReceivedRequest(request);
            return true;
        }

        /// <summary>
        /// A line without its CR LF; null at the end of the connection.
        /// </summary>
        private static string ReadLine(BufferedStream input)
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = input.ReadByte()) != '\n')
            {
                if (b == -1)
                {
                    return null;
                }
                line.Add((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }
    }

    public class TcpSession : SessionBase
    {
    }

    public class HttpSession : TcpSession
    {
        /// <summary>
        /// The server argument is ignored here, while NetCoreServer keeps it as the session's
        /// Server.
        /// </summary>
        public HttpSession(HttpServer server)
        {
        }
    }

    public class SslSession : SessionBase
    {
    }

    public class HttpsSession : SslSession
    {
        /// <summary>
        /// As with HttpSession, the server argument is dropped; NetCoreServer stores it as the
        /// session's Server.
        /// </summary>
        public HttpsSession(HttpsServer server)
        {
        }
    }
}
