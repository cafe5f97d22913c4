/*
 * Holds the string names shared across the plug-in: item type names and full names, the plug-in
 * item's location, and the names of operations, properties and parameters. Each type name is
 * formed by joining a private leaf name onto PackageName with FQN.AppendNamePart. Each type's full
 * name then comes from ItemType.GetFqn, with PackageName as the package. The rest are literal
 * strings, so any code that matches on them depends on their exact text.
 */
using System;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Security;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus
{
    internal static class PackageContent
    {
        /// <summary>
        /// PackageName has three roles: the prefix of every type name, the package argument to
        /// ItemType.GetFqn, and the leaf name of the plug-in item under System.Applications.
        /// </summary>
        public const string PackageName = "ControlFLASH Plus";

        /// <summary>
        /// The leaf names are private; only the composed type names and full names are exposed.
        /// </summary>
        private const string PlugInName = "PlugIn";
        public static readonly string PlugInTypeName = FQN.AppendNamePart(PackageName, PlugInName);
        /// <summary>
        /// Static readonly fields initialize in textual order, so this can use PlugInTypeName
        /// declared just above; moved above that line, it would read null.
        /// </summary>
        public static readonly string PlugInTypeFqn = ItemType.GetFqn(PlugInTypeName, PackageName);

        /// <summary>
        /// RelativeNvsName is declared further down, but it is a const, so it is already available
        /// here whatever the field order. Unlike the other types, no full name is precomputed for
        /// it.
        /// </summary>
        public static readonly string RelativeNvsTypeName = FQN.AppendNamePart(PackageName, RelativeNvsName);

        internal const string PlugInParentFqn = "System.Applications";
        /// <summary>
        /// The plug-in item sits directly under System.Applications and is named after the package.
        /// </summary>
        public static readonly string PlugInItemFqn = FQN.AppendNamePart(PlugInParentFqn, PackageName);

        private const string TemplateRecordName = "TemplateRecord";
        public static readonly string TemplateRecordTypeName = FQN.AppendNamePart(PackageName, TemplateRecordName);
        public static readonly string TemplateRecordTypeFqn = ItemType.GetFqn(TemplateRecordTypeName, PackageName);

        private const string TemplatesDirName = "Templates";
        public static readonly string TemplatesDirTypeName = FQN.AppendNamePart(PackageName, TemplatesDirName);
        public static readonly string TemplatesDirTypeFqn = ItemType.GetFqn(TemplatesDirTypeName, PackageName);

        private const string TemplateName = "Template";
        public static readonly string TemplateTypeName = FQN.AppendNamePart(PackageName, TemplateName);
        public static readonly string TemplateTypeFqn = ItemType.GetFqn(TemplateTypeName, PackageName);

        private const string KitLocName = "KitLocation";
        public static readonly string KitLocTypeName = FQN.AppendNamePart(PackageName, KitLocName);
        public static readonly string KitLocTypeFqn = ItemType.GetFqn(KitLocTypeName, PackageName);

        private const string NvsName = "FWKit";
        public static readonly string NvsTypeName = FQN.AppendNamePart(PackageName, NvsName);
        public static readonly string NvsTypeFqn = ItemType.GetFqn(NvsTypeName, PackageName);

        /// <summary>
        /// IdentitiesPropName names a property, whereas the Identity leaf below builds an item
        /// type; they are separate strings.
        /// </summary>
        public const string IdentitiesPropName = "Identities";
        private const string NvsIdentityName = "Identity";
        public static readonly string NvsIdentityTypeName = FQN.AppendNamePart(PackageName, NvsIdentityName);
        public static readonly string NvsIdentityTypeFqn = ItemType.GetFqn(NvsIdentityTypeName, PackageName);

        /// <summary>
        /// FwLocations and InstalledDrivers each pair a name with a description constant, the same
        /// pattern Configuration uses for its settings.
        /// </summary>
        public const string FwLocations = "FwKitLocations";
        public const string FwLocationsDescription = "Firmware kit locations";

        /// <summary>
        /// From here on the suffix marks the role: OpName for operations, PropName for properties,
        /// ParName for parameters. A few names, such as DeviceFQNs, carry no suffix.
        /// </summary>
        public const string SaveDataOpName  = "SaveData";
        public const string LoadDataOpName  = "LoadData";
        public const string AllRevisionsOpName = "LoadAllRevisionsOnDisk";
        public const string AddRevisionsOpName = "CheckNewRevisionsOnDisk";
        public const string GetKitLocOpName = "GetFwKitStaticLocations";
        public const string SearchOpName = "Search";
        public const string OpenFileOpName = "OpenFile";
        /// <summary>
        /// PathPropName and DevicePathPropName both hold Path, so they denote the same key, yet
        /// changing one constant does not change the other.
        /// </summary>
        public const string PathPropName = "Path";
        public const string StatusPropName = "Status";
        public const string ManageFirmwaresOpName = "ManageFirmwares";
        public const string FlashToOpName = "FlashTo";
        public const string DeviceFqnParName = "DeviceFqn";
        public const string OperationResultName = "Result";
        public const string FirmwareFqnsParName = "FirmwareFqns";

        public const string InstalledDrivers = "InstalledDrivers";
        public const string InstalledDriversDescription = "Installed Drivers Infomations";

        public const string CreateReportOpName = "CreateReport";
        public const string ShowReportsOpName = "ShowReports";
        public const string OpenReportsAutoSaveLocationOpName = "OpenReportsAutoSaveLocation";
        public const string CanceledTaskReportToOpName = "CanceledTaskReport";
        public const string ClearReportDataOpName = "ClearReportData";

        public const string HelpFilesLocationName = "HelpFilesLocation";

        public const string EngineeringModePropName = "EngineeringMode";
        public const string DeviceKeyParName = "DeviceKey";
        public const string AddNewRevisionsFromFileOpName = "AddNewRevisionsFromFile";
        public const string GetRevisionForEngineeringModeOpName = "GetRevisionFromFileForEngineeringMode";
        public const string SearchRevisionForEngineeringModeOpName = "SearchRevisionForEngineeringMode";
        public const string EmptyRevisionsForEngineeringModeOpName = "EmptyRevisionsForEngineeringMode";

        public const string LogFilesLocationName = "LogFilesLocation";
        public const string OpenFolderOpName = "OpenFolder";
        public const string OpenFolderAndSelectFileOpName = "OpenFolderAndSelectFile";

        public const string LocalFwDbExistPropName = "LocalFWDBExist";
        public const string LoadRevisionsFromLocalFwDbOpName = "LoadRevisionsFromLocalFWDB";

        public const string DetectRevisionsChangesOpName = "DetectRevisionsChanges";

        /// <summary>
        /// Each identity property has a companion name that differs only by the Mask suffix.
        /// </summary>
        public const string VendorPropName          = "Vendor";
        public const string VendorPropNameMask      = "VendorMask";

        public const string ProductTypePropName     = "ProductType";
        public const string ProductTypePropNameMask = "ProductTypeMask";

        public const string ProductCodePropName     = "ProductCode";
        public const string ProductCodePropNameMask = "ProductCodeMask";

        public const string DevicePathPropName      = "Path";
        public const string VersionPropName         = "Version";

        public const string ValidateMaskPropName    = "ValidateMask";
        public const string CatalogPropName         = "Catalog";

        public const string MajorPropName           = "Major";
        public const string MinorPropName           = "Minor";
        public const string HwMajorPropName         = "HwMajor";
        public const string HwMinorPropName         = "HwMinor";
        public const string FamilyPropName          = "Family";
        public const string FilePathPropName        = "FilePath";
        public const string ReleaseNotesFilePathPropName = "ReleaseNotesFilePath";

        public const string FilesPropName = "Files";
        public const string PreBurnMessPropName     = "PreBurnMessages";

        public const string RevisionPropName        = "NewRevision";
        public const string FirmwareMajorPropName   = "MajorRevision";
        public const string FirmwareMinorPropName   = "MinorRevision";
        public const string FirmwareSubMinorPropName= "SubMinorRevision";

        public const string ReferenceKeyPropName    = "ReferenceKey";
        public const string FileEigenvaluePropName  = "FileEigenvalue";

        /// <summary>
        /// FwDataBaseVersion is a literal value rather than a property name; the next constant is
        /// the property name, a different string.
        /// </summary>
        public const string FwDataBaseVersion       = "1.4";
        public const string FwDataBaseVersionPropName = "FwDataVersion";

        public const string RequirePcdcDataPropName = "RequirePCDCData";
        public const string SilentModePropName      = "SilentMode";

        public const string IsInBundlePropName      = "IsInBundle";
        public const string FileNameInBundlePropName= "FileNameInBundle";

        public const string HasSingleResetPropName  = "HasSingleReset";
        public const string MaxPowerUpSecondsPropName = "MaxPowerUpSeconds";

        // Relative NVSs properties
        public const string RelativeNvssPropName        = "RelativeNVSs";
        /// <summary>
        /// Private, but read by RelativeNvsTypeName near the top of the class.
        /// </summary>
        private const string RelativeNvsName              = "RelativeNVS";
        public const string RelativeNvsCipPathPropName  = "CIPPath";
        public const string RelativeNvsRevisionPropName = "Revision";
        public const string RelativeNvsIdentitiesPropName = "RelativeNVSIdentities";
        /// <summary>
        /// RelativeNvsIdentitiesPropName and RelativeNvsIdentityName differ only in plural versus
        /// singular, so a typo between them still compiles.
        /// </summary>
        public const string RelativeNvsIdentityName     = "RelativeNVSIdentity";


        public const string GetFudsLocationOpName       = "GetFUDSLocation";

        public const string AboutInfoPropName           = "AboutInfo";

        public const string MinConcurrentFlashRevisionPropName = "MinConcurrentFlashRevision";

        public const string LoadFwKitDynamicLocationsOpName = "LoadFwKitDynamicLocations";

        public const string IsRevisionInstalledOpName = "IsRevisionInstalled";

        public const string RequireLocalDataPropName = "RequireLocalData";

        // FW Download Service properties & operations
        public const string FlashDeviceOpName = "Flash";
        /// <summary>
        /// The Flash names keep their own prefix even where the text repeats: FlashPropResult
        /// equals OperationResultName, and FlashPropReturn equals RelativeDeviceFqnsPropReturn.
        /// </summary>
        public const string FlashPropDeviceFqn = "DeviceFQN";
        public const string FlashPropRevisionFqn = "FWRevisionFQN";
        public const string FlashPropResult = "Result";
        public const string FlashPropReturn = "Response";
        public const string FlashPropPostponeReset = "PostponeReset";

        public const string CheckConcurrentResetOpName = "CheckConcurrentReset";

        public const string CheckDeleteOpName = "CheckDelete";
        public const string DeleteOpName = "DeleteOnDisk";
        public const string GetRelativeDevicesOpName = "GetRelativeDevices";
        public const string DevicesPropName = "Devices";
        public const string RelativeDeviceFqnsPropReturn = "Response";
        public const string DeleteFirmwaresOpName = "DeleteFirmwaresOnDisk";
        public const string GetStartFqnOpName = "StartDeviceFqn";

        /// <summary>
        /// DeviceFQNs differs from FlashPropDeviceFqn and DeviceFqnParName in case and plural, so
        /// case-sensitive string comparisons treat them as different keys.
        /// </summary>
        public const string DeviceFQNs = "DeviceFQNs";
        public const string LoadDeviceStatusOpName = "LoadDeviceStatus";
        public const string GetDeviceLifecycleOpName = "GetDeviceLifecycle";

        /// <summary>
        /// In this last group each parameter name is listed beside an operation: CipKeys after
        /// LoadProducts, VersionIds after CheckCrossCompatibility, and CompatibilityEntities after
        /// GetCompatibilityChoices.
        /// </summary>
        public const string LoadProductsOpName              = "LoadProducts";
        public const string CipKeysParName                  = "CipKeys";
        public const string LoadCompatibilityOpName         = "LoadCompatibility";
        public const string CheckCrossCompatibilityOpName   = "CheckCrossCompatibility";
        public const string VersionIdsParName               = "VersionIds";
        public const string GetCompatibilityChoicesOpName   = "GetCompatibilityChoices";
        public const string CompatibilityEntitiesParName    = "CompatibilityEntities";
    }
}
