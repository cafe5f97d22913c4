using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    /// <summary>
    /// DeviceLifecycleData.
    /// </summary>
    public class DeviceLifecycleData
    {
        /// <summary>The device FQN</summary>
        public readonly string DeviceFqn = string.Empty;

        /// <summary>CIP Key</summary>
        public CipKey CipKey = new CipKey(0, 0);

        /// <summary>The catalog number</summary>
        public string CatalogNumber = string.Empty;

        /// <summary>The lifecycle</summary>
        public string Lifecycle = string.Empty;

        /// <summary>
        /// true, if the device is TELVEVIO; false, if the device is a Third Party Device
        /// </summary>
        public bool IsVendorRa = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceLifecycleData"/> class.
        /// </summary>
        /// <param name="deviceFqn">The device FQN.</param>
        public DeviceLifecycleData(string deviceFqn)
        {
            // A null or empty FQN leaves DeviceFqn as the empty string, so the field is never
            // null.
            if (string.IsNullOrEmpty(deviceFqn))
            {
                return;
            }

            this.DeviceFqn = deviceFqn;
        }
    }
}
