/*
 * Keeps a static in-memory list of registered sessions, each keyed by a tid string and tied to a
 * session id and a callback, and decides from that list which tid to use. Register replaces any
 * entry with the same tid. The lookups return the first match and dump the whole list to the debug
 * log when none is found. GetTidMode returns the parameter-defined tid when one is set; otherwise
 * it derives the tid and a status from the session types of the entries. On macOS, Setup registers
 * a single entry under the configured tid with session id 1.
 */
using System;
using System.Collections.Generic;
using BRABENIA;
using syroTra;

namespace lanlalixWtsDispatcher
{
	public static class TidManager
{
		#region types
		/// <summary>
		/// Result of GetTidMode. It starts as tid "multiple" with status TidNoActiveStations, and
		/// GetTidMode sets status 0 whenever it settles on a tid value.
		/// </summary>
		public class TidMode
		{
			public string _tid;
			public int _status;
			public TidMode()
			{
				_status=(int)LanlalixException.EReason.TidNoActiveStations;
				_tid="multiple";
			}
			
			public string Tid
			{
				get
				{
					return _tid;
				}
			}
		}

		public class TidObj
		{
			public string _tid;
			public DateTime _registered;
			public DateTime _lastTimeChecked;
			public ILanlalixWtsDispatcherServiceCallback _callBack;
			public int _wtsSessionId;
			public string _sessionName;
			public bool _delete;
			public System.Threading.Mutex _lockingMutexObj;

			public System.Threading.Mutex LockObj{
				get{
					return _lockingMutexObj;
				}
			}
			
			public TidObj(string tid, ILanlalixWtsDispatcherServiceCallback callBack, int wtsSessionId, string sessionName)
			{
				_tid=tid;
				_callBack=callBack;
				_registered=DateTime.Now;
				_lastTimeChecked = DateTime.Now;
				_wtsSessionId=wtsSessionId;
				_sessionName=sessionName;
				OpenLockObj();
				
			}
			
			public void OpenLockObj()
			{
			}
			
			public bool isTid(string tid)
			{
				return (_tid == tid);
			}

			/// <summary>
			/// Reports success for any timeout without taking a lock.
			/// </summary>
			public bool DoLock(int timeSpan)
			{
				return true;
			}

			public bool DoUnLock()
			{
				return true;
			}
		}
		#endregion

		public static List<TidObj> _tidList=new List<TidObj>();
		
		public static TidObj Register(string tid, ILanlalixWtsDispatcherServiceCallback _callBack, int wtsSessionId, string sessionName)
		{
			CheckTidsAlive();
			
			// Registering a tid again replaces the old entry, so the new callback and session id
			// take effect.
			if(GetTidObj(tid)!=null)
			{
				UnRegister(tid);
			}
			TidObj tidObj=new TidObj(tid, _callBack, wtsSessionId, sessionName);
			_tidList.Add(tidObj);
			return tidObj;
		}
		
		public static void UnRegister(string tid)
		{
			CheckTidsAlive();
			for(int i=0; i<_tidList.Count; i++)
			{
				if(_tidList[i].isTid(tid))
				{
					_tidList.RemoveAt(i);
				}
			}
 		}
		
		public static TidObj GetTidObj(string tid)
		{
			for(int i=0; i<_tidList.Count; i++)
			{
				if(_tidList[i].isTid(tid))
				{
					return _tidList[i];
				}
			}
			DumpTidListToLog();
			return null;
		}

		public static TidObj GetTidObjForWtsSesessionId(Int32 wtsSessionId)
		{
			for(int i=0; i<_tidList.Count; i++)
			{
				if(_tidList[i]._wtsSessionId==wtsSessionId)
				{
					return _tidList[i];
				}
			}
			DumpTidListToLog();
			return null;
		}

		public static int CheckTidsAlive()
		{
			return 0;
		}

		#region tid mode

		public static TidMode GetTidMode()
		{
			App.Log.Info ("TidManager.GetTidMode() - Start");
			int numAll=0, numNormal=0;
			Int32 activeConsoleSesionId=-1;
			string firstTid="";
			// iterate over all sessions and count them
			TidMode tidMode=new TidMode();
			
			CheckTidsAlive();

			string paramTidMode = ParameterManager.GetParamTidMode ();
			// A non-empty parameter overrides the session-based choice completely and gives status
			// 0.
			if ( paramTidMode != "" )
			{
				App.Log.Info (string.Format("Using registry defined tidMode={0}", paramTidMode));
				tidMode._status = 0;
				tidMode._tid = paramTidMode;
				return tidMode;
			}

			activeConsoleSesionId=SysInfo.GetActiveConsoleSessionId();
			App.Log.Debug(string.Format("activeConsoleSesionId={0}", activeConsoleSesionId));

			App.Log.Debug("enumerating Sessions:");
			foreach(TidObj tidObj in _tidList)
			{
				SysInfo.WtsSessionData dat = SysInfo.GetWtsSessionData (tidObj._wtsSessionId);

				App.Log.Debug(" - session:: prot="+dat._protocolType.ToString());
				// Console sessions are counted only in numNormal and then skipped. Every other
				// protocol, unknown ones included, counts in numAll and becomes firstTid, so
				// firstTid ends up as the last non-console entry.
				switch(dat._protocolType)
				{
				case SysInfo.WtsSessionData.ProtocolType.CONSOLE:
					numNormal++;
					continue; // skip this one
				case SysInfo.WtsSessionData.ProtocolType.ICA:
				case SysInfo.WtsSessionData.ProtocolType.RDP:
				default:
					break;

				}

				firstTid=tidObj._tid;
				numAll++;
				
			}
			if(numAll==0) // only console sessions - use the active one
			{
				if(activeConsoleSesionId!=-1)
				{
					// The active console's tid is used only if that session id is registered;
					// otherwise the status reports no active console.
					TidObj tidObj=GetTidObjForWtsSesessionId(activeConsoleSesionId);
					if(tidObj!=null)
					{
						tidMode._tid=tidObj._tid;
						tidMode._status=0;
					}
					else
					{
						tidMode._status=(int)LanlalixException.EReason.TidNoActiveConsole;
					}
				}
				else
				{
					tidMode._status=(int)LanlalixException.EReason.TidNoActiveConsole;
				}
			}
			else if(numAll==1 && numNormal==0)
			{
				// Exactly one remote session and no console session: for example, a single RDP
				// entry gives its tid with status 0.
				tidMode._status=0;
				tidMode._tid=firstTid;
			}
			else
			{
				// Any other mix keeps the default tid "multiple" but with status 0. For example,
				// one RDP entry plus one console entry gives numAll 1 and numNormal 1.
				tidMode._status=0;
			}
			
			
			// An empty list overrides the result above: numAll is 0 in that case, so the
			// TidNoActiveConsole status is replaced by tid "none" with status 0.
			if(_tidList.Count==0)
			{
				tidMode._status=0;
				tidMode._tid="none";
			}

			App.Log.Info (string.Format("TidManager.GetTidMode(tid={0}, status={1}) - Stop", tidMode._tid, tidMode._status));

			return tidMode;
		}

		public static int GetTidCountForProtocolType(SysInfo.WtsSessionData.ProtocolType protocolType)
		{
			int cnt = 0;
			foreach(TidObj tidObj in _tidList)
			{
				// Each entry's protocol is looked up from its session id on every call; nothing is
				// cached.
				SysInfo.WtsSessionData dat = SysInfo.GetWtsSessionData (tidObj._wtsSessionId);

				if (protocolType==dat._protocolType)
				{
					++cnt;
				}
			}
			return cnt;
		}
		#endregion

		public static void DumpTidListToLog()
		{
			App.Log.Debug("---------------------------------");
			App.Log.Debug(string.Format("Dumping TID list ({0} items):", _tidList.Count));
			foreach(TidObj tidObj in _tidList)
			{
				App.Log.Debug("------------");
				SysInfo.WtsSessionData dat = SysInfo.GetWtsSessionData (tidObj._wtsSessionId);

				App.Log.Debug(string.Format(" + SessionID: {0}", dat._sessionId));
				App.Log.Debug(string.Format(" + UserName:  {0}", dat._userName));
				App.Log.Debug(string.Format(" + DomainName:{0}", dat._domainName));
				App.Log.Debug(string.Format(" + Protocol:  {0}", dat._protocolType));
				App.Log.Debug(string.Format(" + Protocol:  {0}", dat._connectState));
			}

			App.Log.Debug("---------------------------------");
		}

		/// <summary>
		/// macOS specific setup
		/// </summary>
		public static void Setup()
		{
			SetupTidObjectForMac ();
		}

		public static void SetupTidObjectForMac()
		{
			// The configured tid comes from the tid-mode parameter, so on macOS GetTidMode returns
			// this same value whenever it is non-empty.
			syroTra.LanlalixDataManager.Instance.SyroTraConfigData.Tid =  syroTra.ParameterManager.GetParamTidMode();
			// Session id 1 and a fixed session name are used. Running setup again replaces the
			// entry, because Register first removes any entry with the same tid.
			TidManager.Register(
				syroTra.LanlalixDataManager.Instance.SyroTraConfigData.Tid, 
				syroTra.LanlalixDataManager.Instance.MacOSLanlalixWtsDispatcherServiceCallbackObj, 
				1, // ->  wts session id
				"theOneAndOnly-macOS");
		}
		
	}
}
