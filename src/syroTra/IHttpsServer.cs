/*
 * Contract for a server that is given separate HTTP and HTTPS ports plus a request processor, and
 * that can report its running state per protocol.
 */
using System.Security.Cryptography.X509Certificates;

namespace syroTra
{
    public interface IHttpsServer
    {
        void Setup(uint httpPort, uint httpsPort, IHttpServerProcessor httpServerProcessor);
        void Start();
        void Stop();
        bool IsStarted(bool https);
        X509Certificate2 GetServerCert();
        string GetDebugString();
    }
}
