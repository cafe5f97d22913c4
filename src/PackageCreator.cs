/*
 * Registers the ControlFLASH Plus item types with the platform's type system at plug-in load:
 * firmware revision (NVS) records and their identities, relative NVS entries, kit locations,
 * templates, and the plug-in type with its properties and callable operations. CreateIfNeeded
 * looks up each type by name and builds only the ones that are missing. It goes in dependency
 * order, because several types hold collections whose target is another type built just before
 * them. The static fields keep the resolved types for the rest of the plug-in. The plug-in type is
 * handled differently: every property and operation is added one by one if absent, so an existing
 * stored type gains new members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus
{
    /// <summary>
    /// Holds no instance state; every member is static, and each field stays null until
    /// CreateIfNeeded has set it.
    /// </summary>
    internal static class PackageCreator
    {
        /// <summary>
        /// Set by CreateIfNeeded, from either an existing stored type or a newly created one. Other
        /// plug-in code reads these shared fields, so it must run after CreateIfNeeded has
        /// completed without throwing.
        /// </summary>
        internal static IItemType PlugInItemType;
        internal static IItemType TemplatesDirItemType;
        internal static IItemType KitLocItemType;
        internal static IItemType NvsItemType;
        internal static IItemType NvsIdentityItemType;
        internal static IItemType RelativeNvsType;
        internal static IItemType RelativeNvsIdentityItemType;
        /// <summary>
        /// These two are private because only CreateTemplate and CreateTemplatesDir need them, as
        /// collection targets.
        /// </summary>
        private static IItemType _templateRecordItemType;
        private static IItemType _templateItemType;

        /// <summary>
        /// Create the necessary ItemTypes, related to the package.
        /// </summary>
        internal static void CreateIfNeeded()
        {
            // Any exception from a lookup or creation step ends in the single catch below, so a
            // failure partway through leaves the fields set so far assigned and the rest still
            // null.
            try
            {
                // Each block follows the same pattern: look up by type name within the
                // "ControlFLASH Plus" group, and build only on null. When a type already exists
                // its Create method is skipped entirely, so a property added to, say,
                // CreateIdentity reaches only a freshly created type and never an existing one.
                NvsIdentityItemType = ItemType.Get(PackageContent.NvsIdentityTypeName, "ControlFLASH Plus");
                if (NvsIdentityItemType == null)
                {
                    CreateIdentity();
                }
                // The name here is a literal and not a PackageContent constant, so this string and
                // the one in CreateRelativeNvsIdentity must stay identical, or the lookup would
                // miss every time.
                RelativeNvsIdentityItemType = ItemType.Get("RelativeNVSIdentity", "ControlFLASH Plus");
                if (RelativeNvsIdentityItemType == null)
                {
                    CreateRelativeNvsIdentity();
                }
                // Must follow the relative identity lookup, because CreateRelativeNvs points its
                // RelativeNVSIdentities collection at RelativeNvsIdentityItemType. If the order
                // were swapped, that field would still be null on a first load.
                RelativeNvsType = ItemType.Get(PackageContent.RelativeNvsTypeName, "ControlFLASH Plus");
                if (RelativeNvsType == null)
                {
                    CreateRelativeNvs();
                }
                // Placed after both the NVS identity and relative NVS lookups, because CreateNvs
                // uses NvsIdentityItemType and RelativeNvsType as collection targets.
                NvsItemType = ItemType.Get(PackageContent.NvsTypeName, "ControlFLASH Plus");
                if (NvsItemType == null)
                {
                    CreateNvs();
                }

                // Resolved before CreatePlugIn, which uses KitLocItemType as the target of
                // FwKitLocations.
                KitLocItemType = ItemType.Get(PackageContent.KitLocTypeName, "ControlFLASH Plus");
                if (KitLocItemType == null)
                {
                    CreateKitLoc();
                }

                // The template chain is built bottom-up: record, then template (a collection of
                // records), then templates directory (a collection of templates).
                _templateRecordItemType = ItemType.Get(PackageContent.TemplateRecordTypeName, "ControlFLASH Plus");
                if (_templateRecordItemType == null)
                {
                    CreateTemplateRecord();
                }

                _templateItemType = ItemType.Get(PackageContent.TemplateTypeName, "ControlFLASH Plus");
                if (_templateItemType == null)
                {
                    CreateTemplate();
                }
                TemplatesDirItemType = ItemType.Get(PackageContent.TemplatesDirTypeName, "ControlFLASH Plus");
                if (TemplatesDirItemType == null)
                {
                    CreateTemplatesDir();
                }

                // Called on every load, with no null check, because CreatePlugIn does its own
                // get-or-create and then adds any members the stored plug-in type lacks.
                CreatePlugIn();
            }
            catch (Exception exception)
            {
                // The caught exception goes only to the log. The thrown InvalidOperationException
                // carries the fixed message alone, so the root cause must be read from the log
                // output.
                LogHelper.OutputLog("Error loading PlugIn ControlFlash Plus", LogEventLevel.Error, exception, true);
                // we only have one PlugIn here, so we really do want to throw a failure exception and stop everything.
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Error loading PlugIn ControlFlash Plus"));
            }

        }

        #region Child Syncable Item Types

        /// <summary>
        /// Builds the identity record that an NVS lists in its Identities collection. It runs only
        /// when the lookup found no existing type.
        /// </summary>
        private static void CreateIdentity()
        {
            NvsIdentityItemType = ItemType.Create(PackageContent.NvsIdentityTypeName, "ControlFLASH Plus");
            NvsIdentityItemType.SetIcon(StockImageEnum.PackageIcon);

            // The six identity values and their masks are stored as Int32 properties. How the
            // masks are applied is not decided here; it is left to the code that reads them.
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("Vendor");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductType");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductCode");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("VendorMask");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductTypeMask");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductCodeMask");

            // Major and Minor are Int32 here, while the NVS type itself adds a separate Version
            // string and Int32/Int64 revision parts.
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("Major");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("Minor");

            NvsIdentityItemType.CreatePropertyType<IStringPropertyType>("Catalog");

            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("HwMajor");
            NvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("HwMinor");
        }

        /// <summary>
        /// Relies on RelativeNvsIdentityItemType having been resolved first; CreateIfNeeded's order
        /// guarantees this.
        /// </summary>
        private static void CreateRelativeNvs()
        {
            RelativeNvsType = ItemType.Create(PackageContent.RelativeNvsTypeName, "ControlFLASH Plus");
            RelativeNvsType.SetIcon(StockImageEnum.PackageIcon);

            RelativeNvsType.CreatePropertyType<IStringPropertyType>("CIPPath");
            
            RelativeNvsType.CreatePropertyType<IStringPropertyType>("Revision");
            // The collection is created first and its element type is assigned afterwards, through
            // CollectionDataType.TargetItemType. The same two-step pattern is used for every
            // collection in this class.
            var relativeIdentityCollection = RelativeNvsType.CreatePropertyType<ICollectionPropertyType>("RelativeNVSIdentities");
            relativeIdentityCollection.CollectionDataType.TargetItemType = RelativeNvsIdentityItemType;
        }

        /// <summary>
        /// Holds the same vendor, product type and product code fields as the NVS identity, each
        /// with a mask. It has no revision, catalog or hardware fields.
        /// </summary>
        private static void CreateRelativeNvsIdentity()
        {
            RelativeNvsIdentityItemType = ItemType.Create("RelativeNVSIdentity", "ControlFLASH Plus");
            RelativeNvsIdentityItemType.SetIcon(StockImageEnum.PackageIcon);

            RelativeNvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("Vendor");
            RelativeNvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("VendorMask");
            RelativeNvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductType");
            RelativeNvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductTypeMask");
            RelativeNvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductCode");
            RelativeNvsIdentityItemType.CreatePropertyType<IInt32PropertyType>("ProductCodeMask");
        }

        /// <summary>
        /// Builds the central firmware revision type. It needs NvsIdentityItemType and
        /// RelativeNvsType to be set already, because both are used as collection targets below.
        /// </summary>
        private static void CreateNvs()
        {
            NvsItemType = ItemType.Create(PackageContent.NvsTypeName, "ControlFLASH Plus");
            NvsItemType.SetIcon(StockImageEnum.NVSIcon);

            var identityCollection = NvsItemType.CreatePropertyType<ICollectionPropertyType>("Identities");
            identityCollection.CollectionDataType.TargetItemType = NvsIdentityItemType;

            // Identities is marked as the default property of the NVS type, the same way Records,
            // Templates and FwKitLocations are marked on their types.
            NvsItemType.SetDefaultProperty(identityCollection);

            // PreBurnMessages and Files are plain string collections that use the platform's
            // built-in String type, so they need no custom type to exist first.
            var preBurnMessagesCollection = NvsItemType.CreatePropertyType<ICollectionPropertyType>("PreBurnMessages");
            preBurnMessagesCollection.CollectionDataType.TargetItemType = WellKnownItemTypes.String;

            var filesCollection = NvsItemType.CreatePropertyType<ICollectionPropertyType>("Files");
            filesCollection.CollectionDataType.TargetItemType = WellKnownItemTypes.String;

            var relativeNvsCollection = NvsItemType.CreatePropertyType<ICollectionPropertyType>("RelativeNVSs");
            relativeNvsCollection.CollectionDataType.TargetItemType = RelativeNvsType;

            // Scalar metadata for the revision. Most numbers are Int32, but SubMinorRevision and
            // MaxPowerUpSeconds are Int64, so code reading them must use the 64-bit accessors.
            NvsItemType.CreatePropertyType<IStringPropertyType>("Version");
            NvsItemType.CreatePropertyType<IInt32PropertyType>("ValidateMask");
            NvsItemType.CreatePropertyType<IStringPropertyType>("NewRevision");
            NvsItemType.CreatePropertyType<IInt32PropertyType>("MajorRevision");
            NvsItemType.CreatePropertyType<IInt32PropertyType>("MinorRevision");
            NvsItemType.CreatePropertyType<IInt64PropertyType>("SubMinorRevision");
            NvsItemType.CreatePropertyType<IStringPropertyType>("FilePath");
            NvsItemType.CreatePropertyType<IStringPropertyType>("ReleaseNotesFilePath");
            NvsItemType.CreatePropertyType<IStringPropertyType>("Family");
            NvsItemType.CreatePropertyType<IStringPropertyType>("ReferenceKey");
            NvsItemType.CreatePropertyType<IStringPropertyType>("FileEigenvalue");
            NvsItemType.CreatePropertyType<IStringPropertyType>("FwDataVersion");
            NvsItemType.CreatePropertyType<IBooleanPropertyType>("IsInBundle");
            NvsItemType.CreatePropertyType<IStringPropertyType>("FileNameInBundle");
            NvsItemType.CreatePropertyType<IBooleanPropertyType>("HasSingleReset");
            NvsItemType.CreatePropertyType<IInt64PropertyType>("MaxPowerUpSeconds");
            NvsItemType.CreatePropertyType<IStringPropertyType>("AboutInfo");
            NvsItemType.CreatePropertyType<IStringPropertyType>("MinConcurrentFlashRevision");

            // Each NVS instance exposes two operations, each with a single output string named
            // Result and no inputs. The plug-in type also declares a CheckDelete operation, with a
            // FirmwareFqns input, so the name appears on both types with different signatures.
            var checkDelete = NvsItemType.CreateOperation("CheckDelete");
            var checkDeleteResult = checkDelete.CreateParameterType<IStringParameterType>("Result");
            checkDeleteResult.Direction = ParameterDirection.Out;

            var deleteOnDisk = NvsItemType.CreateOperation("DeleteOnDisk");
            var deleteOnDiskResult = deleteOnDisk.CreateParameterType<IStringParameterType>("Result");
            deleteOnDiskResult.Direction = ParameterDirection.Out;
        }

        /// <summary>
        /// KitLoc is the only child type created with a third argument, WellKnownItemTypes.String,
        /// and it gets no properties of its own. Its instances fill the plug-in's FwKitLocations
        /// collection.
        /// </summary>
        private static void CreateKitLoc()
        {
            KitLocItemType = ItemType.Create(PackageContent.KitLocTypeName, "ControlFLASH Plus", WellKnownItemTypes.String);
            KitLocItemType.SetIcon(StockImageEnum.Folder);
        }

        #endregion

        #region Templates

        /// <summary>
        /// A template record holds a revision string and catalog name plus the three Int32 identity
        /// values. Unlike the NVS identity, it has no masks.
        /// </summary>
        private static void CreateTemplateRecord()
        {
            _templateRecordItemType = ItemType.Create(PackageContent.TemplateRecordTypeName, "ControlFLASH Plus");
            _templateRecordItemType.SetIcon(StockImageEnum.FolderOpen);
            _templateRecordItemType.CreatePropertyType<IStringPropertyType>("Revision");
            _templateRecordItemType.CreatePropertyType<IStringPropertyType>("CatalogName");
            _templateRecordItemType.CreatePropertyType<IInt32PropertyType>("ProductCode");
            _templateRecordItemType.CreatePropertyType<IInt32PropertyType>("ProductType");
            _templateRecordItemType.CreatePropertyType<IInt32PropertyType>("Vendor");
        }

        /// <summary>
        /// Depends on _templateRecordItemType, so it must run after CreateTemplateRecord or after
        /// that type's lookup.
        /// </summary>
        private static void CreateTemplate()
        {
            _templateItemType = ItemType.Create(PackageContent.TemplateTypeName, "ControlFLASH Plus");
            _templateItemType.SetIcon(StockImageEnum.FolderPage);

            // Records is both the element list and the default property of a template.
            var recordsCollection = _templateItemType.CreatePropertyType<ICollectionPropertyType>("Records");
            recordsCollection.CollectionDataType.TargetItemType = _templateRecordItemType;
            _templateItemType.SetDefaultProperty(recordsCollection);
        }

        /// <summary>
        /// Top of the template chain. Its Templates collection targets _templateItemType, which was
        /// resolved just before.
        /// </summary>
        private static void CreateTemplatesDir()
        {
            TemplatesDirItemType = ItemType.Create(PackageContent.TemplatesDirTypeName, "ControlFLASH Plus");
            TemplatesDirItemType.SetIcon(StockImageEnum.Folder);

            var templateCollection = TemplatesDirItemType.CreatePropertyType<ICollectionPropertyType>("Templates");
            templateCollection.CollectionDataType.TargetItemType = _templateItemType;
            TemplatesDirItemType.SetDefaultProperty(templateCollection);
        }
        #endregion

        /// <summary>
        /// Unlike the child types, the plug-in type is upgraded in place. Each property and
        /// operation is checked by name and created only if missing, so running this on every load
        /// is repeatable and adds new members to a type stored earlier. The check is by name only,
        /// so an existing operation whose parameters change here keeps its old parameters.
        /// </summary>
        private static void CreatePlugIn()
        {
            // On a first load the type is created with two base types, ApplicationsBase and
            // Object. If it is found, the stored type is reused as it is.
            PlugInItemType = ItemType.Get(PackageContent.PlugInTypeName, "ControlFLASH Plus") ??
                    ItemType.Create(PackageContent.PlugInTypeName, "ControlFLASH Plus",
                        new List<IItemType> { WellKnownItemTypes.ApplicationsBase, WellKnownItemTypes.Object });

            if (!PlugInItemType.PropertyTypes.ContainsKey("FwKitLocations"))
            {
                // FwKitLocations is a collection of KitLoc items and is the plug-in type's default
                // property. SetDefaultProperty is called only when the property is first created.
                var propertyType = PlugInItemType.CreatePropertyType<ICollectionPropertyType>("FwKitLocations");
                propertyType.Description = "Firmware kit locations";
                propertyType.CollectionDataType.TargetItemType = KitLocItemType;
                PlugInItemType.SetDefaultProperty(propertyType);
            }
            if (!PlugInItemType.PropertyTypes.ContainsKey("Version"))
            {
                // The second argument of CreatePropertyType sets a default value: an empty string
                // here, false for the two boolean flags below.
                PlugInItemType.CreatePropertyType<IStringPropertyType>("Version", "");
            }
            if (!PlugInItemType.PropertyTypes.ContainsKey("EngineeringMode"))
            {
                PlugInItemType.CreatePropertyType<IBooleanPropertyType>("EngineeringMode", false);
            }
            if (!PlugInItemType.PropertyTypes.ContainsKey("LocalFWDBExist"))
            {
                PlugInItemType.CreatePropertyType<IBooleanPropertyType>("LocalFWDBExist", false);
            }
            if (!PlugInItemType.PropertyTypes.ContainsKey("HelpFilesLocation"))
            {
                // The default is computed only when the property is missing, so a stored type
                // keeps whatever value was captured when it first got this property.
                PlugInItemType.CreatePropertyType<IStringPropertyType>("HelpFilesLocation", PlugIn.GetHelpFilesLocation());
            }
            if (!PlugInItemType.PropertyTypes.ContainsKey("LogFilesLocation"))
            {
                // Example: if TargetFolder() returns C:\App, the default becomes C:\App\Logs.
                // Path.Combine inserts the separator when the folder does not end with one.
                PlugInItemType.CreatePropertyType<IStringPropertyType>("LogFilesLocation", System.IO.Path.Combine(PlugIn.TargetFolder(), @"Logs"));
            }
            if (!PlugInItemType.PropertyTypes.ContainsKey("InstalledDrivers"))
            {
                // A string collection with no default value. Unlike FwKitLocations, it is not
                // marked as the default property.
                var installedDriversPropertyType = PlugInItemType.CreatePropertyType<ICollectionPropertyType>("InstalledDrivers");
                installedDriversPropertyType.Description = "Installed Drivers Infomations";
                installedDriversPropertyType.CollectionDataType.TargetItemType = WellKnownItemTypes.String;
            }
            // LoadData and SaveData take no parameters and return nothing through parameters.
            if (!PlugInItemType.Operations.ContainsKey("LoadData"))
            {
                PlugInItemType.CreateOperation("LoadData");
            }
            if (!PlugInItemType.Operations.ContainsKey("SaveData"))
            {
                PlugInItemType.CreateOperation("SaveData");
            }
            // Many operations below return a single string through an Out parameter, named Result,
            // Response or Status. The name must match what the caller reads back.
            if (!PlugInItemType.Operations.ContainsKey("LoadAllRevisionsOnDisk"))
            {
                var loadAllRevisionsOnDiskOp = PlugInItemType.CreateOperation("LoadAllRevisionsOnDisk");
                var loadAllRevisionsOnDiskResult = loadAllRevisionsOnDiskOp.CreateParameterType<IStringParameterType>("Result");
                loadAllRevisionsOnDiskResult.Direction = ParameterDirection.Out;
            }
            // RequirePCDCData is a boolean input here and in FlashTo, Search and
            // AddNewRevisionsFromFile.
            if (!PlugInItemType.Operations.ContainsKey("ManageFirmwares"))
            {
                var manageFirmwaresOp = PlugInItemType.CreateOperation("ManageFirmwares");
                var manageFirmwaresOpPcdc = manageFirmwaresOp.CreateParameterType<IBooleanParameterType>("RequirePCDCData");
                manageFirmwaresOpPcdc.Direction = ParameterDirection.In;

                var manageFirmwaresOpResult = manageFirmwaresOp.CreateParameterType<IStringParameterType>("Result");
                manageFirmwaresOpResult.Direction = ParameterDirection.Out;
            }
            // FlashTo takes DeviceFqn with that casing, while Flash below uses DeviceFQN. Callers
            // should pass each parameter name exactly as it is declared.
            if (!PlugInItemType.Operations.ContainsKey("FlashTo"))
            {
                var flashToOp = PlugInItemType.CreateOperation("FlashTo");
                var flashToOpDeviceFQN = flashToOp.CreateParameterType<IStringParameterType>("DeviceFqn");
                flashToOpDeviceFQN.Direction = ParameterDirection.In;
                var flashToOpPcdc = flashToOp.CreateParameterType<IBooleanParameterType>("RequirePCDCData");
                flashToOpPcdc.Direction = ParameterDirection.In;
                var flashToOpResult = flashToOp.CreateParameterType<IStringParameterType>("Result");
                flashToOpResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("StartDeviceFqn"))
            {
                var startDeviceFqnOp = PlugInItemType.CreateOperation("StartDeviceFqn");
                var startDeviceFqnResult = startDeviceFqnOp.CreateParameterType<IStringParameterType>("Result");
                startDeviceFqnResult.Direction = ParameterDirection.Out;
            }
            // The three identity inputs are declared as strings here, whereas Search takes them as
            // Int32 and CheckConcurrentReset as Int64. A caller must supply each in the type of
            // the operation it calls.
            if (!PlugInItemType.Operations.ContainsKey("CheckNewRevisionsOnDisk"))
            {
                var checkNewRevisionsOnDiskOp = PlugInItemType.CreateOperation("CheckNewRevisionsOnDisk");
                var checkNewRevisionsOnDiskOpVendor = checkNewRevisionsOnDiskOp.CreateParameterType<IStringParameterType>("Vendor");
                checkNewRevisionsOnDiskOpVendor.Direction = ParameterDirection.In;
                var checkNewRevisionsOnDiskOpProductType = checkNewRevisionsOnDiskOp.CreateParameterType<IStringParameterType>("ProductType");
                checkNewRevisionsOnDiskOpProductType.Direction = ParameterDirection.In;
                var checkNewRevisionsOnDiskOpProductCode = checkNewRevisionsOnDiskOp.CreateParameterType<IStringParameterType>("ProductCode");
                checkNewRevisionsOnDiskOpProductCode.Direction = ParameterDirection.In;
                var checkNewRevisionsOnDiskOpResult = checkNewRevisionsOnDiskOp.CreateParameterType<IStringParameterType>("Result");
                checkNewRevisionsOnDiskOpResult.Direction = ParameterDirection.Out;
            }
            // Search takes six inputs: a catalog string, three Int32 identity values and two
            // boolean flags that choose data sources. It returns Result.
            if (!PlugInItemType.Operations.ContainsKey("Search"))
            {
                var searchOp = PlugInItemType.CreateOperation("Search");
                var searchOpCatalog = searchOp.CreateParameterType<IStringParameterType>("Catalog");
                searchOpCatalog.Direction = ParameterDirection.In;
                var searchOpVendor = searchOp.CreateParameterType<IInt32ParameterType>("Vendor");
                searchOpVendor.Direction = ParameterDirection.In;
                var searchOpProductType = searchOp.CreateParameterType<IInt32ParameterType>("ProductType");
                searchOpProductType.Direction = ParameterDirection.In;
                var searchOpProductCode = searchOp.CreateParameterType<IInt32ParameterType>("ProductCode");
                searchOpProductCode.Direction = ParameterDirection.In;
                var searchOpPcdc = searchOp.CreateParameterType<IBooleanParameterType>("RequirePCDCData");
                searchOpPcdc.Direction = ParameterDirection.In;
                var searchOpLocal = searchOp.CreateParameterType<IBooleanParameterType>("RequireLocalData");
                searchOpLocal.Direction = ParameterDirection.In;
                var searchOpResult = searchOp.CreateParameterType<IStringParameterType>("Result");
                searchOpResult.Direction = ParameterDirection.Out;
                // IsLimited is the only InOut parameter in this class. A caller sends a value in
                // and reads the updated value back after the call.
                var searchOpIsLimited = searchOp.CreateParameterType<IStringParameterType>("IsLimited");
                searchOpIsLimited.Direction = ParameterDirection.InOut;
            }
            // The only plug-in operation besides the two device-status ones below to set a
            // Description. It takes a device FQN, a revision FQN and a PostponeReset flag, and
            // answers through Response rather than Result.
            if (!PlugInItemType.Operations.ContainsKey("Flash"))
            {
                var flashOp = PlugInItemType.CreateOperation("Flash");
                flashOp.Description = "Flash specific device with specific FirmWare revision";
                var flashOpDeviceFQN = flashOp.CreateParameterType<IStringParameterType>("DeviceFQN");
                flashOpDeviceFQN.Direction = ParameterDirection.In;
                var flashOpFWRevisionFQN = flashOp.CreateParameterType<IStringParameterType>("FWRevisionFQN");
                flashOpFWRevisionFQN.Direction = ParameterDirection.In;
                var flashOpPostponeReset = flashOp.CreateParameterType<IBooleanParameterType>("PostponeReset");
                flashOpPostponeReset.Direction = ParameterDirection.In;
                var flashOpResponse = flashOp.CreateParameterType<IStringParameterType>("Response");
                flashOpResponse.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("GetFwKitStaticLocations"))
            {
                var getFwKitStaticLocationsOp = PlugInItemType.CreateOperation("GetFwKitStaticLocations");
                var getFwKitStaticLocationsResult = getFwKitStaticLocationsOp.CreateParameterType<IStringParameterType>("Result");
                getFwKitStaticLocationsResult.Direction = ParameterDirection.Out;
            }
            // OpenFile, OpenFolder and OpenFolderAndSelectFile report through an Out parameter
            // named Status, not Result.
            if (!PlugInItemType.Operations.ContainsKey("OpenFile"))
            {
                var openFileOp = PlugInItemType.CreateOperation("OpenFile");
                var openFileOpPath = openFileOp.CreateParameterType<IStringParameterType>("Path");
                openFileOpPath.Direction = ParameterDirection.In;
                var openFileOpStatus = openFileOp.CreateParameterType<IStringParameterType>("Status");
                openFileOpStatus.Direction = ParameterDirection.Out;
            }
            // RequirePCDCData is declared here as a string parameter, not a boolean as in the
            // other operations.
            if (!PlugInItemType.Operations.ContainsKey("CreateReport"))
            {
                var createReportOp = PlugInItemType.CreateOperation("CreateReport");
                var createReportOpPCDC = createReportOp.CreateParameterType<IStringParameterType>("RequirePCDCData");
                createReportOpPCDC.Direction = ParameterDirection.In;
                var createReportOpResult = createReportOp.CreateParameterType<IStringParameterType>("Result");
                createReportOpResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("ShowReports"))
            {
                var showReportsOp = PlugInItemType.CreateOperation("ShowReports");
                var showReportsOpResult = showReportsOp.CreateParameterType<IStringParameterType>("Result");
                showReportsOpResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("OpenReportsAutoSaveLocation"))
            {
                var openReportsAutoSaveLocationOp = PlugInItemType.CreateOperation("OpenReportsAutoSaveLocation");
                var openReportsAutoSaveLocationOpPath = openReportsAutoSaveLocationOp.CreateParameterType<IStringParameterType>("Path");
                openReportsAutoSaveLocationOpPath.Direction = ParameterDirection.In;
                var openReportsAutoSaveLocationOpResult = openReportsAutoSaveLocationOp.CreateParameterType<IStringParameterType>("Result");
                openReportsAutoSaveLocationOpResult.Direction = ParameterDirection.Out;
            }
            // CanceledTaskReport uses the same DeviceFQN and FWRevisionFQN inputs and Response
            // output as Flash.
            if (!PlugInItemType.Operations.ContainsKey("CanceledTaskReport"))
            {
                var canceledTaskReportOp = PlugInItemType.CreateOperation("CanceledTaskReport");
                var canceledTaskReportOpDeviceFQN = canceledTaskReportOp.CreateParameterType<IStringParameterType>("DeviceFQN");
                canceledTaskReportOpDeviceFQN.Direction = ParameterDirection.In;
                var canceledTaskReportOpRevisionFQN = canceledTaskReportOp.CreateParameterType<IStringParameterType>("FWRevisionFQN");
                canceledTaskReportOpRevisionFQN.Direction = ParameterDirection.In;
                var canceledTaskReportOpResponse = canceledTaskReportOp.CreateParameterType<IStringParameterType>("Response");
                canceledTaskReportOpResponse.Direction = ParameterDirection.Out;
            }
            // ClearReportData and EmptyRevisionsForEngineeringMode, like LoadData and SaveData,
            // take no parameters.
            if (!PlugInItemType.Operations.ContainsKey("ClearReportData"))
            {
                PlugInItemType.CreateOperation("ClearReportData");
            }
            // Both engineering-mode operations take DeviceFqn and DeviceKey inputs, but declare
            // them in opposite order. This one also takes a FilePath.
            if (!PlugInItemType.Operations.ContainsKey("GetRevisionFromFileForEngineeringMode"))
            {
                var getRevisionFromFileForEngineeringModeOp = PlugInItemType.CreateOperation("GetRevisionFromFileForEngineeringMode");
                var getRevisionFromFileForEngineeringModeOpDeviceFqn = getRevisionFromFileForEngineeringModeOp.CreateParameterType<IStringParameterType>("DeviceFqn");
                getRevisionFromFileForEngineeringModeOpDeviceFqn.Direction = ParameterDirection.In;
                var getRevisionFromFileForEngineeringModeOpFilePath = getRevisionFromFileForEngineeringModeOp.CreateParameterType<IStringParameterType>("FilePath");
                getRevisionFromFileForEngineeringModeOpFilePath.Direction = ParameterDirection.In;
                var getRevisionFromFileForEngineeringModeOpDeviceKey = getRevisionFromFileForEngineeringModeOp.CreateParameterType<IStringParameterType>("DeviceKey");
                getRevisionFromFileForEngineeringModeOpDeviceKey.Direction = ParameterDirection.In;
                var getRevisionFromFileForEngineeringModeOpResult = getRevisionFromFileForEngineeringModeOp.CreateParameterType<IStringParameterType>("Result");
                getRevisionFromFileForEngineeringModeOpResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("SearchRevisionForEngineeringMode"))
            {
                var searchRevisionForEngineeringModeOp = PlugInItemType.CreateOperation("SearchRevisionForEngineeringMode");
                var searchRevisionForEngineeringModeOpDeviceKey = searchRevisionForEngineeringModeOp.CreateParameterType<IStringParameterType>("DeviceKey");
                searchRevisionForEngineeringModeOpDeviceKey.Direction = ParameterDirection.In;
                var searchRevisionForEngineeringModeOpDeviceFqn = searchRevisionForEngineeringModeOp.CreateParameterType<IStringParameterType>("DeviceFqn");
                searchRevisionForEngineeringModeOpDeviceFqn.Direction = ParameterDirection.In;
                var searchRevisionForEngineeringModeOpResult = searchRevisionForEngineeringModeOp.CreateParameterType<IStringParameterType>("Result");
                searchRevisionForEngineeringModeOpResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("EmptyRevisionsForEngineeringMode"))
            {
                PlugInItemType.CreateOperation("EmptyRevisionsForEngineeringMode");
            }
            // SilentMode is a third boolean input beside FilePath and RequirePCDCData. Result
            // carries the outcome back.
            if (!PlugInItemType.Operations.ContainsKey("AddNewRevisionsFromFile"))
            {
                var addNewRevisionsFromFileOp = PlugInItemType.CreateOperation("AddNewRevisionsFromFile");
                var addNewRevisionsFromFileOpFilePath = addNewRevisionsFromFileOp.CreateParameterType<IStringParameterType>("FilePath");
                addNewRevisionsFromFileOpFilePath.Direction = ParameterDirection.In;
                var addNewRevisionsFromFileOpPCDC = addNewRevisionsFromFileOp.CreateParameterType<IBooleanParameterType>("RequirePCDCData");
                addNewRevisionsFromFileOpPCDC.Direction = ParameterDirection.In;
                var addNewRevisionsFromFileOpSilentMode = addNewRevisionsFromFileOp.CreateParameterType<IBooleanParameterType>("SilentMode");
                addNewRevisionsFromFileOpSilentMode.Direction = ParameterDirection.In;
                var addNewRevisionsFromFileOpResult = addNewRevisionsFromFileOp.CreateParameterType<IStringParameterType>("Result");
                addNewRevisionsFromFileOpResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("OpenFolder"))
            {
                var openFolderOp = PlugInItemType.CreateOperation("OpenFolder");
                var openFolderOpPath = openFolderOp.CreateParameterType<IStringParameterType>("Path");
                openFolderOpPath.Direction = ParameterDirection.In;
                var openFolderOpStatus = openFolderOp.CreateParameterType<IStringParameterType>("Status");
                openFolderOpStatus.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("OpenFolderAndSelectFile"))
            {
                var openFolderAndSelectFileOp = PlugInItemType.CreateOperation("OpenFolderAndSelectFile");
                var openFolderAndSelectFileOpFilePath = openFolderAndSelectFileOp.CreateParameterType<IStringParameterType>("FilePath");
                openFolderAndSelectFileOpFilePath.Direction = ParameterDirection.In;
                var openFolderAndSelectFileOpStatus = openFolderAndSelectFileOp.CreateParameterType<IStringParameterType>("Status");
                openFolderAndSelectFileOpStatus.Direction = ParameterDirection.Out;
            }

            // The next four operations each take no inputs and return only a Result string.
            if (!PlugInItemType.Operations.ContainsKey("LoadRevisionsFromLocalFWDB"))
            {
                var loadRevisionsFromLocalFWDBOp = PlugInItemType.CreateOperation("LoadRevisionsFromLocalFWDB");
                var loadRevisionsFromLocalFWDBResult = loadRevisionsFromLocalFWDBOp.CreateParameterType<IStringParameterType>("Result");
                loadRevisionsFromLocalFWDBResult.Direction = ParameterDirection.Out;
            }

            if (!PlugInItemType.Operations.ContainsKey("DetectRevisionsChanges"))
            {
                var detectRevisionsChangesOp = PlugInItemType.CreateOperation("DetectRevisionsChanges");
                var detectRevisionsChangesOpResult = detectRevisionsChangesOp.CreateParameterType<IStringParameterType>("Result");
                detectRevisionsChangesOpResult.Direction = ParameterDirection.Out;
            }

            if (!PlugInItemType.Operations.ContainsKey("GetFUDSLocation"))
            {
                var getFUDSLocationOp = PlugInItemType.CreateOperation("GetFUDSLocation");
                var getFUDSLocationOpResult = getFUDSLocationOp.CreateParameterType<IStringParameterType>("Result");
                getFUDSLocationOpResult.Direction = ParameterDirection.Out;
            }

            if (!PlugInItemType.Operations.ContainsKey("LoadFwKitDynamicLocations"))
            {
                var loadFwKitDynamicLocationsOp = PlugInItemType.CreateOperation("LoadFwKitDynamicLocations");
                var loadFwKitDynamicLocationsOpResult = loadFwKitDynamicLocationsOp.CreateParameterType<IStringParameterType>("Result");
                loadFwKitDynamicLocationsOpResult.Direction = ParameterDirection.Out;
            }

            // The major and minor revisions are passed as strings here, although the NVS type
            // stores MajorRevision and MinorRevision as Int32.
            if (!PlugInItemType.Operations.ContainsKey("IsRevisionInstalled"))
            {
                var isRevisionInstalledOp = PlugInItemType.CreateOperation("IsRevisionInstalled");
                var isRevisionInstalledOpFilePath = isRevisionInstalledOp.CreateParameterType<IStringParameterType>("FilePath");
                isRevisionInstalledOpFilePath.Direction = ParameterDirection.In;
                var isRevisionInstalledOpDeviceFqn = isRevisionInstalledOp.CreateParameterType<IStringParameterType>("DeviceFqn");
                isRevisionInstalledOpDeviceFqn.Direction = ParameterDirection.In;
                var isRevisionInstalledOpMajorRevision = isRevisionInstalledOp.CreateParameterType<IStringParameterType>("MajorRevision");
                isRevisionInstalledOpMajorRevision.Direction = ParameterDirection.In;
                var isRevisionInstalledOpMinorRevision = isRevisionInstalledOp.CreateParameterType<IStringParameterType>("MinorRevision");
                isRevisionInstalledOpMinorRevision.Direction = ParameterDirection.In;
                var isRevisionInstalledOpResult = isRevisionInstalledOp.CreateParameterType<IStringParameterType>("Result");
                isRevisionInstalledOpResult.Direction = ParameterDirection.Out;
            }

            // Takes the identity values as Int64, along with Version and
            // MinConcurrentFlashRevision strings. The latter matches the NVS property of the same
            // name.
            if (!PlugInItemType.Operations.ContainsKey("CheckConcurrentReset"))
            {
                var checkConcurrentReset = PlugInItemType.CreateOperation("CheckConcurrentReset");
                var vendorParam = checkConcurrentReset.CreateParameterType<IInt64ParameterType>("Vendor");
                vendorParam.Direction = ParameterDirection.In;
                var productTypeParam = checkConcurrentReset.CreateParameterType<IInt64ParameterType>("ProductType");
                productTypeParam.Direction = ParameterDirection.In;
                var productCodeParam = checkConcurrentReset.CreateParameterType<IInt64ParameterType>("ProductCode");
                productCodeParam.Direction = ParameterDirection.In;
                var versionParam = checkConcurrentReset.CreateParameterType<IStringParameterType>("Version");
                versionParam.Direction = ParameterDirection.In;
                var minConcurrentFlashRevisionParam = checkConcurrentReset.CreateParameterType<IStringParameterType>("MinConcurrentFlashRevision");
                minConcurrentFlashRevisionParam.Direction = ParameterDirection.In;
                var checkConcurrentResetResult = checkConcurrentReset.CreateParameterType<IStringParameterType>("Result");
                checkConcurrentResetResult.Direction = ParameterDirection.Out;
            }

            // Devices is a single string input, so any list of devices has to be packed into one
            // value by the caller.
            if (!PlugInItemType.Operations.ContainsKey("GetRelativeDevices"))
            {
                var getRelativeDevices = PlugInItemType.CreateOperation("GetRelativeDevices");
                var devices = getRelativeDevices.CreateParameterType<IStringParameterType>("Devices");
                devices.Direction = ParameterDirection.In;
                var response = getRelativeDevices.CreateParameterType<IStringParameterType>("Response");
                response.Direction = ParameterDirection.Out;
            }

            // DeleteFirmwaresOnDisk and the plug-in-level CheckDelete both take a FirmwareFqns
            // string and return Result. This differs from the per-NVS operations of the same
            // purpose, which take no input.
            if (!PlugInItemType.Operations.ContainsKey("DeleteFirmwaresOnDisk"))
            {
                var deleteFirmwaresOnDiskOp = PlugInItemType.CreateOperation("DeleteFirmwaresOnDisk");
                var jsonEntities = deleteFirmwaresOnDiskOp.CreateParameterType<IStringParameterType>("FirmwareFqns");
                jsonEntities.Direction = ParameterDirection.In;
                var deleteOnDiskResult = deleteFirmwaresOnDiskOp.CreateParameterType<IStringParameterType>("Result");
                deleteOnDiskResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("CheckDelete"))
            {
                var checkDeleteOp = PlugInItemType.CreateOperation("CheckDelete");
                var jsonEntities = checkDeleteOp.CreateParameterType<IStringParameterType>("FirmwareFqns");
                jsonEntities.Direction = ParameterDirection.In;
                var deleteOnDiskResult = checkDeleteOp.CreateParameterType<IStringParameterType>("Result");
                deleteOnDiskResult.Direction = ParameterDirection.Out;
            }
            // LoadProducts and LoadCompatibility both accept CipKeys as one string input and
            // return Result.
            if (!PlugInItemType.Operations.ContainsKey("LoadProducts"))
            {
                var loadProductsOp = PlugInItemType.CreateOperation("LoadProducts");
                var jsonEntities = loadProductsOp.CreateParameterType<IStringParameterType>("CipKeys");
                jsonEntities.Direction = ParameterDirection.In;
                var loadProductResult = loadProductsOp.CreateParameterType<IStringParameterType>("Result");
                loadProductResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("LoadCompatibility"))
            {
                var loadCompatibilityOp = PlugInItemType.CreateOperation("LoadCompatibility");
                var jsonEntities = loadCompatibilityOp.CreateParameterType<IStringParameterType>("CipKeys");
                jsonEntities.Direction = ParameterDirection.In;
                var loadCompatibilityResult = loadCompatibilityOp.CreateParameterType<IStringParameterType>("Result");
                loadCompatibilityResult.Direction = ParameterDirection.Out;
            }
            // CheckCrossCompatibility takes VersionIds and GetCompatibilityChoices takes
            // CompatibilityEntities, each as a single string.
            if (!PlugInItemType.Operations.ContainsKey("CheckCrossCompatibility"))
            {
                var checkCrossCompatibilityOp = PlugInItemType.CreateOperation("CheckCrossCompatibility");
                var jsonEntities = checkCrossCompatibilityOp.CreateParameterType<IStringParameterType>("VersionIds");
                jsonEntities.Direction = ParameterDirection.In;
                var checkCrossCompatibilityResult = checkCrossCompatibilityOp.CreateParameterType<IStringParameterType>("Result");
                checkCrossCompatibilityResult.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("GetCompatibilityChoices"))
            {
                var getCompatibilityChoicesOp = PlugInItemType.CreateOperation("GetCompatibilityChoices");
                var jsonEntities = getCompatibilityChoicesOp.CreateParameterType<IStringParameterType>("CompatibilityEntities");
                jsonEntities.Direction = ParameterDirection.In;
                var getCompatibilityChoicesResult = getCompatibilityChoicesOp.CreateParameterType<IStringParameterType>("Result");
                getCompatibilityChoicesResult.Direction = ParameterDirection.Out;
            }
            // LoadDeviceStatus and GetDeviceLifecycle share a DeviceFQNs input, but answer through
            // Response and Result respectively.
            if (!PlugInItemType.Operations.ContainsKey("LoadDeviceStatus"))
            {
                var loadDeviceStatus = PlugInItemType.CreateOperation("LoadDeviceStatus");
                loadDeviceStatus.Description = "Load device status";
                var fqnsParam = loadDeviceStatus.CreateParameterType<IStringParameterType>("DeviceFQNs");
                fqnsParam.Direction = ParameterDirection.In;
                var response = loadDeviceStatus.CreateParameterType<IStringParameterType>("Response");
                response.Direction = ParameterDirection.Out;
            }
            if (!PlugInItemType.Operations.ContainsKey("GetDeviceLifecycle"))
            {
                var getDeviceLifecycle = PlugInItemType.CreateOperation("GetDeviceLifecycle");
                getDeviceLifecycle.Description = "Get device lifecycle status";
                var fqnsParam = getDeviceLifecycle.CreateParameterType<IStringParameterType>("DeviceFQNs");
                fqnsParam.Direction = ParameterDirection.In;
                var response = getDeviceLifecycle.CreateParameterType<IStringParameterType>("Result");
                response.Direction = ParameterDirection.Out;
            }
        }
    }
}
