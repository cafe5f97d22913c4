/*
 * Works out related devices and their firmware data for primary devices by reading platform items.
 * Each primary device's kit item lists relative NVS children with a CIP path. Each of these is
 * paired with the device's own CIPPath into a checker, and the checkers' results are collected.
 * Other helpers read a device's vendor, product code and product type key, plus a relative NVS
 * script's revision and identity keys. Firmware item reads take FirmwaresReaderWriterLock as a
 * reader; device item reads do not.
 */
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using static TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler.FetchRevisions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    internal static class RelativeDeviceHelper
    {
        /// <summary>
        /// Get relative device list
        /// </summary>
        /// <param name="devices">primary device fqns</param>
        /// <returns>relative device list</returns>
        public static List<RelativeDevice> GetRelativeDevices(List<PrimaryDevice> devices)
        {
            // Null or empty input gives an empty list, never null.
            if (devices == null || devices.Count == 0)
            {
                return new List<RelativeDevice>();
            }

            // relativeCipPath
            var relativeCipPathCheckers = new List<RelativeCipPathChecker>();
            // Null entries add no checkers.
            devices.ForEach(x => relativeCipPathCheckers.AddRange(GetRelativeCipPathCheckers(x)));

            // Distinct uses RelativeDevice's own equality and runs before the null filter, so
            // several nulls collapse to one, which is then removed.
            return relativeCipPathCheckers.Select(x => x.GetRelativeDevice())
                                          .Distinct()
                                          .Where(x => x != null)
                                          .ToList();
        }

        /// <summary>
        /// Get relative device cip path check list
        /// </summary>
        /// <param name="primaryDevice">primary device</param>
        /// <returns>[nvsScriptFqn, checkCipPath]</returns>
        private static List<RelativeCipPathChecker> GetRelativeCipPathCheckers(PrimaryDevice primaryDevice)
        {
            var result = new List<RelativeCipPathChecker>();
            if (primaryDevice == null)
            {
                return result;
            }

            //relative cip paths <nvsScriptFqn, cipPath>
            var relativeCipPaths = GetRelativeCipPaths(primaryDevice.FwKitFqn);
            if (relativeCipPaths == null || !relativeCipPaths.Any())
            {
                return result;
            }

            // A device without a CIPPath yields no checkers even when its kit lists relative
            // paths, since each checker carries the primary path.
            var primaryCipPath = GetDeviceCipPath(primaryDevice.DeviceFqn);
            if (string.IsNullOrWhiteSpace(primaryCipPath))
            {
                return result;
            }

            // One checker per relative entry. Example: a kit with two relative children gives two
            // checkers sharing the same primary FQN and CIP path.
            foreach (var kvp in relativeCipPaths)
            {
                result.Add(new RelativeCipPathChecker()
                {
                    RelativeCipPath = kvp.Value,
                    RelativeNvsScriptFqn = kvp.Key,
                    PrimaryDeviceFqn = primaryDevice.DeviceFqn,
                    PrimaryDeviceCipPath = primaryCipPath
                });
            }

            return result;
        }

        /// <summary>
        /// Get device cip path from IP
        /// </summary>
        /// <param name="deviceFqn">device fqn</param>
        /// <returns>cip path string</returns>
        private static string GetDeviceCipPath(string deviceFqn)
        {
            // Returns empty for a blank FQN, and null when the item or its CIPPath property is
            // missing; the caller treats both as no path.
            if (string.IsNullOrWhiteSpace(deviceFqn))
            {
                return string.Empty;
            }

            var device = TELVEVIO.InfoPlatform.Core.Item.GetInstance(deviceFqn);
            return device?.Properties["CIPPath"]?.Value?.ToString();
        }


        /// <summary>
        /// Reads VendorID, ProductCode and ProductType from the device item as integers; values
        /// "1", "2", "3" give a key with those numbers. A blank FQN, a missing item or an all-zero
        /// key gives null. A missing or non-numeric property makes int.Parse throw, which is logged
        /// as an error and also gives null.
        /// </summary>
        internal static DeviceCipKey GetDeviceCipKey(string deviceFqn)
        {
            if (string.IsNullOrWhiteSpace(deviceFqn))
            {
                return null;
            }

            try
            {
                var device = TELVEVIO.InfoPlatform.Core.Item.GetInstance(deviceFqn);
                if (device == null)
                {
                    return null;
                }

                var deviceCipKeyVendor = int.Parse(device.Properties["VendorID"].Value.ToString());
                var deviceCipKeyProductCode = int.Parse(device.Properties["ProductCode"].Value.ToString());
                var deviceCipKeyProductType = int.Parse(device.Properties["ProductType"].Value.ToString());
                if (deviceCipKeyVendor == 0 && deviceCipKeyProductCode == 0 && deviceCipKeyProductType == 0)
                {
                    return null;
                }

                return new DeviceCipKey()
                {
                    Vendor = deviceCipKeyVendor,
                    ProductCode = deviceCipKeyProductCode,
                    ProductType = deviceCipKeyProductType
                };
            }
            catch (Exception ex)
            {
                LogHelper.OutputLog("Fail to get device cip key from IP", LogEventLevel.Error, ex, true);
                return null;
            }
        }

        /// <summary>
        /// Get relative cip path
        /// </summary>
        /// <param name="primaryNvsScriptFqn">primary nvsScript fqn</param>
        /// <returns>Dictionary[nvsScript, cipPath]</returns>
        private static Dictionary<string, string> GetRelativeCipPaths(string primaryNvsScriptFqn)
        {
            if (string.IsNullOrWhiteSpace(primaryNvsScriptFqn))
            {
                return new Dictionary<string, string>();
            }

            // The lock is taken before try, so the finally only releases a lock that was actually
            // acquired.
            FirmwaresReaderWriterLock.EnterReadLock();
            try
            {
                var nvsScript = TELVEVIO.InfoPlatform.Core.Item.GetInstance(primaryNvsScriptFqn);
                if (nvsScript == null)
                {
                    return new Dictionary<string, string>();
                }

                var result = new Dictionary<string, string>();
                // Only relative NVS children with a non-blank CIPPath are kept, keyed by physical
                // FQN; a repeated FQN keeps its first path.
                foreach (var child in nvsScript.EnumerateItems().Where(item => item.ItemType.Equals(PackageCreator.RelativeNvsType)))
                {
                    var relativeCipPath = child.Properties["CIPPath"]?.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(relativeCipPath) && !result.ContainsKey(child.PhysicalFqn))
                    {
                        result.Add(child.PhysicalFqn, relativeCipPath);
                    }
                }

                return result;
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the relative NVS script's Revision as text: empty for a blank FQN, null when the
        /// item or property is missing.
        /// </summary>
        internal static string GetRelativeRevision(string relativeNvsScriptFqn)
        {
            if (string.IsNullOrWhiteSpace(relativeNvsScriptFqn))
            {
                return string.Empty;
            }

            FirmwaresReaderWriterLock.EnterReadLock();
            try
            {
                var nvsScript = TELVEVIO.InfoPlatform.Core.Item.GetInstance(relativeNvsScriptFqn);
                return nvsScript?.Properties["Revision"]?.Value?.ToString();
            }
            finally
            {
                FirmwaresReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Collects one key per identity child of the relative NVS script, read under the firmware
        /// read lock.
        /// </summary>
        internal static List<NvsScriptCipKey> GetRelativeCipKeys(string relativeNvsScriptFqn)
        {
            var result = new List<NvsScriptCipKey>();
            if (string.IsNullOrWhiteSpace(relativeNvsScriptFqn))
            {
                return result;
            }
            FirmwaresReaderWriterLock.EnterReadLock();
            try
            {
                var nvsScript = Item.GetInstance(relativeNvsScriptFqn);
                if (nvsScript == null)
                {
                    return result;
                }

                foreach (var child in nvsScript.EnumerateItems().Where(item => item.ItemType.Equals(PackageCreator.RelativeNvsIdentityItemType)))
                {
                    // All six properties are parsed before the zero check, so a missing or
                    // non-numeric mask also throws, even for an entry that would be skipped.
                    var relativeCipKeyVendor = int.Parse(child.Properties["Vendor"].Value.ToString());
                    var relativeCipKeyProductCode = int.Parse(child.Properties["ProductCode"].Value.ToString());
                    var relativeCipKeyProductType = int.Parse(child.Properties["ProductType"].Value.ToString());
                    var relativeCipKeyVendorMask = int.Parse(child.Properties["VendorMask"].Value.ToString());
                    var relativeCipKeyProductCodeMask = int.Parse(child.Properties["ProductCodeMask"].Value.ToString());
                    var relativeCipKeyProductTypeMask = int.Parse(child.Properties["ProductTypeMask"].Value.ToString());
                    // An entry is skipped only when vendor, product code and product type are all
                    // zero; the masks are kept whatever their values.
                    if (relativeCipKeyVendor != 0 || relativeCipKeyProductCode != 0 || relativeCipKeyProductType != 0)
                    {
                        result.Add(new NvsScriptCipKey()
                        {
                            Vendor = relativeCipKeyVendor,
                            ProductCode = relativeCipKeyProductCode,
                            ProductType = relativeCipKeyProductType,
                            VendorMask = relativeCipKeyVendorMask,
                            ProductCodeMask = relativeCipKeyProductCodeMask,
                            ProductTypeMask = relativeCipKeyProductTypeMask,
                        });
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // A parse failure is logged, and the keys collected before the failing child are
                // returned, so the list can be partial; the finally still releases the read lock.
                LogHelper.OutputLog("Fail to get relative nvsScript cip from IP", LogEventLevel.Error, ex, true);
                return result;

            }
            finally
            {
                FirmwaresReaderWriterLock.ExitReadLock();
            }
        }
    }
}
