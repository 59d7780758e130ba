/*
 * Test host shared by every test class. It starts the program once, in a fresh XDG data folder
 * seeded with a generated certificate transfer file, then feeds the window typed lines through
 * Console.In and records Console.Out. A loopback download server serves whatever TransferFile
 * holds at the time. Mark, Output and WaitForOutput let a test read only the output written after
 * a given point. Test parallelization is off because all tests share this one program, its
 * sessions and its console.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using syroTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ixratia.Tests
{
    /// <summary>
    /// Starts the program once, as its users do, in a temporary data folder: NSApplication.Main
    /// with typed input and captured output. The data folder holds a c.dat made here, and
    /// TlsCertUrl points at a loopback download server that serves TransferFile.
    /// </summary>
    public static class TheProgram
    {
        public const string CERT_PASSWORD = "<TLS_CERT_PASSWORD>";

        public static X509Certificate2 StartCert;
        public static byte[] StartTransferFile;
        /// <summary>
        /// Volatile because the download thread reads it while tests assign it; null makes that
        /// server answer 404.
        /// </summary>
        public static volatile byte[] TransferFile;

        private static BlockingCollection<string> __typed = new BlockingCollection<string>();
        private static StringWriter __output = new StringWriter();
        /// <summary>
        /// Lazy runs StartProgram once across all test classes, and concurrent callers wait for
        /// that single run.
        /// </summary>
        private static Lazy<bool> __started = new Lazy<bool>(StartProgram);

        public static void Start()
        {
            Assert.True(__started.Value);
        }

        private static bool StartProgram()
        {
            // This must come before every GetLanlalixDataDir call, so that the data folder lies
            // inside the new temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ixratia-tests-").FullName);
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            Directory.CreateDirectory(ParameterManager.GetLanlalixDataDir());
            StartTransferFile = MakeTransferFile(out StartCert);
            File.WriteAllBytes(ParameterManager.GetLanlalixDataDir() + "c.dat", StartTransferFile);
            // The parameter files are written before the program starts, so they are in place when
            // it first reads them.
            File.WriteAllText(ParameterManager.GetLanlalixDataDir() + "TlsCertUrl.param", $"http://127.0.0.1:{StartDownloadServer()}/c.dat");
            File.WriteAllText(ParameterManager.GetLanlalixDataDir() + "TlsCertCheckForNew.param", "1");

            Console.SetIn(new TypedInput());
            // The output is synchronized because the program's thread and the test threads both
            // write to it.
            Console.SetOut(TextWriter.Synchronized(__output));
            new Thread(() => AppKit.NSApplication.Main(new string[0])) { IsBackground = true }.Start();
            // Mark 0 searches the output from its start, so a title line written before this wait
            // is still found.
            WaitForOutput("window: title ixratia", 0);
            return true;
        }

        /// <summary>
        /// A zip whose entry "1" is a PKCS#12 certificate for localhost, as the manager reads it.
        /// </summary>
        public static byte[] MakeTransferFile(out X509Certificate2 cert)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Starting the validity a day back keeps the certificate valid despite small clock
                // differences.
                cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            }
            MemoryStream zip = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
            using (Stream entry = archive.CreateEntry("1").Open())
            {
                entry.Write(cert.Export(X509ContentType.Pfx, CERT_PASSWORD));
            }
            // ToArray is called only after the archive is disposed, because disposing writes the
            // zip's central directory.
            return zip.ToArray();
        }

        /// <summary>
        /// The certificate that serves an HTTPS request, which must answer like the HTTP route.
        /// </summary>
        public static X509Certificate2 ServedCertificate()
        {
            X509Certificate2 served = null;
            // The callback accepts the self-signed certificate, which would otherwise fail
            // validation, and records it for comparison.
            HttpClientHandler handler = new HttpClientHandler() { ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => { served = new X509Certificate2(cert); return true; } };
            string answer = new HttpClient(handler).GetStringAsync("https://127.0.0.1:8801/ecs.system?COMMAND=VERSION").Result;
            Assert.Equal(0, (int)JObject.Parse(answer)["status"]);
            return served;
        }

        /// <summary>
        /// The port is released again before it is returned, so it is only likely to be free when
        /// used.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static int StartDownloadServer()
        {
            int port = FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    // TransferFile is read once per request, so one response never mixes two
                    // files.
                    byte[] file = TransferFile;
                    context.Response.StatusCode = file == null ? 404 : 200;
                    context.Response.OutputStream.Write(file ?? new byte[0]);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return port;
        }

        /// <summary>
        /// A line typed into the window.
        /// </summary>
        public static void Type(string line)
        {
            __typed.Add(line);
        }

        public static int Mark()
        {
            // The mark is the length of the output so far; Output(mark) returns only what was
            // written after it.
            return __output.ToString().Length;
        }

        public static string Output(int mark)
        {
            return __output.ToString().Substring(mark);
        }

        public static void WaitForOutput(string text, int mark)
        {
            WaitFor(() => Output(mark).Contains(text), "output: " + text);
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // The condition is polled every 50 ms for up to 30 seconds; after that the failing
            // assert throws.
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// OPEN for the application through the providers, answering the access dialog in the window.
        /// </summary>
        public static JObject Open(string appName, string answer)
        {
            int mark = Mark();
            // ProcessExec blocks until the dialog is answered, so it runs on another task. The app
            // name appearing in the output marks the moment the dialog is waiting for a typed
            // line.
            Task<string> request = Task.Run(() => RequestManager.ProcessExec("/ecs.system?COMMAND=OPEN&APPNAME=" + appName, ""));
            WaitForOutput(" " + appName, mark);
            Type(answer);
            return JObject.Parse(request.Result);
        }

        public static void CloseAllSessions()
        {
            foreach (SessionManager.SessionObj session in SessionManager.__sessionManager._sessionList)
            {
                SessionManager.__sessionManager.CloseSession(session.SessionId);
            }
        }

        private class TypedInput : TextReader
        {
            public override string ReadLine()
            {
                // Take blocks until a test types a line, so the program's reads wait for the test.
                return __typed.Take();
            }
        }
    }
}
