/*
 * Models device identities for the CFPlus operations. IdentityNote pairs a catalog name with a
 * major and minor revision, and IdentityComparer orders these notes by name and then newest
 * revision first, which CheckDeleteByFqnList uses as the key order of its sorted dictionary.
 * Device builds a device description from an identity item, a family name, or a catalog number
 * with a CIP key. Its ObjectToInt and ObjectToUInt helpers turn property values into numbers and
 * fall back to 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    /// <summary>
    /// Identity over EIP encapsulation with Mask, used for compare
    /// </summary>
    internal class IdentityNote
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly string Name;

        public IdentityNote(string name, int major, int minor)
        {
            this.Major = major;
            this.Minor = minor;
            this.Name = name;
        }
    }

    internal class IdentityComparer : IComparer<IdentityNote>
    {
        public int Compare(IdentityNote x, IdentityNote y)
        {
            // Null sorts before any note, and two nulls compare equal.
            if (x == null && y == null)
            {
                return 0;
            }

            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            // Names compare ordinally, so case matters and "B" sorts before "a".
            var compare = string.Compare(x.Name, y.Name, StringComparison.Ordinal);
            if (compare == 0)
            {
                // Equal names sort by descending major, then descending minor; equal revisions
                // give 0.
                compare = x.Major == y.Major ? y.Minor.CompareTo(x.Minor) : y.Major.CompareTo(x.Major);
            }

            // Example: ("A",3,0) against ("A",2,5) gives 2.CompareTo(3) = -1, so revision 3.0
            // sorts first.
            return compare;
        }
    }

    /// <summary>
    /// Device info from Identity
    /// </summary>
    [DebuggerDisplay("{Name} - CIP:{VendorId}.{ProductType}.{ProductCode}")]
    internal class Device
    {
        public string Name;
        public string VendorName;
        public int VendorId;
        public int ProductType;
        public int ProductCode;
        public string Lifecycle;
        public bool Downloadable;
        public bool Family;
        /// <summary>
        /// The masks default to all sixteen bits set. The catalog and family constructors keep
        /// these defaults, while the identity-item constructor overwrites them.
        /// </summary>
        public int VendorIdMask = 0xFFFF;
        public int ProductTypeMask = 0xFFFF;
        public int ProductCodeMask = 0xFFFF;
        public List<int> ProductId = new List<int>();
        public List<Revision> Revisions = new List<Revision>();

        /// <summary>
        /// Yields each revision whose Version equals name; when none match, the result is an empty
        /// sequence.
        /// </summary>
        internal IEnumerable<Revision> this[string name] => Revisions.Where(obj => obj.Version.Equals(name));

        public Device()
        {
        }

        internal Device(IItem identityItem, string familyName = null)
        {
            VendorId = ObjectToInt(identityItem.Properties["Vendor"].Value);
            VendorName = GetVendorName(identityItem["Vendor"].ToString());
            if (string.IsNullOrEmpty(familyName))
            {
                Name = identityItem["Catalog"].ToString();
                ProductCode = ObjectToInt(identityItem.Properties["ProductCode"].Value);
                ProductType = ObjectToInt(identityItem.Properties["ProductType"].Value);
                // A mask property that is absent or not an integer becomes 0 here, not the 0xFFFF
                // default.
                VendorIdMask = ObjectToInt(identityItem.Properties["VendorMask"]?.Value);
                ProductTypeMask = ObjectToInt(identityItem.Properties["ProductTypeMask"]?.Value);
                ProductCodeMask = ObjectToInt(identityItem.Properties["ProductCodeMask"]?.Value);
                Family = false;
            }
            else
            {
                // A family device sets only vendor and name; product type and code stay 0.
                Name = familyName;
                Family = true;
            }
        }

        private static string GetVendorName(string vendorId)
        {
            var vendorNode = Item.GetInstance(
                Core.Namespace.FQN.AppendNamePart("Vendors", vendorId));
            var vendorValue = vendorNode?.Properties["value"]?.Value.ToString();
            // Falls back to the ID text when no vendor node or value is found.
            return vendorValue ?? vendorId;
        }

        internal static int ObjectToInt(object source)
        {
            // Null, non-numeric text and values outside the int range all yield 0; for example,
            // "42" gives 42 and "4.2" gives 0.
            if (!int.TryParse(source?.ToString(), out var result))
            {
                result = 0;
            }

            return result;
        }

        internal static uint ObjectToUInt(object source)
        {
            if (!uint.TryParse(source?.ToString(), out var result))
            {
                result = 0;
            }

            return result;
        }

        public Device(string catalogNumber, CipKey cipkey)
        {
            // The vendor is fixed to one member of ManageFirmwares.Vendor, and the masks keep
            // their defaults.
            VendorId = (int)ManageFirmwares.Vendor.Fenlevio;
            VendorName = GetVendorName(VendorId.ToString());
            Name = catalogNumber;
            ProductType = cipkey.TypeId;
            ProductCode = cipkey.CodeId;
            Family = false;
        }

        /// <summary>
        /// Compares the descriptive fields but ignores product type, product code and masks, and
        /// ProductId must match in order. Revisions are checked one way only: each revision here
        /// needs a match in obj by Revision.Common. So a device with no revisions matches any
        /// otherwise equal device, and x.Common(y) can differ from y.Common(x).
        /// </summary>
        public bool Common(Device obj)
        {
            if (Name != obj.Name)
            {
                return false;
            }

            if (VendorName != obj.VendorName)
            {
                return false;
            }

            if (VendorId != obj.VendorId)
            {
                return false;
            }

            if (Lifecycle != obj.Lifecycle)
            {
                return false;
            }

            if (Downloadable != obj.Downloadable)
            {
                return false;
            }

            if (Family != obj.Family)
            {
                return false;
            }

            if (!ProductId.SequenceEqual(obj.ProductId))
            {
                return false;
            }

            return Revisions.All(rev => obj.Revisions.Any(other => other.Common(rev)));
        }
    }
}
