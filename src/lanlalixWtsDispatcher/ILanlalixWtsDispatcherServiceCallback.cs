/*
 * Callback contract for term sync, URI-based string request processing, tid lookup and a liveness
 * check.
 */
namespace lanlalixWtsDispatcher
{
    public interface ILanlalixWtsDispatcherServiceCallback
    {
        string SyncTerm();
        string ProcessRequest(string uri, string dataIn);
        string GetTid();
        bool IsAlive();
    }
}
