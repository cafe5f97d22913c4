/*
 * Turns a list of device FQNs into status records for controllers and then loads their live status
 * through LoadDeviceService. CreateDeviceStatusDataList reads each device's item in parallel and
 * keeps only controllers that have a path. LoadDeviceStatus passes those records to a
 * LoadDeviceService on a dedicated thread. MultiThreadsLock and the _loadDeviceStatusThread field
 * are shared with WaitDone, which sets LoadDeviceService.Stopped so that later loads return empty
 * lists, then waits for a running load to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    
    /// <summary>
    /// Holds what one device contributes to a status load. The string fields start empty rather
    /// than null.
    /// </summary>
    internal class DeviceStatusData
    {
        public string DeviceFqn = string.Empty; // device FQN
        public string DevicePath = string.Empty;
        public ushort DeviceProductType;
        public ushort DeviceProductCode;
    }

    public static class FetchDeviceStatus
    {
        /// <summary>
        /// A device whose ProductType parses to any other value, including the 0xFFFF that ToUShort
        /// returns for missing input, is skipped by CreateDeviceStatusData.
        /// </summary>
        private const int ControllerProductType = 14;
        private static readonly object MultiThreadsLock = new object();
        /// <summary>
        /// Holds the most recent load thread, so that WaitDone can join it; it is only read or
        /// written under MultiThreadsLock.
        /// </summary>
        private static Thread _loadDeviceStatusThread;

        internal static void WaitDone()
        {
            /*
             * LoadDeviceService is a single ton class as well, It contains a instance of CCFActiveXWrapper,
             * when CFConnector.Dispose() method is called in Plugin.Instance.ClosePlugin(), the instance contained
             * in LoadDeviceService may still being doing some operations and occupy the CCFActiveXWrapper Instance, a
             * Deadlock situation is happening. To avoid this, call WaitDone() before CFConnector.Dispose().
             */
            LoadDeviceService.Stopped = true;

            // LoadDeviceStatus holds this lock while it joins its thread. Entering the lock here
            // therefore already waits out a running load. Stopped was set first, so no new load
            // can start after this point.
            lock (MultiThreadsLock)
            {
                // Nothing to wait for when no load has ever run or the last one has finished.
                if (_loadDeviceStatusThread?.IsAlive != true)
                {
                    return;
                }

                _loadDeviceStatusThread?.Join();
            }
        }

        internal static List<DeviceStatusData> CreateDeviceStatusDataList(List<string> deviceFqnList)
        {
            if (deviceFqnList == null || !deviceFqnList.Any())
            {
                return new List<DeviceStatusData>();
            }

            // Parallel.ForEach adds from several threads at once, so a concurrent bag is needed.
            // The returned list is not in input order, and devices that yield null are left out.
            ConcurrentBag<DeviceStatusData> deviceStatusDataList = new ConcurrentBag<DeviceStatusData>();
            Parallel.ForEach(deviceFqnList, deviceFqn =>
            {
                var deviceStatusData = CreateDeviceStatusData(deviceFqn);
                if(deviceStatusData!=null)
                {
                    deviceStatusDataList.Add(deviceStatusData);
                }
            });

            return deviceStatusDataList.ToList();
        }

        /// <summary>
        /// Returns null for devices that are not controllers or have no path, and on an exception.
        /// </summary>
        private static DeviceStatusData CreateDeviceStatusData(string deviceFqn)
        {
            if (string.IsNullOrEmpty(deviceFqn))
            {
                return null;
            }

            DeviceStatusData deviceStatusData = new DeviceStatusData();
            try
            {
                var deviceItem = Item.GetInstance(deviceFqn);

                deviceStatusData.DeviceFqn = deviceFqn;
                // A missing item or property turns into 0xFFFF, which fails the controller check
                // below, so the method returns null.
                deviceStatusData.DeviceProductType = ToUShort(deviceItem?.Properties["ProductType"]?.Value);

                if (deviceStatusData.DeviceProductType != ControllerProductType)
                {
                    return null;
                }

                deviceStatusData.DevicePath = deviceItem?["Path"].ToString();

                if (string.IsNullOrEmpty(deviceStatusData.DevicePath))
                {
                    return null;
                }

                // ProductCode is read only after the type and path checks have passed. A missing
                // code is stored as 0xFFFF.
                deviceStatusData.DeviceProductCode = ToUShort(deviceItem?.Properties["ProductCode"]?.Value);
            }
            catch (Exception e)
            {
                var message = "Cannot create device status data for FQN: '" + deviceFqn + "'";
                LogHelper.OutputLog(message, LogEventLevel.Error, e, true);
                return null;
            }

            return deviceStatusData;
        }

        internal static List<DeviceStatus> LoadDeviceStatus(List<DeviceStatusData> deviceStatusDataList)
        {
            List<DeviceStatus> statusList = new List<DeviceStatus>();
            if (deviceStatusDataList == null || !deviceStatusDataList.Any())
            {
                return statusList;
            }

            // Set before the lock, so every LoadDeviceService that is created afterwards sees this
            // value.
            LoadDeviceService.NetworkLatency = GetNetworkLatency();

            lock (MultiThreadsLock)
            {
                // Checked under the lock, so a load cannot start between WaitDone setting Stopped
                // and its join.
                if (LoadDeviceService.Stopped)
                {
                    return statusList;
                }

                // The closure replaces statusList on the worker thread. The Join below makes this
                // method synchronous, so the caller receives that list or, if LoadAllStatus
                // throws, the empty one.
                _loadDeviceStatusThread = new Thread(() =>
                {
                    LoadDeviceService service = new LoadDeviceService();
                    statusList = service.LoadAllStatus(deviceStatusDataList);
                }) {Name = "LoadDeviceStatus"};
                _loadDeviceStatusThread.Start();
                _loadDeviceStatusThread.Join();
            }

            return statusList;
        }

        public static ushort ToUShort(object entry)
        {
            // For example, "14" gives 14, while null, "abc" or "70000" give 0xFFFF. A real value
            // of 65535 cannot be told apart from a failed parse.
            return !ushort.TryParse(entry?.ToString(), out ushort productType) ? (ushort)0xFFFF : productType;
        }

        private static uint GetNetworkLatency()
        {
            string networkLatencyString = InfoPlatformHelper.GetItemPropertyValue(Configuration.NetworkLatencyFqn, string.Empty);
            if (!uint.TryParse(networkLatencyString, out var networkLatency))
            {
                // Falls back to 10 when the configured value is missing, empty or not an unsigned
                // integer.
                networkLatency = 10;
            }

            return networkLatency;
        }
    }
}
