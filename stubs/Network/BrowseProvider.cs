// Stand-in for the network driver's browse provider: reachability and
// properties of a device by path, the CIP paths of the browsed devices, and relative CIP path
// resolution. It answers from the loaded network (TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt.Network).
using System;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt;

namespace RSLEWrapper
{
    public class BrowseProvider
    {
        /// <summary>GetAllProperties error codes.</summary>
        private const uint ErrorUnknownDevice = 1;
        private const uint ErrorDeviceOffline = 2;

        public static BrowseProvider Instance { get; } = new BrowseProvider();

        /// <summary>
        /// The device's current properties (node item property names), or null with errorCode 1
        /// (no device at that path / sub-device index) or 2 (device offline). errorCode 0 on success.
        /// </summary>
        public Dictionary<string, object> GetAllProperties(string devicePath, ushort subDeviceIndex, out uint errorCode)
        {
            var device = Network.Find(devicePath, subDeviceIndex);
            if (device == null)
            {
                errorCode = ErrorUnknownDevice;
                return null;
            }

            if (!device.Online)
            {
                errorCode = ErrorDeviceOffline;
                return null;
            }

            errorCode = 0;
            return device.Properties().ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Device node FQN -> CIP path of every browsed device (a snapshot).</summary>
        public Dictionary<string, string> DevicesCipPathCache => Network.CipPaths();

        /// <summary>
        /// The full CIP paths a relative CIP path names from a primary device's CIP path. Both are
        /// comma separated segments ("port,link" pairs). In the relative path ".." steps back one
        /// pair (e.g. out of the primary's slot), any other segment is appended; '|' separates
        /// alternatives, each giving one candidate. Example: primary "2,Line1,1,0" and relative
        /// "..,1,1|..,1,2" give "2,Line1,1,1" and "2,Line1,1,2". Empty when either is empty; an
        /// alternative stepping back past the start gives no candidate.
        /// </summary>
        public static List<string> ConcatenateRelativeCIPPath(string primaryCipPath, string relativeCipPath)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(primaryCipPath) || string.IsNullOrWhiteSpace(relativeCipPath)) return result;

            foreach (var alternative in relativeCipPath.Split('|'))
            {
                var segments = Segments(primaryCipPath);
                bool valid = true;
                foreach (var segment in Segments(alternative))
                {
                    if (segment != "..")
                    {
                        segments.Add(segment);
                    }
                    else if (segments.Count >= 2)
                    {
                        segments.RemoveRange(segments.Count - 2, 2);
                    }
                    else
                    {
                        valid = false;
                        break;
                    }
                }

                if (valid && segments.Count > 0) result.Add(string.Join(",", segments));
            }

            return result;
        }

        private static List<string> Segments(string path)
        {
            return path.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }
    }
}
