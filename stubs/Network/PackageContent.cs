// Stand-in for the network driver's package content: the name and
// FQN of the device node item type its browse creates under "RSLE".
using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt
{
    public static class PackageContent
    {
        public const string PackageName = "RSLinxEnt";
        public const string NodeTypeName = PackageName + ".Node";
        public static readonly string NodeTypeFqn = ItemType.GetFqn(NodeTypeName, PackageName);

        /// <summary>The root folder holding the browsed devices.</summary>
        public const string RootFqn = "RSLE";

        /// <summary>The node type's default collection: the devices behind a node (e.g. in its chassis).</summary>
        public const string DevicesPropName = "Devices";
    }
}
