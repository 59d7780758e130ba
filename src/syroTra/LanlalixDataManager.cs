/*
 * Holds one process-wide set of shared objects: the configuration data, the UI object, a
 * dispatcher callback and a request manager. All are created once when the static instance is
 * initialised, and later accessed through read-only properties.
 */
using lanlalixWtsDispatcher;
using ProviderSystem;

namespace syroTra
{
    class LanlalixDataManager
    {
        /// <summary>
        /// The instance is created eagerly during static initialisation, so the constructor's
        /// objects exist before the first Instance access returns.
        /// </summary>
        static LanlalixDataManager __instance = new LanlalixDataManager();

        private SyroTraConfigData      _lanlalixConfigData;
        private ILanlalixUI                   _lanlalixUI;
        private MacOSLanlalixWtsDispatcherServiceCallback   _macOsDispatcherDummyCallback;
        private RequestManager              _macOsRequestManager;

        public static LanlalixDataManager Instance
        {
            get {
                return __instance;
            }
        }

        /// <summary>
        /// The constructor is public, so code can still create separate instances that do not share
        /// these objects with Instance.
        /// </summary>
        public LanlalixDataManager()
        {
            _lanlalixConfigData           = new SyroTraConfigData();
            // The tray status is forced to SystrayAlways on every construction, whatever value
            // SyroTraConfigData would otherwise start with.
            _lanlalixConfigData.SystrayStatus = SyroTraConfigData.ESystrayStatus.SystrayAlways;

            _lanlalixUI                   = new LanlalixUiMacOs();
            _macOsDispatcherDummyCallback     = new MacOSLanlalixWtsDispatcherServiceCallback();
            _macOsRequestManager        = new RequestManager();


        }

        public SyroTraConfigData SyroTraConfigData
        {
            get 
            {
                return _lanlalixConfigData;
            }
        }

        public ILanlalixUI LanlalixUI
        {
            get 
            {
                return _lanlalixUI;
            }
        }

        public MacOSLanlalixWtsDispatcherServiceCallback MacOSLanlalixWtsDispatcherServiceCallbackObj
        {
            get 
            {
                return _macOsDispatcherDummyCallback;
            }
        }

        public RequestManager MacOsRequestManager
        {
            get 
            {
                return _macOsRequestManager;
            }
        }
        
    }
}
