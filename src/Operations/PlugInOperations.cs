/*
 * Routes plug-in operation requests by operation name to helpers for firmware revisions, flashing,
 * reports, searching, file and folder opening, and compatibility data, and wraps each outcome in
 * an OperationResult or JsonOperationResult. Invoke first drops requests whose target item is not
 * of the plug-in item type, reads the application running mode once, and then switches on
 * operation.Name. Several branches read RequirePCDCData only outside engineering mode, so in that
 * mode the flag stays false. Unmatched names and some operations that produce no result return
 * null. FindItem is a recursive helper used by StartDeviceFqn to walk the item tree below a start
 * item and match a configured path against each item's Path property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Plugin.Extensibility;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using TELVEVIO.InfoPlatform.PlugIn.PCDC;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes;
using Process = System.Diagnostics.Process;
using UnauthorizedAccessException = System.UnauthorizedAccessException;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations {
  /// <summary>
  /// Holds no state other than InstanceId, so each Invoke call depends only on its arguments and on
  /// the static helpers it calls.
  /// </summary>
  public class PlugInOperations : IOperationRequestHandler {
    /// <summary>
    /// Invokes the specified operation.
    /// </summary>
    /// <param name="requestHandlingItem">The item, which handles the request.</param>
    /// <param name="targetItem">The target item, which this request should operate on.</param>
    /// <param name="operation">The operation being invoked</param>
    /// <param name="parameterValues">A <see cref="T:TELVEVIO.InfoPlatform.Core.Collections.NamedValueBag" /> containing the input parameters for the operation.</param>
    /// <returns>The result of this operation.</returns>
    public IOperationResult Invoke(IItem requestHandlingItem, IItem targetItem, IOperation operation, NamedValueBag parameterValues) {
      // A target of any other item type gets null rather than an error result, so the caller sees
      // the same outcome as for an unknown operation name.
      if (!targetItem.ItemType.Equals(PackageCreator.PlugInItemType)) {
        return null;
      }

      // Read once per call. It decides whether RequirePCDCData is parsed, whether FlashTo receives
      // the device key, and whether the engineering-only revision operations run at all.
      var runningMode = PlugIn.GetApplicationRunningMode();

      // Shared by the branches for log text. CreateReport also passes it by ref so the report
      // helper can fill in error detail.
      string message;

      switch (operation.Name) {
        case "CheckNewRevisionsOnDisk": {
          // The three keys are read without a ContainsKey check, and a present but null value is
          // passed on as a null string. The count returned through the out parameter becomes the
          // result's message text.
          var result = FetchRevisions.Instance.LoadOne(
              parameterValues["Vendor"]?.ToString(),
              parameterValues["ProductType"]?.ToString(),
              parameterValues["ProductCode"]?.ToString(), out var count);
          return new JsonOperationResult(result, count.ToString(), operation);
        }

        case "StartDeviceFqn": {
          // The browsing start path is stored in the Value property of a BrowsingFromPath item
          // under the configuration folder.
          string startTreeFqn = FQN.AppendNamePart(PlugIn.ConfigFolderFqn, "BrowsingFromPath");
          var item = Item.GetInstance(startTreeFqn);
          if (item == null) {
            return new JsonOperationResult(false, "Cannot find BrowsingFromPath item in Configuration.", operation);
          }

          string path = item.Properties["Value"]?.Value?.ToString();
          // Searches below the item named RSLE for the item whose Path equals this path. Success
          // means a non-empty FQN was found, and that FQN is the message. For example, an empty
          // Value gives a null FQN, so the result is false with a null message.
          string rsleFqn = FindItem(path, "RSLE");
          return new JsonOperationResult(!string.IsNullOrEmpty(rsleFqn), rsleFqn, operation);
        }

        case "LoadAllRevisionsOnDisk": {
          message = "Begin to load all revisions on disk";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          // The count goes into both the success and the failure message, so a failed load still
          // reports how many revisions were read.
          var result = FetchRevisions.Instance.LoadAll(out int count);
          message = "Finish to load all revisions on disk";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          if (!result) {
            return new JsonOperationResult(false,
                string.Format("Failed to all revisions! Revisions Load from disk: {0}", count), operation);
          }

          return new JsonOperationResult(true, string.Format("Revisions Load from disk: {0}", count),
                                         operation);
        }

        case "LoadData": {
          // The project-format file takes precedence, and the plain data file is loaded only when
          // that file is absent. Both paths return null, so no load outcome reaches the caller.
          if (File.Exists(PlugIn.DataFileIpj)) {
            FileHelper.LoadIpj(PlugIn.DataFileIpj, "MyEnterprise");
          } else {
            DataHandler.Load(PlugIn.DataFile);
          }

          return null;
        }

        case "CheckDelete": {
          // Without FirmwareFqns the result carries an empty string rather than an error message.
          // DeleteFirmwaresOnDisk below follows the same rule.
          if (!parameterValues.ContainsKey("FirmwareFqns")) {
            return new OperationResult(operation, string.Empty);
          }

          // The FQN list travels as one string, and DeleteScripts alone interprets its format.
          string fqns = parameterValues["FirmwareFqns"].ToString();
          return new OperationResult(operation, DeleteScripts.CheckDeleteByFqnList(fqns));
        }

        case "DeleteFirmwaresOnDisk": {
          if (!parameterValues.ContainsKey("FirmwareFqns")) {
            return new OperationResult(operation, string.Empty);
          }

          string fqns = parameterValues["FirmwareFqns"].ToString();
          return new OperationResult(operation, DeleteScripts.DeleteScriptsByFqnList(fqns));
        }

        case "SaveData": {
          // Always writes the project-format file, even when LoadData read the plain data file.
          // Once this save has created that file, later LoadData calls take the project-format
          // branch.
          FileHelper.SaveIpj(PlugIn.DataFileIpj, "MyEnterprise");
          return null;
        }

        case "GetFwKitStaticLocations": {
          var locations = KitLocations.GetStaticMonitoredFolders();
          // Success only means the location list is non-null. The list itself is serialized to
          // JSON as the message.
          return new JsonOperationResult(locations != null, WebHelper.ToJson(locations), operation);
        }

        case "Flash":
          // Passes the static Flash.Simulate setting along with the raw parameters, and the flash
          // helper builds the whole result.
          return Flash.FlashMethods(operation, parameterValues, Flash.Simulate);

        case "ManageFirmwares": {
          bool requirePcdcData = false;
          message = "Begin to manage firmware";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          // In engineering mode the parameter is ignored. bool.TryParse sets its out value to
          // false when parsing fails, so a text such as "yes" also leaves the flag false.
          if (runningMode != RunningMode.Engineering && parameterValues.ContainsKey("RequirePCDCData")) {
            bool.TryParse(parameterValues["RequirePCDCData"].ToString(), out requirePcdcData);
          }

          // Builds the firmware management data with an empty second argument and returns its JSON
          // as the result value.
          var result = new ManageFirmwares(requirePcdcData, string.Empty).ToJson();
          message = "Finish to manage firmware";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          return new OperationResult(operation, result);
        }

        case "FlashTo": {
          message = "Begin to do FlashTo operation";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          string deviceFqn = string.Empty;
          bool requirePcdcData = false;

          if (parameterValues.ContainsKey("DeviceFqn")) {
            deviceFqn = parameterValues["DeviceFqn"]?.ToString();
          }

          // A missing or empty DeviceFqn is logged as an error but still answered with FlashTo
          // JSON, built with a null key and PCDC data off, rather than with null.
          if (string.IsNullOrEmpty(deviceFqn)) {
            message = "[FlashTo] DeviceFqn is missing";
            LogHelper.OutputLog(message, LogEventLevel.Error);
            return new OperationResult(operation, new FlashTo(null, false).ToJson());
          }

          if (runningMode != RunningMode.Engineering && parameterValues.ContainsKey("RequirePCDCData")) {
            bool.TryParse(parameterValues["RequirePCDCData"]?.ToString(), out requirePcdcData);
          }

          DotNetElectronicKey ek = null;

          // A failure while building the key is logged and swallowed, leaving ek null, and the
          // flow continues. An unknown FQN also yields a null key, without any log entry.
          try {
            var node = Item.GetInstance(deviceFqn);
            ek = node != null ? ElectronicKey.CreateFromNode(node) : null;
          }
          catch (Exception ex) {
            message = "Error occurs when creating electronic key. Fqn: '" + deviceFqn + "'";
            LogHelper.OutputLog(message, LogEventLevel.Error, ex);
          }

          // In engineering mode the key built above is discarded and FlashTo gets null.
          // requirePcdcData is already false here because its parsing is skipped in this mode. The
          // finishing log entry is not written on this path.
          if (runningMode == RunningMode.Engineering) {
            var flasherNoCheck = new FlashTo(null, requirePcdcData);
            return new OperationResult(operation, flasherNoCheck.ToJson());
          }

          var flasher = new FlashTo(ek, requirePcdcData);
          // The finishing log entry below is written only for the non-engineering path.
          var result = new OperationResult(operation, flasher.ToJson());
          message = "Finish to do FlashTo operation";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          return result;
        }

        case "Search": {
          if (!parameterValues.ContainsKey("Catalog")) {
            return new JsonOperationResult(false, "Missing Catalog parameter", operation);
          }

          // Catalog is the only required parameter of a search.
          string catalog = parameterValues["Catalog"].ToString();
          // A missing Vendor, ProductType or ProductCode defaults to 0. Device.ObjectToInt
          // converts the values that are present.
          int vendor = parameterValues.ContainsKey("Vendor")
              ? Device.ObjectToInt(parameterValues["Vendor"])
              : 0;
          int productType = parameterValues.ContainsKey("ProductType")
              ? Device.ObjectToInt(parameterValues["ProductType"])
              : 0;
          int productCode = parameterValues.ContainsKey("ProductCode")
              ? Device.ObjectToInt(parameterValues["ProductCode"])
              : 0;
          bool requirePcdcData = false;
          // Local data defaults to true and PCDC data to false. A request that omits both flags
          // therefore searches with requireLocalData true and requirePcdcData false.
          bool requireLocalData = true;

          if (runningMode != RunningMode.Engineering && parameterValues.ContainsKey("RequirePCDCData")) {
            bool.TryParse(parameterValues["RequirePCDCData"].ToString(), out requirePcdcData);
          }

          // A value that is not a boolean keeps the default.
          if (parameterValues.ContainsKey("RequireLocalData") && bool.TryParse(parameterValues["RequireLocalData"].ToString(), out var localData)) {
            requireLocalData = localData;
          }

          // The fifth constructor argument is fixed to true for every search request.
          var search = new Search(catalog, vendor, productType, productCode, true, requirePcdcData, requireLocalData);
          // The search's Limited value travels beside the JSON, in an extra bag under the key
          // IsLimited.
          var bag = new NamedValueBag {{"IsLimited", search.Limited}};
          return new OperationResult(operation, search.ToJson(), bag);
        }

        case "OpenFile": {
          string filePath = parameterValues.ContainsKey("Path")
              ? parameterValues["Path"].ToString()
              : null;
          if (string.IsNullOrEmpty(filePath)) {
            return new JsonOperationResult(false, "File path undefined.", operation);
          }

          try {
            string target = filePath;
            // An absolute http or https address is started as its AbsoluteUri and skips the file
            // checks. A local path such as C:\docs\a.pdf also parses as an absolute URI, but its
            // scheme is file, so it falls through to the file branch.
            if (Uri.TryCreate(filePath, UriKind.Absolute, out var webAddress) &&
                (webAddress.Scheme == Uri.UriSchemeHttp || webAddress.Scheme == Uri.UriSchemeHttps)) {
              target = webAddress.AbsoluteUri;
            } else {
              // The checks below throw instead of returning, so every failure goes through the one
              // catch block that logs it and builds the message.
              FileInfo fileToOpen = new FileInfo(filePath);
              if (!fileToOpen.Exists)
                throw new FileNotFoundException();
              // The extension is compared in lower case, so ".PDF" is accepted. A file without an
              // extension has an empty Extension and is rejected.
              List<string> allowedExtensions = new List<string> {".pdf", ".txt", ".html", ".htm", ".csv", ".doc", ".docx", ".xml"};
              if (!allowedExtensions.Contains(fileToOpen.Extension.ToLower()))
                throw new UnauthorizedAccessException();
            }

            // Either the web address or the checked local file path is handed to Process.Start.
            Process.Start(target);
            return new JsonOperationResult(true, "File opened.", operation);
          }
          catch (Exception ex) {
            message = "Cannot open file '" + filePath + "'";
            LogHelper.OutputLog(message, LogEventLevel.Warning, ex);
            string failureText = "Failed to open file '" + filePath + "'. " + ex.Message;
            // If the exception text already contains the path, it is returned unchanged. Otherwise
            // it gets a prefix. A parameterless FileNotFoundException does not mention the path,
            // so the caller gets "Failed to open file '<path>'. " followed by the default text.
            string result = !ex.Message.Contains(filePath) ? failureText : ex.Message;
            return new JsonOperationResult(false, result, operation);
          }
        }

        case "CreateReport": {
          message = string.Empty;
          bool created = true;
          // In simulation no report is written, and the result is success with an empty message.
          if (!Flash.Simulate) {
            bool requirePcdcData = false;
            if (runningMode != RunningMode.Engineering && parameterValues.ContainsKey("RequirePCDCData")) {
              bool.TryParse(parameterValues["RequirePCDCData"].ToString(), out requirePcdcData);
            }

            created = FlashReports.CreateReport(requirePcdcData, ref message);
            if (!created && !string.IsNullOrEmpty(message)) {
              string reportName = !string.IsNullOrEmpty(FlashReports.CurrentReportFilePathName)
                      ? "'" + FlashReports.CurrentReportFilePathName + "'"
                      : "report";
              // The pipe separates a heading naming the report file from the helper's detail. A
              // failure that leaves message empty is returned as false with an empty message.
              message = ("Failed to create " + reportName + ".|" + message);
            }
          }

          return new JsonOperationResult(created, message, operation);
        }

        case "ShowReports": {
          var result = FlashReports.ShowReports();
          // The helper returns error text, so an empty string means success.
          return new JsonOperationResult(string.IsNullOrEmpty(result), result, operation);
        }

        case "OpenReportsAutoSaveLocation": {
          string filePath = parameterValues.ContainsKey("Path")
              ? parameterValues["Path"].ToString()
              : string.Empty;
          var result = FlashReports.OpenReportsAutoSaveLocation(filePath);
          return new JsonOperationResult(string.IsNullOrEmpty(result), result, operation);
        }

        case "CanceledTaskReport":
          // The report helper builds the whole result from the raw parameters.
          return FlashReports.AddCanceledTaskReport(operation, parameterValues);

        case "ClearReportData":
          // Clearing gives the caller no result, only null.
          FlashReports.ClearReportData();
          return null;

        case "GetRevisionFromFileForEngineeringMode": {
          // The checks run in this order: mode, then device, then file path, then device key. The
          // first failure returns its own message.
          if (runningMode != RunningMode.Engineering) {
            return new JsonOperationResult(false,
                "This operation is only supported in engineering mode.",
                operation);
          }

          if (!parameterValues.ContainsKey("DeviceFqn")) {
            return new JsonOperationResult(false, "Missing Device", operation);
          }

          if (!parameterValues.ContainsKey("FilePath")) {
            return new JsonOperationResult(false, "Missing Firmware file path", operation);
          }

          if (!parameterValues.ContainsKey("DeviceKey")) {
            return new JsonOperationResult(false, "Missing Referenced Device Key", operation);
          }

          string deviceFqn = parameterValues["DeviceFqn"]?.ToString();
          string filePath = parameterValues["FilePath"]?.ToString();
          string deviceKey = parameterValues["DeviceKey"]?.ToString();

          // The revision FQN from the out parameter becomes the message, whatever the outcome.
          var result = FetchRevisions.Instance.GetRevisionFromFileForEngineeringMode(filePath, deviceFqn, deviceKey,
                                                                                     out string revisionFqn);
          return new JsonOperationResult(result, revisionFqn, operation);
        }

        case "SearchRevisionForEngineeringMode": {
          // Unlike the previous operation, a wrong mode or missing or empty keys return null
          // rather than an explanatory result.
          if (runningMode != RunningMode.Engineering || !parameterValues.ContainsKey("DeviceKey") ||
              !parameterValues.ContainsKey("DeviceFqn")) {
            return null;
          }

          string deviceKey = parameterValues["DeviceKey"]?.ToString();
          string deviceFqn = parameterValues["DeviceFqn"]?.ToString();

          if (string.IsNullOrEmpty(deviceKey) || string.IsNullOrEmpty(deviceFqn)) {
            return null;
          }

          // The found revision FQN is returned as the plain result value, not as JSON.
          string revisionFqn = FetchRevisions.Instance.SearchRevisionForEngineeringMode(deviceKey, deviceFqn);

          return new OperationResult(operation, revisionFqn);
        }

        case "EmptyRevisionsForEngineeringMode": {
          // Returns null in every case, so the caller cannot tell whether the revisions were
          // emptied.
          if (runningMode != RunningMode.Engineering) {
            return null;
          }

          FetchRevisions.Instance.EmptyRevisionsForEngineeringMode();
          return null;
        }

        case "AddNewRevisionsFromFile": {
          if (!parameterValues.ContainsKey("FilePath")) {
            return new JsonOperationResult(false, "Missing Firmware file path", operation);
          }

          bool requirePcdcData = false;
          // As elsewhere, PCDC data is requested only outside engineering mode.
          if (runningMode != RunningMode.Engineering && parameterValues.ContainsKey("RequirePCDCData")) {
            bool.TryParse(parameterValues["RequirePCDCData"].ToString(), out requirePcdcData);
          }

          bool silentMode = false;
          // SilentMode is read in every running mode. Invalid text leaves it false.
          if (parameterValues.ContainsKey("SilentMode")) {
            bool.TryParse(parameterValues["SilentMode"].ToString(), out silentMode);
          }

          string filePath = parameterValues["FilePath"]?.ToString();
          // The out revisionFqn is returned as the message alongside the success flag.
          var result = FetchRevisions.Instance.AddNewRevisionsFromFile(filePath, silentMode, requirePcdcData, out string revisionFqn);
          return new JsonOperationResult(result, revisionFqn, operation);
        }

        case "OpenFolder": {
          string folderPath = parameterValues.ContainsKey("Path")
             ? parameterValues["Path"].ToString()
             : null;
          if (string.IsNullOrEmpty(folderPath)) {
            return new JsonOperationResult(false, "Directory path undefined.", operation);
          }

          try {
            // A folder that does not exist is created first, so this operation can create
            // directories as a side effect.
            if (!Directory.Exists(folderPath)) {
              Directory.CreateDirectory(folderPath);
            }

            // The using block releases the Process object after starting it. The started program
            // keeps running.
            using (var openFolder = new Process()) {
              // Explorer is located through the Windows folder rather than being started by name
              // alone.
              openFolder.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.Windows) +
                  @"\explorer.exe";
              // Embedded quotes are stripped before the whole path is wrapped in quotes, so spaces
              // stay within one argument. For example, C:\My "X" Files is passed as "C:\My X
              // Files".
              openFolder.StartInfo.Arguments = "\"" + folderPath.Replace("\"", string.Empty) + "\"";
              openFolder.Start();
            }

            return new JsonOperationResult(true, "Directory opened.", operation);
          }
          catch (Exception ex) {
            message = "Cannot open directory '" + folderPath + "'";
            LogHelper.OutputLog(message, LogEventLevel.Warning, ex);
            string failureText = "Failed to open directory '" + folderPath + "'. " + ex.Message;
            // Same message rule as OpenFile: an exception text that already names the folder is
            // returned as is.
            string result = !ex.Message.Contains(folderPath) ? failureText : ex.Message;
            return new JsonOperationResult(false, result, operation);
          }
        }

        case "OpenFolderAndSelectFile": {
          string filePath = parameterValues.ContainsKey("FilePath")
              ? parameterValues["FilePath"].ToString()
              : null;
          if (string.IsNullOrEmpty(filePath)) {
            return new JsonOperationResult(false, "File path undefined.", operation);
          }

          var result = FileHelper.OpenFolderAndSelectFile(filePath);
          // The helper returns error text, and empty or whitespace-only text counts as success.
          return new JsonOperationResult(string.IsNullOrWhiteSpace(result), result, operation);
        }

        case "LoadRevisionsFromLocalFWDB": {
          message = "Begin to load firmware from local database";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          // Same pattern as LoadAllRevisionsOnDisk: start and finish are logged, and the count
          // appears in both outcomes.
          var result = FetchRevisions.Instance.LoadRevisionsFromLocalDb(out int count);
          message = "Finish to load firmware from local database";
          LogHelper.OutputLog(message, LogEventLevel.Information);
          if (!result) {
            return new JsonOperationResult(false,
                string.Format("Failed to initialize revisions! Revisions initialized from disk: {0}", count), operation);
          }

          return new JsonOperationResult(true, string.Format("Revisions initialized from disk: {0}", count),
                operation);
        }

        case "DetectRevisionsChanges": {
          bool result = FetchRevisions.Instance.DetectChanges();
          // Only the flag is returned, with a null message.
          return new JsonOperationResult(result, null, operation);
        }

        case "GetFUDSLocation": {
          string location = KitLocations.GetFudsFolder();
          // A null folder location gives false with a null message.
          return new JsonOperationResult(location != null, location, operation);
        }

        case "LoadFwKitDynamicLocations":
          return new JsonOperationResult(KitLocations.LoadDynamicKitlocations(), null, operation);

        case "IsRevisionInstalled": {
          if (!parameterValues.ContainsKey("FilePath")) {
            return new JsonOperationResult(false, "Missing File", operation);
          }

          string firmwarePath = parameterValues["FilePath"]?.ToString();
          if (string.IsNullOrEmpty(firmwarePath)) {
            return new JsonOperationResult(false, "Invalid File", operation);
          }

          if (!parameterValues.ContainsKey("DeviceFqn")) {
            return new JsonOperationResult(false, "Missing Device", operation);
          }

          var device = Item.GetInstance(parameterValues["DeviceFqn"]?.ToString());
          // A device that yields no electronic key is reported as Invalid Device. The revision
          // parameters are checked only after the key has been built.
          var deviceKey = ElectronicKey.CreateFromNode(device);
          if (deviceKey == null) {
            return new JsonOperationResult(false, "Invalid Device", operation);
          }

          if (!parameterValues.ContainsKey("MajorRevision")) {
            return new JsonOperationResult(false, "Missing Major Revision", operation);
          }

          string major = parameterValues["MajorRevision"]?.ToString();
          if (!parameterValues.ContainsKey("MinorRevision")) {
            return new JsonOperationResult(false, "Missing Minor Revision", operation);
          }

          string minor = parameterValues["MinorRevision"]?.ToString();
          return new JsonOperationResult(
              FetchRevisions.Instance.IsRevisionInstalled(firmwarePath, deviceKey, major, minor),
              string.Empty, operation);
        }

        case "CheckConcurrentReset": {
          // Missing values fall back to 0 for the three codes, "0.0" for Version and "9999.999"
          // for the minimum revision. Device.ObjectToUInt converts the codes that are present.
          uint vendor = parameterValues.ContainsKey("Vendor")
              ? Device.ObjectToUInt(parameterValues["Vendor"])
              : 0;
          uint productType = parameterValues.ContainsKey("ProductType")
              ? Device.ObjectToUInt(parameterValues["ProductType"])
              : 0;
          uint productCode = parameterValues.ContainsKey("ProductCode")
              ? Device.ObjectToUInt(parameterValues["ProductCode"])
              : 0;
          string version = parameterValues.ContainsKey("Version")
              ? parameterValues["Version"]?.ToString()
              : "0.0";
          // The MinConcurrentFlashRevision parameter feeds the minimum concurrent reset revision
          // argument.
          string minConcurrentResetRevision = parameterValues.ContainsKey("MinConcurrentFlashRevision")
              ? parameterValues["MinConcurrentFlashRevision"]?.ToString()
              : "9999.999";
          var result = FlashHelper.CheckConcurrentReset(vendor, productType, productCode, version, minConcurrentResetRevision);
          return new JsonOperationResult(result, null, operation);
        }

        case "GetRelativeDevices": {
          if (!parameterValues.ContainsKey("Devices")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          var jsonStr = parameterValues["Devices"]?.ToString();
          if (string.IsNullOrWhiteSpace(jsonStr)) {
            return new JsonOperationResult(false, "Empty parameter", operation);
          }

          // The JSON text is deserialized into PrimaryDevice entries, the related devices are
          // looked up, and the lookup is serialized back as the message.
          var devices = WebHelper.FromJson<List<PrimaryDevice>>(jsonStr);
          var relatives = RelativeDeviceHelper.GetRelativeDevices(devices);
          return new JsonOperationResult(true, WebHelper.ToJson(relatives), operation);
        }

        case "LoadProducts": {
          if (!parameterValues.ContainsKey("CipKeys")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          // When PCDC is offline the call succeeds without parsing or querying anything, so the
          // result is true with an empty message.
          if (!PcdcService.PcdcOnline) {
            return new JsonOperationResult(true, string.Empty, operation);
          }

          var jsonStr = parameterValues["CipKeys"]?.ToString();
          // Repeated keys are dropped by Distinct using CipKey equality. A null deserialization
          // result is passed on as null.
          var cipKeys = WebHelper.FromJson<List<CipKey>>(jsonStr)?.Distinct().ToList();
          PcdcService.GetProducts(cipKeys);
          return new JsonOperationResult(true, string.Empty, operation);
        }

        case "LoadCompatibility": {
          if (!parameterValues.ContainsKey("CipKeys")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          if (!PcdcService.PcdcOnline) {
            return new JsonOperationResult(true, string.Empty, operation);
          }

          var jsonStr = parameterValues["CipKeys"]?.ToString();
          var cipKeys = WebHelper.FromJson<List<CipKey>>(jsonStr)?.Distinct().ToList();
          // Only fills the compatibility data. The result is true with an empty message
          // regardless.
          CrossCompatibility.GetCrossCompatibility(cipKeys);
          return new JsonOperationResult(true, string.Empty, operation);
        }

        case "CheckCrossCompatibility": {
          if (!parameterValues.ContainsKey("VersionIds")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          var jsonStr = parameterValues["VersionIds"]?.ToString();
          // Duplicate version ids are removed before the compatibility check.
          var ids = WebHelper.FromJson<List<int>>(jsonStr)?.Distinct().ToList();
          var dic = CrossCompatibility.CheckCrossCompatibility(ids);
          // A null dictionary is still reported as success, with an empty message.
          var result = dic != null
              ? WebHelper.ToJson(dic)
              : string.Empty;
          return new JsonOperationResult(true, result, operation);
        }

        case "GetCompatibilityChoices": {
          if (!parameterValues.ContainsKey("CompatibilityEntities")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          var jsonStr = parameterValues["CompatibilityEntities"]?.ToString();
          var compatibilityEntities = WebHelper.FromJson<List<CompatibilityEntity>>(jsonStr);
          var dic = CrossCompatibility.GetCompatibilityChoices(compatibilityEntities);
          // Same rule as CheckCrossCompatibility: a null dictionary becomes an empty message with
          // success true.
          var result = dic != null ? WebHelper.ToJson(dic) : string.Empty;
          return new JsonOperationResult(true, result, operation);
        }

        case "LoadDeviceStatus": {
          if (!parameterValues.ContainsKey("DeviceFQNs")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          var jsonStr = parameterValues["DeviceFQNs"]?.ToString();
          var deviceFqns = WebHelper.FromJson<List<string>>(jsonStr);
          // Works in two steps: it builds status data entries from the FQN list, then loads the
          // status for those entries.
          var statusList = FetchDeviceStatus.LoadDeviceStatus(FetchDeviceStatus.CreateDeviceStatusDataList(deviceFqns));
          return new JsonOperationResult(true, WebHelper.ToJson(statusList), operation);
        }

        case "GetDeviceLifecycle": {
          if (!parameterValues.ContainsKey("DeviceFQNs")) {
            return new JsonOperationResult(false, "Missing parameter", operation);
          }

          var jsonStr = parameterValues["DeviceFQNs"]?.ToString();
          var deviceFqns = WebHelper.FromJson<List<string>>(jsonStr);
          // Works in the same two steps as LoadDeviceStatus: it builds lifecycle data from the
          // FQNs, then fetches the lifecycle entities.
          var statusList = DeviceLifecycle.GetLifecycleEntities(DeviceLifecycle.CreateDeviceLifecycleDataList(deviceFqns));
          return new JsonOperationResult(true, WebHelper.ToJson(statusList), operation);
        }
      }

      // Reached only when no case matches the operation name.
      return null;
    }

    /// <summary>
    /// Searches depth-first below startFqn and returns the PhysicalFqn of the first item whose Path
    /// equals path, ignoring case. It returns null when either argument is empty or the start item
    /// is missing.
    /// </summary>
    private static string FindItem(string path, string startFqn) {
      if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(startFqn)) {
        return null;
      }

      var item = Item.GetInstance(startFqn);
      if (item == null) {
        return null;
      }

      try {
        foreach (var i in item.EnumerateItems()) {
          var itemPath = i?.Properties["Path"]?.Value?.ToString();
          // A child is descended into only if its Path occurs in the target path. For a target of
          // A/B/C, the child A/B is searched further while A/X is skipped.
          if (string.IsNullOrEmpty(itemPath) || !path.Contains(itemPath)) {
            continue;
          }

          if (string.Compare(path, itemPath, StringComparison.OrdinalIgnoreCase) == 0) {
            return i.PhysicalFqn;
          }

          // Recurses with the child's physical FQN as the new start. The first match in
          // enumeration order wins.
          var foundFqn = FindItem(path, i.PhysicalFqn);
          if (!string.IsNullOrEmpty(foundFqn)) {
            return foundFqn;
          }
        }

        return null;
      }
      catch {
        return null;
      }
    }

    /// <summary>
    /// Gets or sets the instance id.
    /// </summary>
    /// <value>The instance id.</value>
    public Guid InstanceId { get; set; }
  }
}
