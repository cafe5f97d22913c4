// Stand-in for the network driver and the devices on the network: a
// simulated network read from a JSON description, browsed into device node items under "RSLE".
// The same devices answer BrowseProvider (reachability, CIP paths) and the device engine
// (CCFActiveXWrapper: status, flash). A flash changes the device's revision and its node item.
//
// Network file:
// { "devices": [ {
//     "name": "PLC_Main",              item name, unique in the file
//     "parent": "Line1",               name of the device it sits behind (its node holds this one
//                                      in its "Devices" collection); omitted: directly under RSLE
//     "path": "Line1\\Backplane\\0",   the device path (plain names, '\' separated; a child's path
//                                      starts with its parent's)
//     "cipPath": "2,Line1,1,0",        CIP route: "port,link" pairs, comma separated
//     "vendor": 1, "productType": 14, "productCode": 150,
//     "majorRevision": 32, "minorRevision": 11, "subMinorRevision": 0, "hwMajor": 1, "hwMinor": 0,
//     "serial": "305419896", "catalog": "FX-C500",
//     "type": "0", "address": "",      Type "3" = racked: Address is its sub-device index
//     "deviceStatus": 0, "deviceStatusEx": 96,   status bits (0x02 safety locked; Ex 0x60 remote run)
//     "online": true                   default true; an offline device is browsed but unreachable
// } ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;

namespace TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt
{
    // The fields are filled by the JSON reader.
#pragma warning disable CS0649
    internal sealed class NetworkDevice
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("parent")] public string Parent;
        [JsonProperty("path")] public string Path;
        [JsonProperty("cipPath")] public string CipPath = string.Empty;
        [JsonProperty("vendor")] public ushort Vendor;
        [JsonProperty("productType")] public ushort ProductType;
        [JsonProperty("productCode")] public ushort ProductCode;
        [JsonProperty("majorRevision")] public byte MajorRevision;
        [JsonProperty("minorRevision")] public byte MinorRevision;
        [JsonProperty("subMinorRevision")] public long SubMinorRevision;
        [JsonProperty("hwMajor")] public byte HwMajor;
        [JsonProperty("hwMinor")] public byte HwMinor;
        [JsonProperty("serial")] public string Serial = string.Empty;
        [JsonProperty("catalog")] public string Catalog = string.Empty;
        [JsonProperty("type")] public string Type = "0";
        [JsonProperty("address")] public string Address = string.Empty;
        [JsonProperty("deviceStatus")] public uint DeviceStatus;
        [JsonProperty("deviceStatusEx")] public uint DeviceStatusEx;
        [JsonProperty("online")] public bool Online = true;

        /// <summary>The FQN of the device's node item, set by the browse.</summary>
        [JsonIgnore] public string Fqn;
#pragma warning restore CS0649

        /// <summary>The node item's properties (names as the plug-in reads them).</summary>
        internal NamedValueBag Properties()
        {
            return new NamedValueBag
            {
                { "VendorID", (int)Vendor },
                { "ProductType", (int)ProductType },
                { "ProductCode", (int)ProductCode },
                { "MajorRevision", (int)MajorRevision },
                { "MinorRevision", (int)MinorRevision },
                { "SubMinorRevision", SubMinorRevision },
                { "HwMajor", (int)HwMajor },
                { "HwMinor", (int)HwMinor },
                { "Path", Path },
                { "CIPPath", CipPath },
                { "SerialNum", Serial },
                { "Catalog", Catalog },
                { "Type", Type },
                { "Address", Address }
            };
        }
    }

    public static class Network
    {
        private sealed class NetworkFile
        {
            [JsonProperty("devices")] public List<NetworkDevice> Devices = new List<NetworkDevice>();
        }

        private static readonly object Sync = new object();
        private static List<NetworkDevice> _devices = new List<NetworkDevice>();

        /// <summary>
        /// Loads the network description and browses it: the node item type is registered (if
        /// missing), the "RSLE" folder is made anew and holds one node item per device.
        /// </summary>
        public static void Load(string jsonFile)
        {
            var devices = JsonConvert.DeserializeObject<NetworkFile>(File.ReadAllText(jsonFile))?.Devices
                          ?? new List<NetworkDevice>();
            foreach (var device in devices)
            {
                if (string.IsNullOrEmpty(device.Name) || string.IsNullOrEmpty(device.Path))
                    throw new InvalidDataException($"{jsonFile}: every device needs a name and a path");
                if (devices.Count(d => string.Equals(d.Name, device.Name, StringComparison.OrdinalIgnoreCase)) > 1)
                    throw new InvalidDataException($"{jsonFile}: device name '{device.Name}' is used twice");
                if (!string.IsNullOrEmpty(device.Parent) && !devices.Any(d => string.Equals(d.Name, device.Parent, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException($"{jsonFile}: device '{device.Name}' names an unknown parent '{device.Parent}'");
            }

            Browse(devices);
            lock (Sync) _devices = devices;
        }

        private static void Browse(List<NetworkDevice> devices)
        {
            var nodeType = ItemType.Get(PackageContent.NodeTypeName, PackageContent.PackageName) ?? CreateNodeType();

            Item.GetInstance(PackageContent.RootFqn)?.Delete();
            var root = WellKnownItemTypes.Folder.CreateItem(Property.GetProperty(""), PackageContent.RootFqn);

            void Add(IItem parent, NetworkDevice device)
            {
                var item = nodeType.CreateItem(parent, device.Name, device.Name, device.Catalog, device.Properties());
                device.Fqn = item.PhysicalFqn;
                foreach (var child in devices.Where(d => string.Equals(d.Parent, device.Name, StringComparison.OrdinalIgnoreCase)))
                    Add(item, child);
            }

            foreach (var device in devices.Where(d => string.IsNullOrEmpty(d.Parent)))
                Add(root, device);
        }

        private static IItemType CreateNodeType()
        {
            var type = ItemType.Create(PackageContent.NodeTypeName, PackageContent.PackageName);
            foreach (var name in new[] { "VendorID", "ProductType", "ProductCode", "MajorRevision", "MinorRevision", "HwMajor", "HwMinor" })
                type.CreatePropertyType<IInt32PropertyType>(name);
            type.CreatePropertyType<IInt64PropertyType>("SubMinorRevision");
            foreach (var name in new[] { "Path", "CIPPath", "SerialNum", "Catalog", "Type", "Address" })
                type.CreatePropertyType<IStringPropertyType>(name);
            var children = type.CreatePropertyType<ICollectionPropertyType>(PackageContent.DevicesPropName);
            children.CollectionDataType.TargetItemType = type;
            type.SetDefaultProperty(children);
            return type;
        }

        /// <summary>
        /// The device at the path (case-insensitive). Of racked devices (Type "3") only the one whose
        /// Address is the sub-device index counts.
        /// </summary>
        internal static NetworkDevice Find(string path, ushort subDeviceIndex)
        {
            lock (Sync)
            {
                return _devices.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)
                                                    && (d.Type != "3" || d.Address == subDeviceIndex.ToString()));
            }
        }

        /// <summary>Device node FQN -> CIP path, for every browsed device that has one.</summary>
        internal static Dictionary<string, string> CipPaths()
        {
            lock (Sync)
            {
                return _devices.Where(d => d.Fqn != null && !string.IsNullOrEmpty(d.CipPath))
                               .ToDictionary(d => d.Fqn, d => d.CipPath);
            }
        }

        /// <summary>
        /// The device now runs the given revision: the model and its node item change. False when
        /// the device is no longer part of the loaded network.
        /// </summary>
        internal static bool SetRevision(NetworkDevice device, int major, int minor, long subMinor)
        {
            lock (Sync)
            {
                if (!_devices.Contains(device)) return false;
                device.MajorRevision = (byte)major;
                device.MinorRevision = (byte)minor;
                device.SubMinorRevision = subMinor;
            }

            var item = Item.GetInstance(device.Fqn);
            if (item != null)
            {
                item["MajorRevision"] = major;
                item["MinorRevision"] = minor;
                item["SubMinorRevision"] = subMinor;
            }

            return true;
        }
    }
}
