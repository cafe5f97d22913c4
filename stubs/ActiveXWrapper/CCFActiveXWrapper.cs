// Stand-in for the device engine: reads firmware kit files
// (NvsFile), lists the kits installed in the FUDS folder, checks device keys against kit
// identities, reads device status and flashes devices of the simulated network
// (TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt.Network).
//
// A flash completes inside FlashDevice: FlashDone, Status and PercentCompleted are final when it
// returns. With postponeReset the firmware is transferred but the device keeps its old revision
// and IsWaitingResetSignal() is true until SendResetSignal resets it; then the flash is done.
// A flashed device reports the kit's revision (network model and node item).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt;

namespace TELVEVIO.CFPlus.ActiveXWrapper
{
    /// <summary>Status of a device as GetDeviceInfo reads it (bits from the network file).</summary>
    public class DeviceInfo
    {
        public uint deviceStatus;
        public uint deviceStatusEx;
    }

    public class CCFActiveXWrapper : IDisposable
    {
        // Win32 MessageBox style flags, used to decode the callback's MessageButtons.
        public const uint MB_OKCANCEL = 0x00000001;
        public const uint MB_ABORTRETRYIGNORE = 0x00000002;
        public const uint MB_YESNOCANCEL = 0x00000003;
        public const uint MB_YESNO = 0x00000004;
        public const uint MB_RETRYCANCEL = 0x00000005;
        public const uint MB_TYPEMASK = 0x0000000F;
        public const uint MB_ICONHAND = 0x00000010;
        public const uint MB_ICONQUESTION = 0x00000020;
        public const uint MB_ICONEXCLAMATION = 0x00000030;
        public const uint MB_ICONASTERISK = 0x00000040;
        public const uint MB_ICONMASK = 0x000000F0;

        /// <summary>Where the FUDS folder is registered (the value KitLocations.GetFudsFolder reads).</summary>
        private const string FudsRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\ControlFLASH.exe";
        private const string FudsRegistryValue = "Path";

        // LastError codes.
        private const uint ErrorUnknownDevice = 1;
        private const uint ErrorDeviceOffline = 2;
        private const uint ErrorKitFile = 3;
        private const uint ErrorScript = 4;
        private const uint ErrorNotInitialized = 5;
        private const uint ErrorNotWaiting = 6;

        // Flash Status values: below 2 is success.
        private const int StatusIdle = 0;
        private const int StatusSucceeded = 1;
        private const int StatusFailed = 2;

        private static int _mfcUsers;

        private readonly object _sync = new object();
        private bool _initialized;
        private uint _lastError;
        private string _errorMessage = string.Empty;
        private string _message = string.Empty;
        private int _percent;
        private int _status = StatusIdle;
        private bool _flashDone;
        private NetworkDevice _pendingDevice;
        private NVSScript _pendingScript;

        public static void InitializeMFC()
        {
            Interlocked.Increment(ref _mfcUsers);
        }

        public static void UnInitializeMFC()
        {
            Interlocked.Decrement(ref _mfcUsers);
        }

        /// <summary>Throws CFActiveXException unless InitializeMFC was called.</summary>
        public CCFActiveXWrapper()
        {
            if (Volatile.Read(ref _mfcUsers) <= 0)
                throw new CFActiveXException("The device engine is not initialized (InitializeMFC was not called).");
            _initialized = true;
        }

        /// <summary>With the callback the engine would ask the user; this engine never needs to.</summary>
        public CCFActiveXWrapper(CMessageBoxCallbackAccess callbackAccess) : this()
        {
        }

        public bool IsInitialized
        {
            get { lock (_sync) return _initialized; }
        }

        public uint LastError
        {
            get { lock (_sync) return _lastError; }
        }

        public string ErrorMessage
        {
            get { lock (_sync) return _errorMessage; }
        }

        /// <summary>Progress text of the current flash.</summary>
        public string Message
        {
            get { lock (_sync) return _message; }
        }

        public int PercentCompleted
        {
            get { lock (_sync) return _percent; }
        }

        /// <summary>Result of the last flash: 1 succeeded, 2 failed (0 before any).</summary>
        public int Status
        {
            get { lock (_sync) return _status; }
        }

        public bool FlashDone
        {
            get { lock (_sync) return _flashDone; }
        }

        public void destroyInstance()
        {
            lock (_sync)
            {
                _initialized = false;
                _pendingDevice = null;
                _pendingScript = null;
            }
        }

        public void Dispose()
        {
            destroyInstance();
        }

        /// <summary>Non-zero when the device key fits one of the identities under the validate mask.</summary>
        public int CheckDeviceWithFirmwareCompatibility(DotNetElectronicKey device, List<DotNetElectronicKey> identities, ushort validateMask)
        {
            if (device == null || identities == null) return 0;
            return identities.Any(id => id != null && KeyMatch.Fits(device, id, validateMask)) ? 1 : 0;
        }

        /// <summary>All kits installed in the FUDS folder.</summary>
        public List<NVSScript> GetAllNVSScripts()
        {
            return InstalledScripts();
        }

        /// <summary>The kits installed in the FUDS folder that have an identity for this vendor, type and code.</summary>
        public List<NVSScript> GetNVSScripts(ushort vendor, ushort productType, ushort productCode)
        {
            return InstalledScripts().Where(s => s.identities.Any(i =>
                KeyMatch.Masked(vendor, i.vendor, i.vendorMask) &&
                KeyMatch.Masked(productType, i.productType, i.productTypeMask) &&
                KeyMatch.Masked(productCode, i.productCode, i.productCodeMask))).ToList();
        }

        /// <summary>The kit of one .nvs file; empty (with ErrorMessage) when the file is not a kit.</summary>
        public List<NVSScript> GetNVSScriptsFromFile(string file)
        {
            Begin();
            var list = new List<NVSScript>();
            if (!Ready()) return list;
            try
            {
                list.Add(NvsFile.Read(file));
            }
            catch (Exception e)
            {
                Fail(ErrorKitFile, e.Message);
            }

            return list;
        }

        /// <summary>The kits of a .dmk bundle; kits that cannot be read are left out (ErrorMessage says why).</summary>
        public List<NVSScript> GetNVSScriptsFromBundle(string file)
        {
            Begin();
            var list = new List<NVSScript>();
            if (!Ready()) return list;
            var errors = new List<string>();
            try
            {
                list = NvsFile.ReadBundle(file, errors);
            }
            catch (Exception e)
            {
                errors.Add($"{file}: {e.Message}");
            }

            if (errors.Count > 0) Fail(ErrorKitFile, string.Join(Environment.NewLine, errors));
            return list;
        }

        public List<NVSScriptSlim> GetNVSScriptSlimsFromFile(string file)
        {
            return GetNVSScriptsFromFile(file).Select(s => new NVSScriptSlim(s)).ToList();
        }

        public List<NVSScriptSlim> GetNVSScriptSlimsFromBundle(string file)
        {
            return GetNVSScriptsFromBundle(file).Select(s => new NVSScriptSlim(s)).ToList();
        }

        /// <summary>
        /// Flashes the device at devicePath (sub-device index for racked devices) with the script.
        /// Returns 0 when the flash cannot start (freed script, unknown or offline device) with
        /// ErrorMessage set, otherwise 1; the flash is then complete, or waits for SendResetSignal
        /// when postponeReset is set.
        /// </summary>
        public int FlashDevice(NVSScriptSlim script, string devicePath, ushort subDeviceIndex, DotNetElectronicKey firmwareKey,
                               bool postponeReset, uint networkLatency)
        {
            Begin();
            lock (_sync)
            {
                _flashDone = false;
                _status = StatusIdle;
                _percent = 0;
                _message = string.Empty;
                _pendingDevice = null;
                _pendingScript = null;
            }

            if (!Ready()) return 0;
            if (script == null || script.Freed)
            {
                Fail(ErrorScript, "No firmware script to flash (missing or already freed).");
                return 0;
            }

            var device = FindOnline(devicePath, subDeviceIndex);
            if (device == null) return 0;

            if (postponeReset)
            {
                lock (_sync)
                {
                    _pendingDevice = device;
                    _pendingScript = script.Script;
                    _percent = 90;
                    _message = $"Firmware {script.Script.newRevision} transferred to {device.Name}, waiting for the reset signal";
                }

                return 1;
            }

            Complete(device, script.Script);
            return 1;
        }

        /// <summary>True while a flash started with postponeReset waits for SendResetSignal.</summary>
        public bool IsWaitingResetSignal()
        {
            lock (_sync) return _pendingDevice != null;
        }

        /// <summary>Resets the waiting device so it runs the new firmware; the flash is then done.</summary>
        public void SendResetSignal(int maxWaitingSeconds, int maxRetries)
        {
            NetworkDevice device;
            NVSScript script;
            lock (_sync)
            {
                device = _pendingDevice;
                script = _pendingScript;
            }

            if (device == null)
            {
                Fail(ErrorNotWaiting, "No flash is waiting for a reset signal.");
                return;
            }

            Complete(device, script);
        }

        /// <summary>The status bits of the device at devicePath; null (with ErrorMessage) for an unknown or offline device.</summary>
        public DeviceInfo GetDeviceInfo(string devicePath, uint networkLatency)
        {
            Begin();
            if (!Ready()) return null;
            var device = FindOnline(devicePath, 1);
            return device == null ? null : new DeviceInfo { deviceStatus = device.DeviceStatus, deviceStatusEx = device.DeviceStatusEx };
        }

        /// <summary>The online device at devicePath; null (with ErrorMessage) for an unknown or offline one.</summary>
        private NetworkDevice FindOnline(string devicePath, ushort subDeviceIndex)
        {
            var device = Network.Find(devicePath, subDeviceIndex);
            if (device == null)
            {
                Fail(ErrorUnknownDevice, $"Device '{devicePath}' was not found in the network.");
            }
            else if (!device.Online)
            {
                Fail(ErrorDeviceOffline, $"Device '{devicePath}' is offline.");
                return null;
            }

            return device;
        }

        private void Complete(NetworkDevice device, NVSScript script)
        {
            bool applied = Network.SetRevision(device, script.majorRevision, script.minorRevision, script.subMinorRevision);
            lock (_sync)
            {
                _pendingDevice = null;
                _pendingScript = null;
                if (applied)
                {
                    _percent = 100;
                    _status = StatusSucceeded;
                    _message = $"{device.Name} updated to revision {script.newRevision}";
                }
                else
                {
                    _status = StatusFailed;
                    _lastError = ErrorUnknownDevice;
                    _errorMessage = $"Device '{device.Path}' is no longer in the network.";
                }

                _flashDone = true;
            }
        }

        private List<NVSScript> InstalledScripts()
        {
            Begin();
            var list = new List<NVSScript>();
            if (!Ready()) return list;
            string folder = Registry.GetValue(FudsRegistryKey, FudsRegistryValue, null)?.ToString();
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return list;

            foreach (var file in Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                // Kits are installed as .nvs files; the plug-in reads the .dmk bundles itself.
                if (!Path.GetExtension(file).Equals(".nvs", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var script in GetNVSScriptsFromFile(file))
                {
                    script.FilterIdentitiesForInstalledFile();
                    if (script.ValidateInstalledScript()) list.Add(script);
                }
            }

            return list;
        }

        private void Begin()
        {
            lock (_sync)
            {
                _lastError = 0;
                _errorMessage = string.Empty;
            }
        }

        private bool Ready()
        {
            if (IsInitialized) return true;
            Fail(ErrorNotInitialized, "The device engine instance was destroyed.");
            return false;
        }

        private void Fail(uint code, string message)
        {
            lock (_sync)
            {
                _lastError = code;
                _errorMessage = message;
            }
        }
    }
}
