// Stand-in for the device engine's electronic key type:
// the identity of a device (vendor, product type, product code with masks, firmware and
// hardware revision) as the plug-in passes it to the engine.
namespace TELVEVIO.CFPlus.ActiveXWrapper
{
    public class DotNetElectronicKey
    {
        public ushort vendorID;
        public ushort vendorIDMask;
        public ushort productType;
        public ushort productTypeMask;
        public ushort productCode;
        public ushort productCodeMask;
        public byte firmwareMajor;
        public byte firmwareMinor;
        public byte hardwareMajor;
        public byte hardwareMinor;
    }
}
