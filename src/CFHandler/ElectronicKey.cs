// ReSharper disable SuggestVarOrType_SimpleTypes
using System;

using Microsoft.Win32.SafeHandles;

using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt;
using PackageContent = TELVEVIO.InfoPlatform.PlugIn.CFPlus.PackageContent;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
/// <summary>
/// Wrapper class for a DotNetElectronicKey to and from a IItem
/// 
/// </summary>
internal static class ElectronicKey
{
   /// <summary>
   /// Builds a key from an item whose physical type is the identity type of this plug-in's package
   /// content, and returns null for a null item or any other type. Each 16-bit ID and its mask are
   /// read from the item's own properties. The four revision fields are parsed as shorts and then
   /// narrowed to bytes.
   /// </summary>
   public static DotNetElectronicKey CreateFromIdentity(IItem item)
   {
      if (item == null)
         return null;

      // The cast requires ItemType to implement IPhysicalFqn, and the type is matched by its
      // physical fully qualified name.
      string strType = ((IPhysicalFqn)item.ItemType).PhysicalFqn;

      if (strType != PackageContent.NvsIdentityTypeFqn)
         return null;

      var key =
                  new DotNetElectronicKey
                  {
                     vendorID = ToUShort(item.Properties["Vendor"].Value),            //! 2
                     vendorIDMask = ToUShort(item.Properties["VendorMask"].Value),    //! 2
      
                     productType = ToUShort(item.Properties["ProductType"].Value),    //! 2
                     productTypeMask = ToUShort(item.Properties["ProductTypeMask"].Value),  //! 2
      
                     productCode = ToUShort(item.Properties["ProductCode"].Value),    //! 2
                     productCodeMask = ToUShort(item.Properties["ProductCodeMask"].Value),  //! 2
      
                     firmwareMajor = (byte)ToShort(item.Properties["Major"].Value),    //! 1
                     firmwareMinor = (byte)ToShort(item.Properties["Minor"].Value),    //! 1
      
                     hardwareMajor = (byte)ToShort(item.Properties["HwMajor"].Value),  //! 1
                     hardwareMinor = (byte)ToShort(item.Properties["HwMinor"].Value),  //! 1
                  };

      return key;
   } //! CreateFromIdentity ()

   /// <summary>
   /// Same shape as CreateFromIdentity, but it accepts the node type from the other package and
   /// reads the properties VendorID, MajorRevision and MinorRevision. No mask is read: every mask
   /// is UInt16.MaxValue (0xFFFF, all 16 bits set).
   /// </summary>
   public static DotNetElectronicKey CreateFromNode(IItem item)
   {
      if (item == null)
         return null;

      string strType = ((IPhysicalFqn)item.ItemType).PhysicalFqn;

      if (strType != TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt.PackageContent.NodeTypeFqn)
         return null;

      var key = new DotNetElectronicKey
      {
         vendorID = ToUShort(item.Properties["VendorID"].Value),
         vendorIDMask = UInt16.MaxValue,

         productType = ToUShort(item.Properties["ProductType"].Value),
         productTypeMask = UInt16.MaxValue,

         productCode = ToUShort(item.Properties["ProductCode"].Value),
         productCodeMask = UInt16.MaxValue,

         firmwareMajor = (byte)ToShort(item.Properties["MajorRevision"].Value),
         firmwareMinor = (byte)ToShort(item.Properties["MinorRevision"].Value),

         hardwareMajor = (byte)ToShort(item.Properties["HwMajor"].Value),
         hardwareMinor = (byte)ToShort(item.Properties["HwMinor"].Value),
      };

      return key;
   } //! CreateFromNode ()

   #region helper methods .. already existing for the properties.
   /// <summary>
   /// Parses the entry's text as a signed 16-bit integer. Text that does not parse, such as "abc"
   /// or "40000", gives 0, so an unreadable revision becomes 0. The entry must be non-null because
   /// ToString is called on it.
   /// </summary>
   private static short ToShort (object entry)
   {
      short _short;

      if (!Int16.TryParse(entry.ToString(), out _short))
         return 0;

      return _short;
   }

   /// <summary>
   /// The unsigned counterpart falls back to UInt16.MaxValue instead of 0. For example, "-1",
   /// "70000" or "abc" all give 65535, so an unreadable ID or mask reads as all bits set.
   /// </summary>
   private static ushort ToUShort (object entry)
   {
      ushort _ushort;

      if (!UInt16.TryParse(entry.ToString(), out _ushort))
         return UInt16.MaxValue;

      return _ushort;
   }
   #endregion

} //! class
} // namespace
