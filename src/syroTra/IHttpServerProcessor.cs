/*
 * Single-method contract that turns an HttpSyroTraRequest into an HttpSyroTraResponse.
 */
using NetCoreServer;

namespace syroTra
{
    public interface IHttpServerProcessor
    {
        HttpSyroTraResponse Process(HttpSyroTraRequest httpServerRequest);
    }
}
