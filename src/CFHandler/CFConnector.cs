using System;
using System.Threading;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    /// <summary>
    /// Is a singleton class. Take full responsibility of CFActiveX Wrapper.
    /// Only have one instance of Class CCFActiveXWrapper
    /// Include the Start Thread of CCFActiveXWrapper
    /// </summary>
    internal sealed class CFConnector : IDisposable
    {
        /// <summary>
        /// Set once by Dispose to let the STA thread release its wrapper and end.
        /// </summary>
        private readonly EventWaitHandle _compatWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);
        /// <summary>
        /// Lets the constructor wait until the STA thread has tried to create the wrapper, whether
        /// that succeeded or not.
        /// </summary>
        private readonly EventWaitHandle _compatCreateDoneWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

        private readonly Thread _compatCheckStaThread;
        private static readonly object SLock = new object();
        private static CFConnector _instance;

        private CCFActiveXWrapper _compatibilityCheckingWrapperInstance;

        /// <summary>
        /// The compatibility wrapper is created on its own STA thread because the ActiveX component
        /// needs a single-threaded apartment; construction blocks until that is done.
        /// </summary>
        private CFConnector()
        {
            CCFActiveXWrapper.InitializeMFC();

            _compatCheckStaThread = new Thread(CompatCheckStaThreadMethod) {Name = "CheckCompatibility"};
            _compatCheckStaThread.SetApartmentState(ApartmentState.STA);
            _compatCheckStaThread.Start();
            _compatCreateDoneWaitHandle.WaitOne();
        }

        /// <summary>
        /// CFConnector Instance.
        /// </summary>
        public static CFConnector Instance
        {
            get
            {
                lock (SLock)
                {
                    // Creation happens under SLock so only one instance and one STA thread ever
                    // exist.
                    return _instance ?? (_instance = new CFConnector());
                }
            }
        }

        /// <summary>
        /// All freed here.
        /// </summary>
        public void Dispose()
        {
            // Device status loading must finish first, otherwise it may still hold an ActiveX
            // wrapper while MFC is uninitialized.
            FetchDeviceStatus.WaitDone();
            _compatWaitHandle.Set();
            // The STA thread must release its wrapper before MFC is uninitialized.
            _compatCheckStaThread.Join();
            CCFActiveXWrapper.UnInitializeMFC();
            _compatWaitHandle.Close();
            _compatCreateDoneWaitHandle.Close();

            _compatCheckStaThread.Abort();

            if (_compatibilityCheckingWrapperInstance == null)
            {
                return;
            }

            _compatibilityCheckingWrapperInstance.Dispose();
            _compatibilityCheckingWrapperInstance = null;
        }

        /// <summary>
        /// Returns null instead of throwing when the ActiveX component cannot be created, so
        /// callers must check.
        /// </summary>
        public CCFActiveXWrapper GetWrapper()
        {
            try
            {
                return new CCFActiveXWrapper();
            }
            catch (CFActiveXException e)
            {
                LogHelper.OutputLog("Cannot initialize instance of CF ActiveX wrapper",LogEventLevel.Error, e, true);
                return null;
            }
        }

        public CCFActiveXWrapper GetWrapper(CMessageBoxCallbackAccess callbackAccess)
        {
            try
            {
                return new CCFActiveXWrapper(callbackAccess);
            }
            catch (CFActiveXException e)
            {
                LogHelper.OutputLog("Cannot initialize instance of CFActiveX (with message callback)", LogEventLevel.Error, e, true);
                return null;
            }
        }

        private void CompatCheckStaThreadMethod()
        {
            try
            {
                _compatibilityCheckingWrapperInstance = new CCFActiveXWrapper();
            }
            catch (CFActiveXException e)
            {
                LogHelper.OutputLog("Cannot initialize instance of ActiveX for compatibility checking", LogEventLevel.Error, e, true);
                // An exception was thrown here and CreateDoneMutex must be unlocked, otherwise a deadlock is
                // happening in CFConnector.Dispose().
                // This is a workaround, only workingaround this issue in case the ActiveX or Cip Tools is not installed
                // to get all the other things working. If the ActiveX or Cip Tools is not installed the user
                // will see any messages, but this is currently the behaviour anyway.
                // A better solution than this workaround is to get this mutexed thing out and work asynchronously.
                _compatCreateDoneWaitHandle.Set();
                return;
            }

            _compatCreateDoneWaitHandle.Set();

            // Keeps the wrapper alive on this thread until Dispose signals.
            _compatWaitHandle.WaitOne();

            _compatibilityCheckingWrapperInstance?.destroyInstance();
            _compatibilityCheckingWrapperInstance = null;
        }

        /// <summary>
        /// Safely get the CCFActiveXWrapper instance of other class.
        /// </summary>
        public CCFActiveXWrapper GetCompatWrapperInstance()
        {
            return _compatibilityCheckingWrapperInstance;
        }

        /// <summary>
        /// Call the VerifyNVSCompatibility method of CFActiveX to check compatibility between device and firmware.
        /// </summary>
        /// <param name="deviceKey">The electronic Key of device.</param>
        /// <param name="nvsIdentityKeys">All the NVS Identity Keys which will be checked.</param>
        /// <param name="validateMask">Validate Mask is a bit mask which controls what will be checked, see more in CF SDK.</param>
        public bool VerifyNvsCompatibility(DotNetElectronicKey deviceKey, System.Collections.Generic.List<DotNetElectronicKey> nvsIdentityKeys, ushort validateMask)
        {
            // Also false when the compatibility wrapper could not be created, so a missing
            // component reads as incompatible.
            if (deviceKey == null || nvsIdentityKeys == null || _compatibilityCheckingWrapperInstance == null)
            {
                return false;
            }

            return _compatibilityCheckingWrapperInstance.CheckDeviceWithFirmwareCompatibility(deviceKey, nvsIdentityKeys, validateMask) != 0;
        }
    }
}
