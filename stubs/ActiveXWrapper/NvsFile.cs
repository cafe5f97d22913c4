// Stand-in for the device engine's kit file reader.
//
// A kit (.nvs) is a plain text file of its own format:
//   - one "key = value" per line; blank lines and lines starting with '#' or ';' are ignored;
//   - keys are case-insensitive; numbers are decimal or 0x-prefixed hex; booleans true/false;
//   - keys before the first section describe the kit, then sections follow, each started by a
//     line "[name]" and holding the keys listed for it. An unknown key or section makes the file
//     unreadable (no script comes out of it).
//
//   revision                    required, "major.minor", e.g. 33.011 (newRevision is the text,
//                               majorRevision 33, minorRevision 11)
//   subMinorRevision            default 0
//   dialogNewRevision, familyName, aboutInfo, minConcurrentFlashRevision   text, default empty
//   validateMask                default 0x0007 (0x01 vendor, 0x02 product type, 0x04 product
//                               code, 0x08 device firmware revision, 0x10 device hardware revision)
//   hasSingleReset              default false
//   maxPowerUpSeconds           default 0
//
//   [identity]          one per device identity, at least one is required:
//       name (default: catalogName), catalogName, vendor, vendorMask, productType,
//       productTypeMask, productCode, productCodeMask (masks default 0xFFFF),
//       forFirmwareMajor, forFirmwareMinor, forHWMajor, forHWMinor (default 0 = any),
//       file (firmware image for this identity; when the kit is installed in the FUDS folder the
//             identity is dropped if the image is missing)
//   [preburn]           any "key = message" lines (messages shown before the flash)
//   [related]           "file = name" lines, repeatable: files the kit uses. An installed kit is
//                       valid only when they all exist.
//   [relative]          a kit a relative device needs: cipPath (relative to the flashed device's
//                       CIP path, see RSLEWrapper.BrowseProvider.ConcatenateRelativeCIPPath),
//                       revision
//   [relativeIdentity]  an identity of the preceding [relative]: vendor, vendorMask,
//                       productType, productTypeMask, productCode, productCodeMask
//
// File names ("file") are relative to the folder of the kit file (for a bundle: of the .dmk) and
// are stored as full paths. A .dmk bundle is a zip archive; each entry ending in .nvs is read as
// one kit (isInBundle true, fileNameInBundle = entry name, nvsScriptPath = the .dmk path).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TELVEVIO.CFPlus.ActiveXWrapper
{
    internal static class NvsFile
    {
        /// <summary>Reads one .nvs file. Throws InvalidDataException with the reason when it is not a kit.</summary>
        internal static NVSScript Read(string path)
        {
            string full = Path.GetFullPath(path);
            var bytes = File.ReadAllBytes(full);
            if (bytes.Length >= 2 && bytes[0] == 'P' && bytes[1] == 'K')
                throw new InvalidDataException($"{full}: a zip archive (bundle), not a kit file");
            var lines = File.ReadAllLines(full);
            var script = Parse(lines, Path.GetDirectoryName(full), full);
            script.nvsScriptPath = full;
            script.nvsFileName = Path.GetFileName(full);
            return script;
        }

        /// <summary>
        /// Reads every .nvs entry of a .dmk bundle. Entries that are not kits are skipped and their
        /// reasons returned in <paramref name="errors"/>. Throws when the file is not a zip.
        /// </summary>
        internal static List<NVSScript> ReadBundle(string path, List<string> errors)
        {
            string full = Path.GetFullPath(path);
            var scripts = new List<NVSScript>();
            using (var zip = ZipFile.OpenRead(full))
            {
                foreach (var entry in zip.Entries.Where(e => e.FullName.EndsWith(".nvs", StringComparison.OrdinalIgnoreCase)))
                {
                    var lines = new List<string>();
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null) lines.Add(line);
                    }

                    try
                    {
                        var script = Parse(lines, Path.GetDirectoryName(full), full + ":" + entry.FullName);
                        script.nvsScriptPath = full;
                        script.nvsFileName = entry.Name;
                        script.isInBundle = true;
                        script.fileNameInBundle = entry.FullName;
                        scripts.Add(script);
                    }
                    catch (InvalidDataException e)
                    {
                        errors.Add(e.Message);
                    }
                }
            }

            return scripts;
        }

        private static NVSScript Parse(IEnumerable<string> lines, string folder, string source)
        {
            var script = new NVSScript();
            string section = "";
            bool hasRevision = false;
            NVSIdentity identity = null;
            RelativeNVSScript relative = null;
            RelativeNVSIdentity relativeIdentity = null;
            int number = 0;

            foreach (var raw in lines)
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;

                string where = $"{source}, line {number}";
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    switch (section)
                    {
                        case "identity":
                            identity = new NVSIdentity();
                            script.identities.Add(identity);
                            break;
                        case "relative":
                            relative = new RelativeNVSScript();
                            script.relativeNVSScripts.Add(relative);
                            break;
                        case "relativeidentity":
                            if (relative == null) throw new InvalidDataException($"{where}: [relativeIdentity] without a preceding [relative]");
                            relativeIdentity = new RelativeNVSIdentity();
                            relative.relativeIdentities.Add(relativeIdentity);
                            break;
                        case "preburn":
                        case "related":
                            break;
                        default:
                            throw new InvalidDataException($"{where}: unknown section [{section}]");
                    }

                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq <= 0) throw new InvalidDataException($"{where}: expected 'key = value'");
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                string k = key.ToLowerInvariant();

                switch (section)
                {
                    case "":
                        switch (k)
                        {
                            case "revision":
                                var parts = value.Split('.');
                                if (parts.Length != 2 || !int.TryParse(parts[0], out script.majorRevision)
                                                      || !int.TryParse(parts[1], out script.minorRevision))
                                    throw new InvalidDataException($"{where}: revision must be 'major.minor'");
                                script.newRevision = value;
                                hasRevision = true;
                                break;
                            case "subminorrevision": script.subMinorRevision = (long)Number(value, where, long.MaxValue); break;
                            case "dialognewrevision": script.dialogNewRevision = value; break;
                            case "familyname": script.familyName = value; break;
                            case "aboutinfo": script.aboutInfo = value; break;
                            case "minconcurrentflashrevision": script.minConcurrentFlashRevision = value; break;
                            case "validatemask": script.validateMask = (ushort)Number(value, where, ushort.MaxValue); break;
                            case "hassinglereset": script.hasSingleReset = Bool(value, where); break;
                            case "maxpowerupseconds": script.maxPowerUpSeconds = (uint)Number(value, where, uint.MaxValue); break;
                            default: throw Unknown(where, key);
                        }
                        break;
                    case "identity":
                        if (SetKeyField(identity, k, value, where)) break;
                        switch (k)
                        {
                            case "name": identity.Name = value; break;
                            case "catalogname": identity.catalogName = value; break;
                            case "forfirmwaremajor": identity.forFirmwareMajor = (byte)Number(value, where, byte.MaxValue); break;
                            case "forfirmwareminor": identity.forFirmwareMinor = (byte)Number(value, where, byte.MaxValue); break;
                            case "forhwmajor": identity.forHWMajor = (byte)Number(value, where, byte.MaxValue); break;
                            case "forhwminor": identity.forHWMinor = (byte)Number(value, where, byte.MaxValue); break;
                            case "file": identity.imageFile = Path.Combine(folder, value); break;
                            default: throw Unknown(where, key);
                        }
                        break;
                    case "preburn":
                        script.preburnMessages.Add(new KeyValuePair<string, string>(key, value));
                        break;
                    case "related":
                        if (k != "file") throw Unknown(where, key);
                        script.relatedFiles.Add(Path.Combine(folder, value));
                        break;
                    case "relative":
                        switch (k)
                        {
                            case "cippath": relative.relativeNVSCIPPath = value; break;
                            case "revision": relative.relativeNVSRevision = value; break;
                            default: throw Unknown(where, key);
                        }
                        break;
                    case "relativeidentity":
                        if (!SetKeyField(relativeIdentity, k, value, where)) throw Unknown(where, key);
                        break;
                }
            }

            if (!hasRevision) throw new InvalidDataException($"{source}: no revision");
            if (script.identities.Count == 0) throw new InvalidDataException($"{source}: no [identity]");
            foreach (var id in script.identities)
            {
                if (string.IsNullOrEmpty(id.Name)) id.Name = id.catalogName;
                if (string.IsNullOrEmpty(id.Name)) throw new InvalidDataException($"{source}: an [identity] has neither name nor catalogName");
                if (id.catalogName == null) id.catalogName = id.Name;
            }

            return script;
        }

        /// <summary>
        /// Sets one of the CIP key fields that kit and relative identities share; false for any
        /// other key.
        /// </summary>
        private static bool SetKeyField(RelativeNVSIdentity identity, string k, string value, string where)
        {
            switch (k)
            {
                case "vendor": identity.vendor = UShort(value, where); return true;
                case "vendormask": identity.vendorMask = UShort(value, where); return true;
                case "producttype": identity.productType = UShort(value, where); return true;
                case "producttypemask": identity.productTypeMask = UShort(value, where); return true;
                case "productcode": identity.productCode = UShort(value, where); return true;
                case "productcodemask": identity.productCodeMask = UShort(value, where); return true;
                default: return false;
            }
        }

        private static Exception Unknown(string where, string key)
        {
            return new InvalidDataException($"{where}: unknown key '{key}'");
        }

        private static ushort UShort(string value, string where)
        {
            return (ushort)Number(value, where, ushort.MaxValue);
        }

        private static ulong Number(string value, string where, ulong max)
        {
            bool ok = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.TryParse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)
                : ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out n);
            if (!ok || n > max) throw new InvalidDataException($"{where}: '{value}' is not a number up to {max}");
            return n;
        }

        private static bool Bool(string value, string where)
        {
            if (!bool.TryParse(value, out var b)) throw new InvalidDataException($"{where}: '{value}' is not true or false");
            return b;
        }
    }
}
