/*
 * Runs one firmware flash of one device as an asynchronous task. The constructor turns the device
 * and revision items into a settings struct and records every value that fails to parse as an
 * error bit. ExecuteAsyncThread checks those bits, then runs MakeTask on an STA thread and blocks
 * on a wait handle until that thread reports a result. While MakeTask drives the ActiveX wrapper
 * and polls its progress, a second monitor thread passes wrapper prompts to ResponseRequired and
 * returns the answer given through UserEntry. When the wrapper waits for a reset signal, the flash
 * raises Suspended and blocks until Resume releases it. Report then stores the outcome per device
 * path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations;
using TELVEVIO.InfoPlatform.Services.TaskManager;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    /// <summary>
    /// State is shared across three threads without locks: the caller of ExecuteAsyncThread, Resume
    /// and UserEntry, the STA flash thread, and the monitor thread. Each of these fields is written
    /// by one thread and polled by another.
    /// </summary>
    public sealed class FlashTask : IAsyncTask, IDisposable
    {
        #region Members

        /// <summary>
        /// Created in MakeTask and bound to the callback access. It stays null until then, which
        /// Resume checks.
        /// </summary>
        private CCFActiveXWrapper _activeXWrapper;
        /// <summary>
        /// Polled by MonitorCallback for prompts. Its memory points are freed only after the
        /// monitor thread has been joined.
        /// </summary>
        private CMessageBoxCallbackAccess _callbackAccess;
        private Thread _staThread;
        /// <summary>
        /// Set on every exit path of MakeTask and in the finally of ExecuteAsyncThread. It ends the
        /// monitor loop.
        /// </summary>
        private bool _done;
        /// <summary>
        /// A value below 2 counts as success. Every failure path stores 2, and a completed flash
        /// stores the wrapper's Status.
        /// </summary>
        private int _flashResult;
        /// <summary>
        /// A second call to ExecuteAsyncThread only waits for the first run to signal and does not
        /// flash again.
        /// </summary>
        private bool _alreadyStarted;
        private readonly string _devicePath;

        /// <summary>
        /// Starts as Canceled. The constructor fills the device and revision fields,
        /// ExecuteAsyncThread adds the start time, and Report adds the finish time and outcome.
        /// </summary>
        readonly FlashReport _flashReport = new FlashReport();

        /// <summary>
        /// Written by UserEntry from another thread. The monitor waits until it is not None,
        /// forwards it, then sets it back to None for the next prompt.
        /// </summary>
        private MessageButton _userInput;

        /// <summary>
        /// Manual reset and never reset here, so once set it stays signalled. Later waits,
        /// including a repeated ExecuteAsyncThread call, return at once.
        /// </summary>
        private ManualResetEvent _waitHandle;
        /// <summary>
        /// Blocks both the flash loop and the monitor while the device waits for its reset signal,
        /// and Resume sets it. Nothing here resets it, so after the first Resume later waits on it
        /// return immediately.
        /// </summary>
        private ManualResetEvent _waitResetHandle;

        /// <summary>
        /// Moves from Running to Waiting when the flash loop sees the wrapper waiting for reset, to
        /// ReRunning in Resume, and back to Running on the next normal poll.
        /// </summary>
        private WaitingResetSignalStatus _waitingResetSignalStatus;

        public string ProgressInfo { get; private set; }
        /// <summary>
        /// Percentage taken from the wrapper's PercentCompleted during the poll loop.
        /// </summary>
        public byte Progress { get; private set; }

        public string ReferenceKey
        {
            // Falls back to the constructor's device path when the device had no physical FQN, for
            // example when the device item was null.
            get { return _flashThreadSettings.PhysicalFqn ?? _devicePath; }
        }

        public CancellationTokenSource TokenSource { get; set; }

        /// <summary>
        /// Number of one-second retries of the device ping before flashing anyway, so at most about
        /// 15 extra seconds.
        /// </summary>
        private const int MaxRetryPingNum = 15;
        /// <summary>
        /// Added to the caller's wait in Resume, so maxWaitingSeconds 30 becomes 50.
        /// </summary>
        private const int SynchronizedPowerUpDelaySeconds = 20;

        private const string WaitingResetMessage =
            "Waiting for other devices to complete before device will be reset.";

        /// <summary>
        /// A readonly struct field, so its members can only be assigned or passed as out arguments
        /// inside the constructor, which is where every write happens.
        /// </summary>
        private readonly FlashSettings _flashThreadSettings;

        #endregion

        /// <summary>
        /// Either item may be null. A missing device or revision does not throw here but leaves
        /// error bits that make FetchParams refuse the flash.
        /// </summary>
        public FlashTask(IItem revision, IItem device, string devicePath, bool postponeReset = false)
        {
            ProgressInfo = "Fetching flash parameters";
            // Stays Canceled until Report records a real outcome.
            _flashReport.Status = FlashStatus.Canceled;
            _flashThreadSettings.ErrorMask = 0;

            _flashThreadSettings.PostponeReset = postponeReset;

            if (device != null)
            {
                // Each failed parse leaves the out field at 0 and sets its own error bit, so
                // several bad values add up in one mask.
                if (ushort.TryParse(device["VendorID"].ToString(), out _flashThreadSettings.DeviceVendor) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceVendorBit;
                if (ushort.TryParse(device["ProductCode"].ToString(), out _flashThreadSettings.DeviceProductCode) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceProductCodeBit;
                if (ushort.TryParse(device["ProductType"].ToString(), out _flashThreadSettings.DeviceProductType) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceProductTypeBit;
                _flashThreadSettings.PhysicalFqn = device.PhysicalFqn;
                _flashThreadSettings.DeviceName = device.Name;
                _flashThreadSettings.DeviceDisplayName = device.DisplayName;
                _flashThreadSettings.DevicePath = device["Path"].ToString();
                if (byte.TryParse(device["HwMajor"].ToString(), out _flashThreadSettings.DeviceHardwareMajor) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceHwMajorBit;
                if (byte.TryParse(device["HwMinor"].ToString(), out _flashThreadSettings.DeviceHardwareMinor) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceHwMinorBit;
                if (byte.TryParse(device["MajorRevision"].ToString(), out _flashThreadSettings.DeviceFirmwareMajor) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceFwMajorBit;
                if (byte.TryParse(device["MinorRevision"].ToString(), out _flashThreadSettings.DeviceFirmwareMinor) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorDeviceFwMinorBit;

                _flashReport.DeviceName = device.DisplayName;
                // The null-conditional reads let missing properties pass through as null instead
                // of throwing.
                _flashReport.SerialNumber = FlashReports.GetHexSerialNumber(device.Properties["SerialNum"]?.ToString());
                _flashReport.DevicePath = device.Properties["Path"]?.ToString();
                _flashReport.OriginalRevision = FlashReports.GetFormattedDeviceRevision(
                    _flashThreadSettings.DeviceFirmwareMajor, _flashThreadSettings.DeviceFirmwareMinor);

                // A device whose Type property is "3" takes its sub-device index from Address, and
                // a failed parse leaves index 0. Every other device uses index 1.
                bool isRacked = string.Compare(device.Properties["Type"]?.ToString(),
                    "3", StringComparison.OrdinalIgnoreCase) == 0;
                if (isRacked)
                    ushort.TryParse(device.Properties["Address"]?.ToString(), out _flashThreadSettings.SubDeviceIndex);
                else
                    _flashThreadSettings.SubDeviceIndex = 1;

                var runningMode = PlugIn.GetApplicationRunningMode();
                // In Engineering mode a non-zero sub-minor revision is appended, so a sub-minor of
                // "7" adds ".7" to the original revision text.
                if (runningMode == RunningMode.Engineering)
                {
                    string subMinorRev = device.Properties["SubMinorRevision"]?.ToString() ?? "0";
                    if (string.Compare(subMinorRev, "0", StringComparison.OrdinalIgnoreCase) != 0)
                        _flashReport.OriginalRevision += "." + subMinorRev;
                }

                // Replaced only when exactly one lifecycle entity comes back, its FQN matches the
                // device case-insensitively, and its lifecycle is valid.
                _flashReport.DeviceLifecycle = "Not available";
                List<DeviceLifecycleEntity> lifecycleEntities = DeviceLifecycle.GetLifecycleEntities(
                    DeviceLifecycle.CreateDeviceLifecycleDataList(new List<string> {device.PhysicalFqn}));
                if (lifecycleEntities != null && lifecycleEntities.Count == 1
                    && String.Compare(lifecycleEntities[0].DeviceFqn, device.PhysicalFqn, StringComparison.OrdinalIgnoreCase) == 0
                    && !DeviceLifecycle.IsLifecycleInvalid(lifecycleEntities[0].Lifecycle))
                {
                    _flashReport.DeviceLifecycle = lifecycleEntities[0].Lifecycle;
                }
            }
            else
            {
                // Sets every bit except the two firmware bits: 0xFFFF & ~0xC00 = 0xF3FF. This
                // covers all device bits, and the revision check below adds the firmware bits.
                _flashThreadSettings.ErrorMask = 0xFFFF & ~FlashSettings.ErrorBadFirmware;
            }

            _devicePath = devicePath;

            if (revision != null)
            {
                if (short.TryParse(revision["MajorRevision"].ToString(), out _flashThreadSettings.FirmwareMajorRevision) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorFirmwareMajorBit;
                if (short.TryParse(revision["MinorRevision"].ToString(), out _flashThreadSettings.FirmwareMinorRevision) == false)
                    _flashThreadSettings.ErrorMask |= FlashSettings.ErrorFirmwareMinorBit;
                _flashThreadSettings.RevisionName = revision["NewRevision"].ToString();
                _flashThreadSettings.FirmwarePath = revision["FilePath"].ToString();
                _flashReport.NewRevision = revision.Properties["Version"]?.ToString();
                _flashReport.ScriptFilePath = revision.Properties["FilePath"]?.ToString();
                // Computed after the device values so their IDs can be matched against the
                // revision's identity keys. With a null device the IDs are all 0.
                _flashThreadSettings.FirmwareElectronicKey =
                    GetCompatibleIdentityElectronicKey(revision, _flashThreadSettings.DeviceVendor, _flashThreadSettings.DeviceProductType, _flashThreadSettings.DeviceProductCode);

                // IsInBundle stays false unless the property parses as a boolean.
                if (bool.TryParse(revision.Properties["IsInBundle"]?.Value?.ToString(), out bool inBundle))
                    _flashThreadSettings.IsInBundle = inBundle;
                _flashThreadSettings.FileNameInBundle = revision.Properties["FileNameInBundle"]?.Value?.ToString() ?? string.Empty;
            }
            else
            {
                _flashThreadSettings.ErrorMask |= FlashSettings.ErrorBadFirmware;
            }

            // Read once here and passed later to FlashDevice.
            _flashThreadSettings.NetworkLatency = GetNetworkLatency();

            Progress = 0;
            // Both handles start unsignalled, so waits block until the flash thread or Resume sets
            // them.
            _waitHandle = new ManualResetEvent(false);
            _waitResetHandle = new ManualResetEvent(false);
            _activeXWrapper = null;
            ProgressInfo = "Pending for process";
        }

        /// <summary>
        /// Returns false when any error bit is set and logs which group caused it. If both groups
        /// are set, ProgressInfo ends with the firmware text because it is assigned last. For
        /// example, a mask of 0x01 from a bad vendor gives "Device not found.".
        /// </summary>
        private bool FetchParams()
        {
            if (_flashThreadSettings.ErrorMask != 0)
            {
                var sb = new System.Text.StringBuilder("Can't flash device ");
                sb.Append(_flashThreadSettings.DeviceName);
                sb.Append(" on the path ");
                sb.Append(_flashThreadSettings.DevicePath);
                sb.Append(".");
                if ((_flashThreadSettings.ErrorMask & FlashSettings.ErrorBadDevice) != 0)
                {
                    sb.Append(" There are bad device parameters.");
                    ProgressInfo = "Device not found.";
                }

                if ((_flashThreadSettings.ErrorMask & FlashSettings.ErrorBadFirmware) != 0)
                {
                    sb.Append(" Firmware data are corrupted.");
                    ProgressInfo = "Firmware revision not found.";
                }

                LogHelper.OutputLog(sb.ToString(), LogEventLevel.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on its own thread from MakeTask and checks the callback access every 400 ms until
        /// _done. It waits without limit for UserEntry, and MakeTask joins this thread, so
        /// finishing the flash also waits for any pending answer.
        /// </summary>
        private void MonitorCallback()
        {
            while (_done == false)
            {
                // While the device waits for its reset signal, the monitor blocks with the flash
                // loop until Resume sets the handle.
                if (_waitingResetSignalStatus == WaitingResetSignalStatus.Waiting)
                    _waitResetHandle?.WaitOne();

                string prompt = _callbackAccess.Prompt;
                if (prompt.Length > 0)
                {
                    bool started = FlashInterruptNotification.Start();
                    string notification = $"FlashInterruptNotification start as '{started}'";
                    LogHelper.OutputLog(notification);

                    _callbackAccess.FreePrompt();
                    uint messageButtons = _callbackAccess.MessageButtons;
                    // ParseMessageInfo reads the message text, so it must run before FreeMessage
                    // releases it.
                    var mArgs = ParseMessageInfo(messageButtons);
                    _callbackAccess.FreeMessage();

                    mArgs.Prompt = prompt;
                    ResponseRequired?.Invoke(this, mArgs);

                    while (_userInput == MessageButton.None)
                    {
                        Thread.Sleep(400);
                    }

                    // Passing the answer back lets the wrapper continue. Clearing the input
                    // afterwards makes the next prompt wait for a fresh answer.
                    _callbackAccess.UserResponse = (uint) _userInput;
                    _userInput = MessageButton.None;
                }

                Thread.Sleep(400);
            }
        }

        /// <summary>
        /// Splits the wrapper's MessageBox-style flags into a button set and an icon using separate
        /// masks. For example, MB_YESNO combined with MB_ICONQUESTION gives Yes, No and Question.
        /// An unknown button type falls back to a single Ok, and an unknown icon leaves Icon at its
        /// default.
        /// </summary>
        private MessageEventArgs ParseMessageInfo(uint status)
        {
            MessageEventArgs mArgs = new MessageEventArgs {Message = _callbackAccess.Message};

            switch (status & CCFActiveXWrapper.MB_TYPEMASK)
            {
                case CCFActiveXWrapper.MB_ABORTRETRYIGNORE:
                    mArgs.Buttons = new MessageButton[3];
                    mArgs.Buttons[0] = MessageButton.Abort;
                    mArgs.Buttons[1] = MessageButton.Retry;
                    mArgs.Buttons[2] = MessageButton.Ignore;
                    break;
                case CCFActiveXWrapper.MB_YESNOCANCEL:
                    mArgs.Buttons = new MessageButton[3];
                    mArgs.Buttons[0] = MessageButton.Yes;
                    mArgs.Buttons[1] = MessageButton.No;
                    mArgs.Buttons[2] = MessageButton.Cancel;
                    break;
                case CCFActiveXWrapper.MB_OKCANCEL:
                    mArgs.Buttons = new MessageButton[2];
                    mArgs.Buttons[0] = MessageButton.Ok;
                    mArgs.Buttons[1] = MessageButton.Cancel;
                    break;
                case CCFActiveXWrapper.MB_RETRYCANCEL:
                    mArgs.Buttons = new MessageButton[2];
                    mArgs.Buttons[0] = MessageButton.Retry;
                    mArgs.Buttons[1] = MessageButton.Cancel;
                    break;
                case CCFActiveXWrapper.MB_YESNO:
                    mArgs.Buttons = new MessageButton[2];
                    mArgs.Buttons[0] = MessageButton.Yes;
                    mArgs.Buttons[1] = MessageButton.No;
                    break;
                default:
                    mArgs.Buttons = new MessageButton[1];
                    mArgs.Buttons[0] = MessageButton.Ok;
                    break;
            }

            switch (status & CCFActiveXWrapper.MB_ICONMASK)
            {
                case CCFActiveXWrapper.MB_ICONHAND:
                    mArgs.Icon = MessageIcon.Hand;
                    break;
                case CCFActiveXWrapper.MB_ICONQUESTION:
                    mArgs.Icon = MessageIcon.Question;
                    break;
                case CCFActiveXWrapper.MB_ICONEXCLAMATION:
                    mArgs.Icon = MessageIcon.Exclamation;
                    break;
                case CCFActiveXWrapper.MB_ICONASTERISK:
                    mArgs.Icon = MessageIcon.Asterisk;
                    break;
            }

            return mArgs;
        }

        /// <summary>
        /// Runs on the STA thread. Each early failure sets ProgressInfo, destroys the wrapper,
        /// stores result 2, sets _done and signals _waitHandle so the waiting caller can throw.
        /// These early exits happen before the monitor thread exists, so nothing needs joining.
        /// </summary>
        private void MakeTask()
        {
            CFConnector instance = CFConnector.Instance;

            _callbackAccess = GetCallbackAccess();
            _activeXWrapper = instance.GetWrapper(_callbackAccess);

            if (_activeXWrapper == null || !_activeXWrapper.IsInitialized)
            {
                ProgressInfo = $"Flash device failed - cannot initialize ActiveX - error {_activeXWrapper?.LastError ?? 0}";
                _activeXWrapper?.destroyInstance();
                _flashResult = 2;
                _done = true;
                _waitHandle.Set();
                return;
            }
            
            ProgressInfo = "Processing firmware";
            Changed?.Invoke(this, EventArgs.Empty);

            // A bundle and a single file both yield a list of scripts, and the chosen entry is
            // used for the flash.
            var scriptSlimList = _flashThreadSettings.IsInBundle
                ? _activeXWrapper.GetNVSScriptSlimsFromBundle(_flashThreadSettings.FirmwarePath)
                : _activeXWrapper.GetNVSScriptSlimsFromFile(_flashThreadSettings.FirmwarePath);
            if (scriptSlimList == null || scriptSlimList.Count == 0)
            {
                ProgressInfo = $"Flash device failed - firmware revision {_flashThreadSettings.FirmwareMajorRevision}.{_flashThreadSettings.FirmwareMinorRevision:D3} not found on the disk";
                _activeXWrapper.destroyInstance();
                _flashResult = 2;
                _done = true;
                _waitHandle.Set();
                return;
            }

            // Outside a bundle the first script is used. In a bundle the first script whose name
            // matches FileNameInBundle case-insensitively is chosen, and with no match the index
            // ends equal to Count.
            int targetRevisionIndex = 0;
            if (_flashThreadSettings.IsInBundle)
            {
                for (; targetRevisionIndex < scriptSlimList.Count; targetRevisionIndex++)
                {
                    if (String.Compare(_flashThreadSettings.FileNameInBundle, scriptSlimList[targetRevisionIndex].fileNameInBundle, StringComparison.OrdinalIgnoreCase) == 0)
                        break;
                }
            }

            // Releases every script except the target. When nothing matched, the index equals
            // Count, so all of them are released before the check below.
            for (int i = 0; i < scriptSlimList.Count; i++)
            {
                if (i != targetRevisionIndex)
                    scriptSlimList[i].FreeUnmanagedScript();
            }

            if (targetRevisionIndex == scriptSlimList.Count)
            {
                ProgressInfo = $"Flash device failed - firmware revision {_flashThreadSettings.FirmwareMajorRevision}.{_flashThreadSettings.FirmwareMinorRevision:D3} not found on the disk";
                _activeXWrapper.destroyInstance();
                _flashResult = 2;
                _done = true;
                _waitHandle.Set();
                return;
            }

            // The device's current identity, used only for the compatibility check. FlashDevice
            // receives the separate key chosen from the revision.
            DotNetElectronicKey eKey = new DotNetElectronicKey
            {
                vendorID = _flashThreadSettings.DeviceVendor,
                productCode = _flashThreadSettings.DeviceProductCode,
                productType = _flashThreadSettings.DeviceProductType,
                firmwareMajor = _flashThreadSettings.DeviceFirmwareMajor,
                firmwareMinor = _flashThreadSettings.DeviceFirmwareMinor,
                hardwareMajor = _flashThreadSettings.DeviceHardwareMajor,
                hardwareMinor = _flashThreadSettings.DeviceHardwareMinor
            };

            var runningMode = PlugIn.GetApplicationRunningMode();
            // Device compatibility is enforced only in Standard mode. Other modes flash without
            // this check.
            if (runningMode == RunningMode.Standard && !scriptSlimList[targetRevisionIndex].CheckCompatibilityOfDevice(eKey))
            {
                ProgressInfo = "Flash device failed - firmware is not compatible with chosen device";
                _activeXWrapper.destroyInstance();
                _flashResult = 2;
                _done = true;
                scriptSlimList[targetRevisionIndex].FreeUnmanagedScript();
                _waitHandle.Set();
                return;
            }

            // For a bundle the log shows "bundle path:file name", otherwise just the file path.
            string sourceLocation =  _flashThreadSettings.IsInBundle 
                ? $"{_flashThreadSettings.FirmwarePath}:{_flashThreadSettings.FileNameInBundle}"
                : _flashThreadSettings.FirmwarePath;
            string logMessage =
                $"Flash device '{_flashThreadSettings.DevicePath}' with firmware '{sourceLocation}'";
            LogHelper.OutputLog(logMessage, LogEventLevel.Information);

            // Started only once a script is ready, so prompts raised during FlashDevice and the
            // poll loop reach ResponseRequired.
            Thread monitor = new Thread(MonitorCallback)
            {
                Name = $"CallBack Monitor: {_flashThreadSettings.DeviceName}"
            };
            monitor.Start();

            ProgressInfo = "Processing device";
            Changed?.Invoke(this, EventArgs.Empty);
            
            try
            {
                var all = RSLEWrapper.BrowseProvider.Instance.GetAllProperties(_flashThreadSettings.DevicePath,
                    _flashThreadSettings.SubDeviceIndex, out var errorCode);
                // A null result or a non-zero error code counts as unreachable. The countdown in
                // ProgressInfo runs from 15 down to 1, once per second.
                if (all == null || errorCode != 0u)
                {
                    int i = 0;
                    for (; i < MaxRetryPingNum; i++)
                    {
                        ProgressInfo = $"Waiting for connection to the device ({MaxRetryPingNum - i})";
                        LogHelper.OutputLog($"{ProgressInfo} with code {errorCode}", LogEventLevel.Warning);
                        Changed?.Invoke(this, EventArgs.Empty);
                        Thread.Sleep(TimeSpan.FromSeconds(1));

                        all = RSLEWrapper.BrowseProvider.Instance.GetAllProperties(_flashThreadSettings.DevicePath,
                            _flashThreadSettings.SubDeviceIndex, out errorCode);
                        if (all != null && errorCode == 0u)
                            break;
                    }

                    // Equality holds only when the loop ran out without a successful ping.
                    if (i == MaxRetryPingNum)
                    {
                        ProgressInfo = "Cannot ping device, trying to flash device anyway";
                        LogHelper.OutputLog($"{ProgressInfo} with code {errorCode}", LogEventLevel.Warning);
                        Changed?.Invoke(this, EventArgs.Empty);
                    }
                }

                int status = _activeXWrapper.FlashDevice(scriptSlimList[targetRevisionIndex],
                    _flashThreadSettings.DevicePath, _flashThreadSettings.SubDeviceIndex,
                    _flashThreadSettings.FirmwareElectronicKey, _flashThreadSettings.PostponeReset, _flashThreadSettings.NetworkLatency);
                ProgressInfo = $"Flashing {_flashThreadSettings.DeviceDisplayName}";
                Changed?.Invoke(this, EventArgs.Empty);
                
                // A zero status from FlashDevice means the flash never started. The exception is
                // handled by the catch below, which stores result 2.
                if (status == 0)
                {
                    throw new Exception("Flash process failed to initialize");
                }

                int count = 0;
                while (_activeXWrapper.FlashDone == false)
                {
                    // The first poll that finds the wrapper waiting switches Running to Waiting,
                    // raises Suspended and blocks on the reset handle. Later waiting polls,
                    // including those after Resume, only sleep 100 ms until the wrapper stops
                    // waiting.
                    if (_activeXWrapper.IsWaitingResetSignal() == true)
                    {
                        if (_waitingResetSignalStatus == WaitingResetSignalStatus.Running)
                        {
                            _waitingResetSignalStatus = WaitingResetSignalStatus.Waiting;

                            Suspended?.Invoke(this, EventArgs.Empty);

                            ProgressInfo = WaitingResetMessage;
                            Changed?.Invoke(this, EventArgs.Empty);

                            count = 0;

                            _waitResetHandle?.WaitOne();
                        }

                        Thread.Sleep(100);
                    }
                    else
                    {
                        string msg = _activeXWrapper.Message;
                        if (!string.IsNullOrEmpty(msg))
                            ProgressInfo = msg;

                        Progress = (byte) _activeXWrapper.PercentCompleted;
                        // The first normal poll after Resume raises Resumed and Changed once, then
                        // returns to Running.
                        if (_waitingResetSignalStatus == WaitingResetSignalStatus.ReRunning)
                        {
                            Resumed?.Invoke(this, EventArgs.Empty);
                            Changed?.Invoke(this, EventArgs.Empty);
                        }
                        _waitingResetSignalStatus = WaitingResetSignalStatus.Running;

                        // Changed is raised only every 500 normal polls, so with the 1 ms sleep
                        // listeners get an update at most about every half second.
                        count++;
                        if (count >= 500)
                        {
                            count %= 500;
                            Changed?.Invoke(this, EventArgs.Empty);
                        }

                        // Invoking an empty action at Background priority lets queued dispatcher
                        // work of higher priority run on this STA thread before the next poll.
                        Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
                        Thread.Sleep(1);
                    }
                }

                _flashResult = _activeXWrapper.Status;
                // Status values 0 and 1 count as finished. Anything else shows the wrapper's error
                // message, which FlashProcessFinished later throws.
                ProgressInfo = (_flashResult < 2) ? "Flash finished" : _activeXWrapper.ErrorMessage;
                _activeXWrapper.destroyInstance();
                scriptSlimList[targetRevisionIndex].FreeUnmanagedScript();
            }
            catch (Exception ex)
            {
                // The wrapper may already have been destroyed before the exception, so it is
                // destroyed only if it is still initialized.
                if (_activeXWrapper.IsInitialized)
                {
                    _activeXWrapper.destroyInstance();
                }
                scriptSlimList[targetRevisionIndex].FreeUnmanagedScript();

                logMessage =
                    $"Internal Error during Flashing device '{_flashThreadSettings.PhysicalFqn}' with revision '{_flashThreadSettings.RevisionName}'";
                LogHelper.OutputLog(logMessage, LogEventLevel.Error, ex);

                ProgressInfo = ex.Message;

                _flashResult = 2;
            }

            // _done must be set before the join, or the monitor loop would never end. The callback
            // memory is freed only after the monitor stops reading it, and the caller is released
            // last.
            _done = true;
            monitor.Join();
            _callbackAccess.FreeMemoryPoints();
            _waitHandle.Set();
        }

        /// <summary>
        /// Blocks the calling thread rather than awaiting. A result below 2 returns a completed
        /// task with _done, and any other result throws with ProgressInfo as the message.
        /// </summary>
        private Task<bool> FlashProcessFinished()
        {
            _waitHandle.WaitOne();
            if (_flashResult < 2) //Done for now, but can't be disregarded finally until all devices are finished
                return Task.FromResult(_done);

            throw new Exception(ProgressInfo);
        }

        public async Task ExecuteAsyncThread()
        {
            // A repeated call waits for the first run and returns without rethrowing its error.
            if (_alreadyStarted)
            {
                _waitHandle.WaitOne();
                return;
            }

            _flashReport.StartDateTime = DateTimeOffset.UtcNow;
            _alreadyStarted = true;

            string logMessage =
                $"Flashing device '{_flashThreadSettings.DeviceName}' with revision '{_flashThreadSettings.RevisionName}'";
            LogHelper.OutputLog(logMessage, LogEventLevel.Information);
            ProgressInfo = $"Flashing device {_flashThreadSettings.DeviceName} with revision {_flashThreadSettings.RevisionName}";
            bool bExceptionFromFlashProcess = false;
            try
            {
                // Every failure path reaches the catch: awaiting a task built with
                // Task.FromException rethrows its exception.
                if (FetchParams())
                {
                    _staThread = new Thread(MakeTask)
                    {
                        Name = $"Flashing {_flashThreadSettings.DeviceName}"
                    };
                    _staThread.SetApartmentState(ApartmentState.STA);
                    _staThread.Start();
                    // A flash thread that has already ended has set the wait handle with its own
                    // result, so it is awaited as well.
                    if (_staThread.IsAlive || _waitHandle.WaitOne(0))
                    {
                        // Set before the wait so the catch knows that ProgressInfo already holds
                        // the flash thread's error text and keeps it.
                        bExceptionFromFlashProcess = true;
                        await FlashProcessFinished();
                    }
                    else
                    {
                        ProgressInfo = "Cannot start flash progress, not enough resources!";
                        await Task.FromException(new Exception(ProgressInfo));
                    }
                }
                else
                {
                    await Task.FromException(new Exception(ProgressInfo));
                }
            }
            catch (Exception ex)
            {
                string strMsg = $"Flashing attempt Failed! For device '{_flashThreadSettings.DeviceName}'  with revision '{_flashThreadSettings.RevisionName}'";
                // Errors raised before the flash thread ran are logged here and their message
                // replaces ProgressInfo.
                if (!bExceptionFromFlashProcess)
                {
                    logMessage =
                        $"Internal Error during Flashing device '{_flashThreadSettings.PhysicalFqn}'  with revision '{_flashThreadSettings.RevisionName}'";
                    LogHelper.OutputLog(logMessage, LogEventLevel.Error, ex);
                    ProgressInfo = ex.Message;
                }
                else if(string.IsNullOrEmpty(ProgressInfo))
                    ProgressInfo = strMsg;
                _flashResult = 2;
                Changed?.Invoke(this, EventArgs.Empty);
                // Rethrows the original exception so the returned task faults with it.
                await Task.FromException(ex); 
            }
            finally
            {
                _done = true;
                // Also set when no flash thread ran, so a second call does not wait forever.
                _waitHandle?.Set();
            }
        }

        /// <summary>
        /// Each handle is nulled after disposal, and the null-conditional calls elsewhere then skip
        /// it instead of using a disposed handle.
        /// </summary>
        public void Dispose()
        {
            if (_waitHandle != null)
            {
                _waitHandle.Dispose();
                _waitHandle = null;
            }

            if (_waitResetHandle != null)
            {
                _waitResetHandle.Dispose();
                _waitResetHandle = null;
            }
        }

        public event TaskEventHandler ResponseRequired;
        public event EventHandler Changed;
        
        /// <summary>
        /// Picked up by MonitorCallback within its next 400 ms poll.
        /// </summary>
        public void UserEntry(MessageButton entryCode)
        {
            _userInput = entryCode;
        }

        public TaskType Type
        {
            get { return TaskType.Asynchronous; }
        }

        public event EventHandler Suspended;
        public event EventHandler Resumed;

        /// <summary>
        /// Does nothing but log unless the wrapper exists and is waiting for reset. The state is
        /// set to ReRunning before the handle is released, so the flash loop raises Resumed on its
        /// next normal poll. For example, maxWaitingSeconds 40 sends a wait of 60.
        /// </summary>
        public void Resume(int maxWaitingSeconds, int maxRetries)
        {
            if (_activeXWrapper == null || _activeXWrapper.IsWaitingResetSignal() != true)
            {
                string msg =
                    $"Cannot resume flash task with FQN '{_flashThreadSettings.PhysicalFqn}'. Active X is not waiting reset signal";
                LogHelper.OutputLog(msg, LogEventLevel.Warning);
                return;
            }

            _waitingResetSignalStatus = WaitingResetSignalStatus.ReRunning;
            _activeXWrapper.SendResetSignal(maxWaitingSeconds + SynchronizedPowerUpDelaySeconds, maxRetries);
            _waitResetHandle?.Set();
        }

        /// <summary>
        /// Error bits 0x01 to 0x40 mark device values and 0x400 and 0x800 mark firmware values.
        /// FetchParams reads the two grouped masks below.
        /// </summary>
        private struct FlashSettings
        {
            public ushort DeviceVendor;
            public ushort DeviceProductType;
            public ushort DeviceProductCode;
            
            public short FirmwareMajorRevision;
            public short FirmwareMinorRevision;

            public byte DeviceFirmwareMajor;
            public byte DeviceFirmwareMinor;
            public byte DeviceHardwareMajor;
            public byte DeviceHardwareMinor;

            public string FirmwarePath;
            public string DevicePath;
            public string PhysicalFqn;
            public string DeviceName;
            public string DeviceDisplayName;
            public string RevisionName;

            public ushort SubDeviceIndex;

            public DotNetElectronicKey FirmwareElectronicKey;

            public bool IsInBundle;
            public string FileNameInBundle;

            public ushort ErrorMask;

            public uint NetworkLatency;

            public bool PostponeReset;

            public const int ErrorDeviceVendorBit         = 0x01;
            public const int ErrorDeviceProductTypeBit    = 0x02;
            public const int ErrorDeviceProductCodeBit    = 0x04;
            public const int ErrorDeviceFwMajorBit        = 0x08;
            public const int ErrorDeviceFwMinorBit        = 0x10;
            public const int ErrorDeviceHwMajorBit        = 0x20;
            public const int ErrorDeviceHwMinorBit        = 0x40;

            public const int ErrorFirmwareMajorBit        = 0x400;
            public const int ErrorFirmwareMinorBit        = 0x800;
            
            public const int ErrorBadDevice = ErrorDeviceVendorBit | ErrorDeviceProductTypeBit | ErrorDeviceProductCodeBit
                                          | ErrorDeviceFwMajorBit | ErrorDeviceFwMinorBit | ErrorDeviceHwMajorBit | ErrorDeviceHwMinorBit;
            public const int ErrorBadFirmware = ErrorFirmwareMajorBit | ErrorFirmwareMinorBit;
        }

        /// <summary>
        /// Records the finish time and maps the task status to a flash outcome. Failure messages
        /// lose their line breaks, and a cancelled task gets a start time equal to its finish time.
        /// Only the first report for a device path is kept.
        /// </summary>
        public void Report(Services.TaskManager.Status status)
        {
            _flashReport.FinishDateTime = DateTimeOffset.UtcNow;
            switch (status)
            {
                case Services.TaskManager.Status.Completed:
                    _flashReport.Status = FlashStatus.Succeeded;
                    break;
                case Services.TaskManager.Status.Failed:
                    _flashReport.Status = FlashStatus.Failed;
                    _flashReport.FailureMessage = ProgressInfo.Replace("\n", string.Empty).Replace("\r", string.Empty);
                    break;
                case Services.TaskManager.Status.Cancelled:
                    _flashReport.StartDateTime = _flashReport.FinishDateTime;
                    _flashReport.Status = FlashStatus.Canceled;
                    break;
                default:
                    _flashReport.Status = FlashStatus.Succeeded;
                    break;
            }

            if (!FlashReports.ReportList.ContainsKey(_devicePath))
                FlashReports.ReportList.TryAdd(_devicePath, _flashReport);
        }

        /// <summary>
        /// An empty or non-numeric setting falls back to 10, so "25" gives 25 and "abc" gives 10.
        /// </summary>
        private uint GetNetworkLatency()
        {
            const uint defaultLatency = 10;
            string networkLatencyStr = InfoPlatformHelper.GetItemPropertyValue(Configuration.NetworkLatencyFqn, string.Empty);
            if (!uint.TryParse(networkLatencyStr, out uint networkLatency)) 
                networkLatency = defaultLatency;
            return networkLatency;
        }

        /// <summary>
        /// Each MakeTask run gets a new instance, which is then bound to that run's wrapper.
        /// </summary>
        private static CMessageBoxCallbackAccess GetCallbackAccess()
        {
            return new CMessageBoxCallbackAccess();
        }

        /// <summary>
        /// Returns the first identity child whose masked device IDs equal the key's IDs. For
        /// example, a vendor mask of 0 with vendor 0 accepts any vendor, while a mask of 0xFFFF
        /// requires an exact match. With no revision or no match it returns a default key.
        /// </summary>
        private static DotNetElectronicKey GetCompatibleIdentityElectronicKey(IModelNode revision, ushort deviceVendorId, ushort deviceProductType, ushort deviceProductCode)
        {
            var revisionItems = revision?.EnumerateItems();
            var revisionItemsList = revisionItems as List<IItem> ?? revisionItems?.ToList();
            if (revisionItemsList == null)
                return new DotNetElectronicKey();
            
            foreach (var infoPlatformRevisionItem in revisionItemsList)
            {
                // Check that revision child item has NVSIdentity revision item type, use PhysicalFqn because ItemType is not resolved
                if (string.Compare(infoPlatformRevisionItem.ItemType.PhysicalFqn, PackageContent.NvsIdentityTypeFqn, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Found identity type, create key from it
                    var electronicKey = ElectronicKey.CreateFromIdentity(infoPlatformRevisionItem);
                    // If electronic key was created and device key values match masks
                    if (electronicKey != null && (deviceVendorId & electronicKey.vendorIDMask) == electronicKey.vendorID
                                              && (deviceProductType & electronicKey.productTypeMask) == electronicKey.productType
                                              && (deviceProductCode & electronicKey.productCodeMask) == electronicKey.productCode)
                    {
                        // Return compatible electronic key
                        return electronicKey;
                    }
                }
            }

            return new DotNetElectronicKey();
        }
    }
}
