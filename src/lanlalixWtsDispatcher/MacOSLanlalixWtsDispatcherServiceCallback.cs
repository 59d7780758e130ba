/*
 * Answers dispatcher callbacks on macOS. Requests run in-process through
 * RequestManager.ProcessExec, the sync term and tid are empty, and liveness is always reported as
 * true.
 */
namespace lanlalixWtsDispatcher
{

	public class MacOSLanlalixWtsDispatcherServiceCallback : ILanlalixWtsDispatcherServiceCallback
{
		public string SyncTerm()
		{
			return "";	
		}

		public string ProcessRequest(string uri, string dataIn)
		{
			return syroTra.RequestManager.ProcessExec(uri, dataIn);
		}

		public string GetTid()
		{
			return "";	
		}

		public bool IsAlive()
		{
			return true;	
		}
	}
}
