// Stand-in for the device engine's firmware kit scripts: NVSScript
// (everything a kit file says), NVSScriptSlim (what a flash needs) and their element types.
// They are made by NvsFile (see its header for the .nvs text format).
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELVEVIO.CFPlus.ActiveXWrapper
{
    /// <summary>The identity of a relative device (CIP key with masks).</summary>
    public class RelativeNVSIdentity
    {
        public ushort vendor;
        public ushort vendorMask = 0xFFFF;
        public ushort productType;
        public ushort productTypeMask = 0xFFFF;
        public ushort productCode;
        public ushort productCodeMask = 0xFFFF;
    }

    /// <summary>A device identity a kit applies to: a CIP key with masks, and more.</summary>
    public class NVSIdentity : RelativeNVSIdentity
    {
        public string Name;
        public string catalogName;
        /// <summary>Device firmware / hardware revision this identity is for; 0.0 means any.</summary>
        public byte forFirmwareMajor;
        public byte forFirmwareMinor;
        public byte forHWMajor;
        public byte forHWMinor;

        /// <summary>Full path of the firmware image this identity needs, or null.</summary>
        internal string imageFile;
    }

    /// <summary>A kit that a relative device (reached by a CIP path relative to the flashed one) needs.</summary>
    public class RelativeNVSScript
    {
        public string relativeNVSCIPPath;
        public string relativeNVSRevision;
        public List<RelativeNVSIdentity> relativeIdentities = new List<RelativeNVSIdentity>();
    }

    public class NVSScript
    {
        public string nvsScriptPath;
        public string nvsFileName;
        public string familyName = string.Empty;
        public string newRevision;
        public string dialogNewRevision = string.Empty;
        public int majorRevision;
        public int minorRevision;
        public long subMinorRevision;
        public ushort validateMask = 0x0007;
        public bool isInBundle;
        public string fileNameInBundle = string.Empty;
        public bool hasSingleReset;
        public uint maxPowerUpSeconds;
        public string aboutInfo = string.Empty;
        public string minConcurrentFlashRevision = string.Empty;
        public List<NVSIdentity> identities = new List<NVSIdentity>();
        public List<KeyValuePair<string, string>> preburnMessages = new List<KeyValuePair<string, string>>();
        public List<string> relatedFiles = new List<string>();
        public List<RelativeNVSScript> relativeNVSScripts = new List<RelativeNVSScript>();

        /// <summary>
        /// The stand-in holds no unmanaged memory; the managed fields stay readable, as the callers
        /// expect (they store scripts after freeing them).
        /// </summary>
        public void FreeUnmanagedScript()
        {
        }

        /// <summary>
        /// For a kit installed in the FUDS folder: drops the identities whose firmware image
        /// (identity key "file") is not on disk.
        /// </summary>
        public void FilterIdentitiesForInstalledFile()
        {
            identities = identities.Where(i => i.imageFile == null || File.Exists(i.imageFile)).ToList();
        }

        /// <summary>An installed kit is usable when an identity is left and all its related files exist.</summary>
        public bool ValidateInstalledScript()
        {
            return identities.Count > 0 && relatedFiles.All(File.Exists);
        }
    }

    /// <summary>The part of a kit a flash needs.</summary>
    public class NVSScriptSlim
    {
        public string fileNameInBundle;
        internal readonly NVSScript Script;
        internal bool Freed;

        internal NVSScriptSlim(NVSScript script)
        {
            Script = script;
            fileNameInBundle = script.fileNameInBundle;
        }

        /// <summary>After this the script can no longer be flashed.</summary>
        public void FreeUnmanagedScript()
        {
            Freed = true;
        }

        /// <summary>True when the device key fits one of the kit's identities under the kit's validate mask.</summary>
        public bool CheckCompatibilityOfDevice(DotNetElectronicKey device)
        {
            return device != null && Script.identities.Any(i => KeyMatch.Fits(device, i, Script.validateMask));
        }
    }

    /// <summary>
    /// Identity matching. Validate mask bits: 0x01 vendor, 0x02 product type, 0x04 product code,
    /// 0x08 device firmware revision (identity's forFirmwareMajor/Minor, 0.0 = any), 0x10 device
    /// hardware revision (forHWMajor/Minor, 0.0 = any). An ID field fits when the device's value,
    /// under the identity's mask, equals the identity's value, as in the plug-in.
    /// </summary>
    internal static class KeyMatch
    {
        internal static bool Fits(DotNetElectronicKey device, NVSIdentity id, ushort validateMask)
        {
            return Fits(device, new DotNetElectronicKey
            {
                vendorID = id.vendor, vendorIDMask = id.vendorMask,
                productType = id.productType, productTypeMask = id.productTypeMask,
                productCode = id.productCode, productCodeMask = id.productCodeMask,
                firmwareMajor = id.forFirmwareMajor, firmwareMinor = id.forFirmwareMinor,
                hardwareMajor = id.forHWMajor, hardwareMinor = id.forHWMinor
            }, validateMask);
        }

        internal static bool Fits(DotNetElectronicKey device, DotNetElectronicKey id, ushort validateMask)
        {
            if ((validateMask & 0x01) != 0 && !Masked(device.vendorID, id.vendorID, id.vendorIDMask)) return false;
            if ((validateMask & 0x02) != 0 && !Masked(device.productType, id.productType, id.productTypeMask)) return false;
            if ((validateMask & 0x04) != 0 && !Masked(device.productCode, id.productCode, id.productCodeMask)) return false;
            if ((validateMask & 0x08) != 0 && !Revision(device.firmwareMajor, device.firmwareMinor, id.firmwareMajor, id.firmwareMinor)) return false;
            if ((validateMask & 0x10) != 0 && !Revision(device.hardwareMajor, device.hardwareMinor, id.hardwareMajor, id.hardwareMinor)) return false;
            return true;
        }

        internal static bool Masked(ushort value, ushort id, ushort mask)
        {
            return (value & mask) == id;
        }

        private static bool Revision(byte major, byte minor, byte forMajor, byte forMinor)
        {
            return (forMajor == 0 && forMinor == 0) || (major == forMajor && minor == forMinor);
        }
    }
}
