/*
 * Resolves which device on the network a primary device's NVS script refers to as a relative
 * device, and checks that the device fits the script. RelativeCipPathChecker joins the primary
 * device's CIP path with the script's relative path, then finds a device FQN with that full path
 * in BrowseProvider's DevicesCipPathCache. It then accepts the device only if its CIP key matches
 * at least one of the script's CIP keys under their masks. All four checker properties must be set
 * before GetRelativeDevice, which returns a RelativeDevice or null. PrimaryDevice and
 * RelativeDevice are the JSON shapes exchanged with callers.
 */
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using RSLEWrapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    [Newtonsoft.Json.JsonObject]
    internal class PrimaryDevice
    {
        [Newtonsoft.Json.JsonProperty("deviceFqn")]
        public string DeviceFqn;
        [Newtonsoft.Json.JsonProperty("fwKitFqn")]
        public string FwKitFqn;
    }

    [Newtonsoft.Json.JsonObject]
    internal class RelativeDevice
    {
        [Newtonsoft.Json.JsonProperty("primaryDeviceFqn")]
        public string PrimaryDeviceFqn;
        [Newtonsoft.Json.JsonProperty("relativeDeviceFqn")]
        public string RelativeDeviceFqn;
        [Newtonsoft.Json.JsonProperty("relativeRevision")]
        public string RelativeNvsScriptRevision;  //the revision of a nvscript can be identified from script fqn
    }

    /// <summary>
    /// Device identity used only for mask matching. Its getters are private, so values are written
    /// by callers and read only by ValidateDeviceCipKey.
    /// </summary>
    internal class DeviceCipKey
    {
        public int Vendor { private get; set; }

        public int ProductCode { private get; set; }

        public int ProductType { private get; set; }

        /// <summary>
        /// A zero mask is turned into 0xFFFF, meaning all bits compared, and the passed key keeps
        /// that change. Only the device value is masked. For example, with script code 0x1200, mask
        /// 0xFF00 and device code 0x1234, 0x1234 &amp; 0xFF00 = 0x1200 matches.
        /// </summary>
        public bool ValidateDeviceCipKey(NvsScriptCipKey nvsScriptCipKey)
        {
            if (nvsScriptCipKey.VendorMask == 0)
            {
                nvsScriptCipKey.VendorMask = 0xFFFF;
            }

            if (nvsScriptCipKey.ProductCodeMask == 0)
            {
                nvsScriptCipKey.ProductCodeMask = 0xFFFF;
            }

            if (nvsScriptCipKey.ProductTypeMask == 0)
            {
                nvsScriptCipKey.ProductTypeMask = 0xFFFF;
            }

            return nvsScriptCipKey.Vendor == (Vendor & nvsScriptCipKey.VendorMask)
                && nvsScriptCipKey.ProductCode == (ProductCode & nvsScriptCipKey.ProductCodeMask)
                && nvsScriptCipKey.ProductType == (ProductType & nvsScriptCipKey.ProductTypeMask);
        }
    }

    //One nvscript may contain from zero to many cipkeys which define a set of relative devices under it
    internal class NvsScriptCipKey
    {
        public int Vendor { get; set; }
        public int ProductCode { get; set; }
        public int ProductType { get; set; }

        public int VendorMask { get; set; }
        public int ProductCodeMask { get; set; }
        public int ProductTypeMask { get; set; }
    }

    /// <summary>
    /// Write-only inputs: the primary device's FQN and CIP path, the relative CIP path and the
    /// relative NVS script FQN.
    /// </summary>
    internal class RelativeCipPathChecker
    {
        public string RelativeCipPath { private get; set; }
        public string RelativeNvsScriptFqn { private get; set; }
        public string PrimaryDeviceFqn { private get; set; }
        public string PrimaryDeviceCipPath { private get; set; }

        /// <summary>
        /// Returns null when no full CIP path can be built, when no cached device has that path, or
        /// when the device's CIP key matches none of the script's keys.
        /// </summary>
        public RelativeDevice GetRelativeDevice()
        {
            string scriptCipPath = GetRelativeDeviceFullCipPath();
            if (string.IsNullOrWhiteSpace(scriptCipPath))
            {
                return null;
            }

            string relativeDeviceFqn = string.Empty;

            // Cached paths are compared with the built path ignoring case, and the first matching
            // device FQN is used.
            foreach (var keyValue in BrowseProvider.Instance.DevicesCipPathCache)
            {
                var cachedFqn = keyValue.Key;
                var cachedCip = keyValue.Value;
                if (string.Equals(scriptCipPath, cachedCip, StringComparison.OrdinalIgnoreCase))
                {
                    relativeDeviceFqn = cachedFqn;
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(relativeDeviceFqn))
            {
                return null;
            }

            if (ValidateDevice(relativeDeviceFqn, RelativeNvsScriptFqn))
            {
                return new RelativeDevice()
                {
                    PrimaryDeviceFqn = PrimaryDeviceFqn,
                    RelativeDeviceFqn = relativeDeviceFqn,
                    RelativeNvsScriptRevision = RelativeDeviceHelper.GetRelativeRevision(RelativeNvsScriptFqn)
                };
            }

            return null;
        }

        private string GetRelativeDeviceFullCipPath()
        {
            if (string.IsNullOrWhiteSpace(PrimaryDeviceCipPath) || string.IsNullOrWhiteSpace(RelativeCipPath))
            {
                return string.Empty;
            }

            // Joining the paths can yield several candidates.
            List<string> fullCipPaths = BrowseProvider.ConcatenateRelativeCIPPath(PrimaryDeviceCipPath, RelativeCipPath);
            if (fullCipPaths == null || !fullCipPaths.Any())
            {
                return string.Empty;
            }

            // A single candidate is used without checking the cache. With several, the first one
            // present in the device cache is chosen.
            if (fullCipPaths.Count == 1)
            {
                return fullCipPaths[0];
            }
            else
            {
                //search for the real device in the relative devices.
                foreach (var fullCipPath in fullCipPaths)
                {
                    if (IdentifyDevice(fullCipPath))
                    {
                        return fullCipPath;
                    }
                }
            }

            return string.Empty;
        }

        private bool IdentifyDevice(string deviceCipPath)
        {
            if (string.IsNullOrWhiteSpace(deviceCipPath))
            {
                return false;
            }

            var devicesCache = BrowseProvider.Instance.DevicesCipPathCache;

            // Unlike the case-insensitive search in GetRelativeDevice, this uses the cache's own
            // ContainsValue comparison.
            if (devicesCache.ContainsValue(deviceCipPath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True when the device's CIP key matches at least one CIP key of the script. A missing
        /// device key or an empty script key list gives false.
        /// </summary>
        private bool ValidateDevice(string relativeDeviceFqn, string relativeNvsScriptFqn)
        {
            if (string.IsNullOrWhiteSpace(relativeDeviceFqn) || string.IsNullOrWhiteSpace(relativeNvsScriptFqn))
            {
                return false;
            }

            DeviceCipKey deviceCipKey = RelativeDeviceHelper.GetDeviceCipKey(relativeDeviceFqn);

            if (deviceCipKey == null)
            {
                return false;
            }

            List<NvsScriptCipKey> relativeCipKeys = RelativeDeviceHelper.GetRelativeCipKeys(relativeNvsScriptFqn);

            if (relativeCipKeys == null || !relativeCipKeys.Any())
            {
                return false;
            }

            foreach (var nvsScriptCipKey in relativeCipKeys)
            {
                if (deviceCipKey.ValidateDeviceCipKey(nvsScriptCipKey))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
