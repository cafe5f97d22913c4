/*
 * Reads the live status of a list of controllers. LoadAllStatus skips entries without an FQN or a
 * path, calls LoadControllerStatus for each remaining entry, and keeps only results whose
 * DeviceFqn is still non-empty, because an emptied FQN marks a failed load. For each device,
 * LoadControllerStatus first redirects safety-partner product codes to the path of their primary
 * controller by rewriting DevicePath on the caller's object. It then probes the path through the
 * browse provider and asks the compatibility wrapper for device info to set the safety-lock and
 * remote-run flags. The static Stopped flag short-circuits every load with a default status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    // ReSharper disable once ClassNeverInstantiated.Global
    /// <summary>
    /// Helper class to load all device status
    /// </summary>
    public class LoadDeviceService
    {
        /// <summary>
        /// Because this flag is static, it is shared by all instances, and once it is true no
        /// device is contacted.
        /// </summary>
        internal static bool Stopped;

        /// <summary>
        /// Tested as a mask on deviceStatus: any value with bit 1 set, such as 0x02 or 0x06, means
        /// the device is safety-locked.
        /// </summary>
        private const uint DeviceSafetyLockedBit = 0x02;
        /// <summary>
        /// Compared for equality against deviceStatusEx rather than used as a mask. Only exactly
        /// 0x60 sets RemoteRunStatus; values such as 0x20 or 0x61 leave it false.
        /// </summary>
        private const uint DeviceRunModeBit = 0x60;

        /// <summary>
        /// Public and mutable. Its value is passed as the latency argument to every GetDeviceInfo
        /// call.
        /// </summary>
        public static uint NetworkLatency = 10;

        /// <summary>
        /// These safety controllers will connect to external partner. It will affect CF load device.
        /// So this tools will always try to connect their own safety partner.
        /// </summary>
        private static class SafetyControllersWithExternalPartner
        {
            private const ushort L61S = 0x43;
            private const ushort L62S = 0x44;
            private const ushort L63S = 0x56;
            private const ushort LSP = 0x45;
            /// <summary>
            /// Each key is the product code of a device being loaded, and its list holds the
            /// product codes accepted for the controller found one address below it. The constants
            /// declared further down are compile-time values, so their position after the
            /// initializer does not matter.
            /// </summary>
            public static readonly Dictionary<ushort, List<ushort>> SafetyControllersDict = new Dictionary<ushort, List<ushort>>
            {
                {LSP, new List<ushort> { L61S, L62S, L63S }},
                {L7SP, new List<ushort> { L71S, L72S, L73S }},
                {L8SP, new List<ushort> { L81ES, L82ES, L83ES, L84ES }}
            };

            private const ushort L71S = 0x9E;
            private const ushort L72S = 0x93;
            private const ushort L73S = 0x94;
            private const ushort L7SP = 0x92;

            private const ushort L81ES = 0xD3;
            private const ushort L82ES = 0xD4;
            private const ushort L83ES = 0xD5;
            private const ushort L84ES = 0xD6;
            private const ushort L8SP = 0xAB;

            /// <summary>
            /// Rewrites deviceStatusData.DevicePath in place when a matching primary controller is
            /// found, and leaves it unchanged otherwise. Every error is logged rather than thrown.
            /// The product code must be a key of SafetyControllersDict, which LoadControllerStatus
            /// checks before calling.
            /// </summary>
            internal static void ConvertPartnerDeviceStatusDataToPrimaryDeviceStatusData(DeviceStatusData deviceStatusData)
            {
                string deviceFqn = deviceStatusData.DeviceFqn;
                string devicePath = deviceStatusData.DevicePath;
                ushort productCode = deviceStatusData.DeviceProductCode;
                try
                {
                    var currentDeviceItem = Item.GetInstance(deviceFqn);
                    IItem networkDeviceItem = currentDeviceItem?.Parent;
                    if (networkDeviceItem != null)
                    {
                        // Fetch primary safety controller directly since they are "together"
                        var primaryCalcDevicePath = string.Empty;
                        // The primary controller is expected at the last path segment minus one.
                        // For example, "Net\Backplane\3" yields "Net\Backplane\2". A path without
                        // a backslash leaves the candidate empty, so only a sibling whose Path is
                        // an empty string could match.
                        int lastIndex = devicePath.LastIndexOf('\\');
                        if (lastIndex != -1)
                        {
                            string deviceID = devicePath.Substring(lastIndex + 1);
                            // The subtraction is done in int, so a last segment of 0 gives -1
                            // rather than a wrapped ushort.
                            var primaryDeviceID = FetchDeviceStatus.ToUShort(deviceID) - 1;
                            string head = devicePath.Substring(0, lastIndex);
                            primaryCalcDevicePath = head + @"\" + primaryDeviceID;
                        }

                        // Only the children of the device's parent node are searched, and their
                        // Path property is compared case-insensitively.
                        foreach (IItem device in ((IModelNode) networkDeviceItem).EnumerateItems().Where(device =>
                            string.Compare(device.Properties["Path"]?.Value?.ToString(), primaryCalcDevicePath,
                                StringComparison.OrdinalIgnoreCase) == 0))
                        {
                            string productCodeOfTargetDevice = device.Properties["ProductCode"]?.Value?.ToString();
                            // Since physical fqn from different safety partners are same, so I have to check the values
                            if (SafetyControllersDict[productCode].Contains(
                                FetchDeviceStatus.ToUShort(productCodeOfTargetDevice)))
                            {
                                deviceStatusData.DevicePath = device.Properties["Path"]?.Value?.ToString();
                            }
                        }
                    }
                    else
                    {
                        string msg = "No parent node found for FQN: '" + deviceFqn + "'";
                        LogHelper.OutputLog(msg, LogEventLevel.Warning);
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Cannot convert device status data for FQN: '" + deviceFqn + "'";
                    LogHelper.OutputLog(msg, LogEventLevel.Error, ex);
                } // try - catch
            }
        }

        /// <summary>
        /// Any exception while building the list is logged, and the list is returned as it stands.
        /// </summary>
        internal List<DeviceStatus> LoadAllStatus(List<DeviceStatusData> deviceStatusDataList)
        {
            var returnList = new List<DeviceStatus>();
            try
            {
                // Entries without an FQN or a path are skipped without a device call, and results
                // whose DeviceFqn came back empty are dropped.
                returnList.AddRange(from deviceStatusData in deviceStatusDataList
                    where !string.IsNullOrEmpty(deviceStatusData.DeviceFqn)
                    where !string.IsNullOrEmpty(deviceStatusData.DevicePath)
                    select LoadControllerStatus(deviceStatusData)
                    into status
                    where !string.IsNullOrEmpty(status.DeviceFqn)
                    select status);
            }
            catch (Exception ex)
            {
                LogHelper.OutputLog("Fail to load all device status", LogEventLevel.Error, ex);
            }
            return returnList;
        }

        internal virtual DeviceStatus LoadControllerStatus(DeviceStatusData deviceStatusData)
        {
            if (Stopped)
            {
                LogHelper.OutputLog("Being quit, return default device status",
                    LogEventLevel.Warning);
                return default(DeviceStatus);
            }

            var returnDeviceStatus = new DeviceStatus
            {
               DeviceFqn = deviceStatusData.DeviceFqn,
            };

            // This path is captured before the partner rewrite below, so the failure messages name
            // the path the caller passed in.
            var devicePath = deviceStatusData.DevicePath;

            // For safety partner device, it needs same config: same path, and use LxxSP safety partner 
            // Therefore this tool will NOT try to load status by safety partner configuration for device status
            if (SafetyControllersWithExternalPartner.SafetyControllersDict
                .ContainsKey(deviceStatusData.DeviceProductCode))
            {
                // Because this mutates the caller's object, the connection probe and GetDeviceInfo
                // below both use the primary controller's path.
                SafetyControllersWithExternalPartner.
                    ConvertPartnerDeviceStatusDataToPrimaryDeviceStatusData(deviceStatusData);
            }

            // Check connections
            try
            {
                uint pdwError;

                RSLEWrapper.BrowseProvider instance = RSLEWrapper.BrowseProvider.Instance;
                // This is only a connection probe. The load continues only when the collection is
                // non-null and the error code is 0, and the collection itself is not used
                // afterwards.
                var attribCollection = instance.GetAllProperties(deviceStatusData.DevicePath, 1, out pdwError);

                if (attribCollection == null || pdwError != 0)
                {
                    LogHelper.OutputLog(string.Format("Could not connect to '{0}' with code {1}", deviceStatusData.DevicePath, pdwError), LogEventLevel.Warning);
                    return default(DeviceStatus);
                } // if
            }
            catch (Exception ex)
            {
                LogHelper.OutputLog($"Internal Error during connecting to '{deviceStatusData.DevicePath}'", LogEventLevel.Error, ex);
                return default(DeviceStatus);
            } // catch

            try
            {
                var loadDeviceInformationWatch = DateTimeOffset.UtcNow;
                // Through the null-conditional call, a null wrapper also leads to null info and
                // therefore an empty FQN.
                var deviceInfo = GetWrapper()?.GetDeviceInfo(deviceStatusData.DevicePath, NetworkLatency);

                if (deviceInfo == null)
                {
                    // An empty DeviceFqn is the failure marker that LoadAllStatus filters on.
                    returnDeviceStatus.DeviceFqn = string.Empty;
                    return returnDeviceStatus;
                }

                var deviceStatus = deviceInfo.deviceStatus;
                returnDeviceStatus.SafetyLockStatus = (deviceStatus & DeviceSafetyLockedBit) != 0;

                var deviceStatusEx = deviceInfo.deviceStatusEx;
                returnDeviceStatus.RemoteRunStatus = deviceStatusEx == DeviceRunModeBit;

                // The logged duration covers the GetDeviceInfo call and the flag computation.
                var durationElapsed = DateTimeOffset.UtcNow - loadDeviceInformationWatch;
                var msg = string.Format(
                    "Duration of loading '{0}' '{1}' '{2}' status is: '{3}'",
                    deviceStatusData.DeviceProductType,
                    deviceStatusData.DeviceProductCode,
                    deviceStatusData.DevicePath,
                    durationElapsed.ToString());
                LogHelper.OutputLog(msg, LogEventLevel.Information);

                // The wrapper is fetched again and its ErrorMessage is read after the call. A
                // non-empty message discards the flags already set by clearing the FQN.
                string lastErrorMessage = GetWrapper()?.ErrorMessage;

                if (!string.IsNullOrEmpty(lastErrorMessage))
                {
                    msg = "Fail to load device status '" + devicePath + "'. " + lastErrorMessage;
                    LogHelper.OutputLog(msg, LogEventLevel.Error);
                    returnDeviceStatus.DeviceFqn = string.Empty;
                }
            }
            catch (Exception ex)
            {
                var msg = "Fail to load device status '" + devicePath + "'";
                LogHelper.OutputLog(msg, LogEventLevel.Error, ex);
                returnDeviceStatus.DeviceFqn = string.Empty;
            }
            return returnDeviceStatus;
        }

        /// <summary>
        /// Each call asks the CFConnector singleton for the compatibility wrapper instead of
        /// caching it here.
        /// </summary>
        private static CCFActiveXWrapper GetWrapper()
        {
            return CFConnector.Instance.GetCompatWrapperInstance();
        }
    } // class
} // namespace
