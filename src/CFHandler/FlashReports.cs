/*
 * Collects one flash outcome per device in the shared ReportList, keyed by device FQN, and writes
 * them as a CSV report. The CSV has a summary block, status counts and one row per device.
 * CreateReport picks the file path: a configured or default auto-save folder, or a save dialog
 * whose folder is remembered in configuration. After writing, it stores the path in
 * CurrentReportFilePathName. ShowReports later uses that path to open Explorer on the file or its
 * folder. ClearReportData resets both the list and the path for the next batch.
 */
using Newtonsoft.Json;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Security;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations;
using TELVEVIO.InfoPlatform.PlugIn.RSLinxEnt;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Forms = System.Windows.Forms;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
   internal static class FlashReports
   {
      private static readonly string ReportFileNamePrefix = "ControlFLASH Plus Report";
      private static readonly string ReportFileExtension = ".csv";
      private static readonly string ReportFileExtensionFilter = "CSV (Comma delimited) (*.csv)|*.csv";
      private static readonly string ReportsManualSaveLocationName = "ReportsManualSaveLocation";
      private static readonly string ReportsManualSaveLocationDescription = "Manual save location for Reports";

      private static readonly string FtSecurityFqn = "System.Services.FTSecurity";

      /// <summary>
      /// Set by CreateReport and emptied by ClearReportData. When empty, ShowReports falls back to
      /// the configured report folder.
      /// </summary>
      public static string CurrentReportFilePathName = string.Empty;

      /// <summary>
      /// Holds one entry per device FQN. The concurrent dictionary allows entries to be added from
      /// other threads while the report is being built.
      /// </summary>
      public static readonly ConcurrentDictionary<string, FlashReport> ReportList = new ConcurrentDictionary<string, FlashReport>();
      /// <summary>
      /// Builds a Canceled entry for a device whose task did not run. Start and finish are set to
      /// the same instant, so its row shows a zero duration.
      /// </summary>
      public static IOperationResult AddCanceledTaskReport(IOperation operation, NamedValueBag parameterValues)
      {
         if (!parameterValues.ContainsKey("DeviceFQN"))
            return new JsonOperationResult(false, "Missing Device", operation);

         if (!parameterValues.ContainsKey("FWRevisionFQN"))
            return new JsonOperationResult(false, "Missing Revision", operation);

         var deviceFqn = parameterValues["DeviceFQN"]?.ToString() ?? string.Empty;
         var fwRevisionFqn = parameterValues["FWRevisionFQN"]?.ToString() ?? string.Empty;

         var deviceItem = Item.GetInstance(deviceFqn);
         var firmwareItem = Item.GetInstance(fwRevisionFqn);
         // These lookups are not wrapped in try, unlike those in Flash. A null item or the wrong
         // item type yields "Invalid Device" or "Invalid Revision".
         if (deviceItem == null || deviceItem.ItemType.Name.Equals(RSLinxEnt.PackageContent.NodeTypeName) == false)
            return new JsonOperationResult(false, "Invalid Device", operation);

         if (firmwareItem == null || firmwareItem.ItemType.PhysicalFqn.Equals(PackageContent.NvsTypeFqn) == false)
            return new JsonOperationResult(false, "Invalid Revision", operation);

         var flashReport = new FlashReport
         {
            Status = FlashStatus.Canceled,
            DeviceName = deviceItem.DisplayName,
            SerialNumber = GetHexSerialNumber(deviceItem.Properties["SerialNum"]?.ToString()),
            DevicePath = deviceItem.Properties["Path"]?.ToString()
         };

         // A missing or unparsable revision leaves the byte at 0, so the column shows "0.000".
         byte.TryParse(deviceItem.Properties["MajorRevision"]?.ToString(), out var deviceMajor);
         byte.TryParse(deviceItem.Properties["MinorRevision"]?.ToString(), out var deviceMinor);

         flashReport.OriginalRevision = GetFormattedDeviceRevision(deviceMajor, deviceMinor);
         flashReport.NewRevision = firmwareItem.Properties["Version"]?.ToString();
         flashReport.ScriptFilePath = firmwareItem.Properties["FilePath"]?.ToString();

         flashReport.StartDateTime = DateTimeOffset.UtcNow;
         flashReport.FinishDateTime = flashReport.StartDateTime;


         // The lifecycle column keeps "Not available" unless exactly one entity comes back for
         // this device FQN (compared ignoring case) and its lifecycle is valid.
         flashReport.DeviceLifecycle = "Not available";
         var lifecycles = DeviceLifecycle.GetLifecycleEntities(
            DeviceLifecycle.CreateDeviceLifecycleDataList(new List<string>() { deviceItem.PhysicalFqn }));
         if (lifecycles != null && lifecycles.Count == 1 &&
             string.Compare(lifecycles[0].DeviceFqn, deviceItem.PhysicalFqn, StringComparison.OrdinalIgnoreCase) == 0 &&
             !DeviceLifecycle.IsLifecycleInvalid(lifecycles[0].Lifecycle))
         {
            flashReport.DeviceLifecycle = lifecycles[0].Lifecycle;
         }

         // An existing entry for the device is kept, so a result already recorded for it is not
         // replaced by this canceled one.
         if (!ReportList.ContainsKey(deviceFqn)) { ReportList.TryAdd(deviceFqn, flashReport); }
         return new JsonOperationResult(true, "Create report data for canceled task successfully.", operation);
      }

      /// <summary>
      /// A cancelled save dialog returns an empty path. CreateReportFile then returns false without
      /// setting errorMessage, so callers may get false with the message unchanged.
      /// </summary>
      internal static bool CreateReport(bool requirePcdcData, ref string errorMessage)
      {
         var reportFilePathName = GetReportFilePathName();
         var createFile = CreateReportFile(reportFilePathName, requirePcdcData, ref errorMessage);
         // Doubled backslashes are collapsed so the stored path can be passed to Explorer with
         // /select. The leading pair of a network path (\\server\share) is kept.
         CurrentReportFilePathName = reportFilePathName == null ? null :
            (reportFilePathName.StartsWith(@"\\") ? @"\" : string.Empty) + reportFilePathName.Replace(@"\\", @"\");
         return createFile;
      }

      /// <summary>
      /// Returns true after writing the whole file. On any failure it returns false, setting
      /// errorMessage except when the path is empty.
      /// </summary>
      private static bool CreateReportFile(string reportFilePathName, bool requirePcdcData, ref string errorMessage)
      {
         if (string.IsNullOrEmpty(reportFilePathName))
            return false;

         if (ReportList == null || ReportList.IsEmpty)
         {
            errorMessage = "Missing data to generate flash report.";
            return false;
         }

         if (!File.Exists(reportFilePathName))
         {
            try
            {
               string path = Path.GetDirectoryName(reportFilePathName);
               if (!string.IsNullOrEmpty(path) && !Directory.Exists(path)) { Directory.CreateDirectory(path); }

               // The empty file is created and closed here because the later FileMode.Truncate
               // open throws on a file that does not exist.
               File.Create(reportFilePathName).Close();
            }
            catch (Exception e) { errorMessage = e.Message; return false; }
         }

         // Total counts every entry, including any with an unlisted status. For example, 2
         // succeeded, 1 failed, 1 canceled and 1 other gives Total 5 while the three counts sum to
         // 4.
         var successCount = 0;
         var failureCount = 0;
         var canceledCount = 0;
         var totalCount = ReportList.Count;

         foreach (var fReport in ReportList.Values)
         {
            switch (fReport.Status)
            {
               case FlashStatus.Canceled:
                  canceledCount++;
                  break;
               case FlashStatus.Failed:
                  failureCount++;
                  break;
               case FlashStatus.Succeeded:
                  successCount++;
                  break;
               default:
                  var message = $"Some completed tasks have invalid status: '{fReport.Status}'";
                  LogHelper.OutputLog(message, LogEventLevel.Warning, exception: null, replayEnabled: true);
                  break;
            }
         }

         var userName = GetFtSecurityCurrentUser();
         var computerName = Environment.MachineName;
         var taskEarliestStartDateTime = GetEarliestStartDateTime();
         // This is the span from the earliest start to the latest finish, not the sum of the
         // per-device durations.
         var totalDuration = GetTotalDuration();
         try
         {
            FileStream fileStream = null;
            try
            {
               // Truncate empties an existing report, so one reused within the same second is
               // rewritten rather than appended to.
               fileStream = new FileStream(reportFilePathName, FileMode.Truncate, FileAccess.ReadWrite);
               using (var sw = new StreamWriter(fileStream, Encoding.UTF8))
               {
                  // Once the StreamWriter owns the stream, the local is nulled. The finally block
                  // then disposes the stream only if the writer was never created, and the
                  // writer's disposal closes it otherwise.
                  fileStream = null;
                  var line = $"User Name,{userName}";
                  sw.WriteLine(line);
                  line = $"Computer Name,{computerName}";
                  sw.WriteLine(line);
                  line = $"Start Date/Time,{taskEarliestStartDateTime.ToLocalTime()}";
                  sw.WriteLine(line);
                  // The format is days.hours:minutes:seconds, so 90 minutes prints "0.01:30:00"
                  // and 26h3m4s prints "1.02:03:04".
                  line = $"Duration,{totalDuration:d\\.hh\\:mm\\:ss}";
                  sw.WriteLine(line);
                  sw.WriteLine("");

                  line = $"Total,{totalCount}";
                  sw.WriteLine(line);
                  line = $"Succeeded,{successCount}";
                  sw.WriteLine(line);
                  line = $"Failed,{failureCount}";
                  sw.WriteLine(line);
                  line = $"Canceled,{canceledCount}";
                  sw.WriteLine(line);
                  sw.WriteLine("");

                  line = string.Empty;
                  var headerList = new List<string> { "Device", "Lifecycle Status", "SerialNumber", "CommPath",
                    "FromRevision", "ToRevision", "File Path", "Duration (D.HH:MM:SS)", "Status" };
                  foreach (var header in headerList)
                  {
                     line += $"{header},";
                  }

                  // Drops the trailing comma left by the header loop.
                  line = line.Remove(line.Length - 1, 1);
                  sw.WriteLine(line);

                  foreach (var fReport in ReportList.Values)
                  {
                     var duration = fReport.FinishDateTime - fReport.StartDateTime;
                     // When requirePcdcData is false, every row prints "Not available", whatever
                     // lifecycle was stored.
                     var lifecycle = (requirePcdcData ? fReport.DeviceLifecycle : "Not available");
                     // A failure message is appended after the status, giving for example "Failed.
                     // <message>". Without a message, only the status name is written.
                     var failures = string.IsNullOrEmpty(fReport.FailureMessage) ?
                        fReport.Status.ToString() : $"{fReport.Status}. {fReport.FailureMessage}";
                     line = $"{fReport.DeviceName},{lifecycle},{fReport.SerialNumber},{fReport.DevicePath}," +
                            $"{fReport.OriginalRevision},{fReport.NewRevision},{fReport.ScriptFilePath}," +
                            $"{duration:d\\.hh\\:mm\\:ss},{failures}";
                     sw.WriteLine(line);
                  }
               }
            }
            finally { fileStream?.Dispose(); }
         }
         catch (Exception e)
         {
            errorMessage = e.Message; return false;
         }
         return true;
      }

      /// <summary>Documents\ControlFLASH Plus\Reports, where reports are auto-saved when no location is configured.</summary>
      private static string DefaultReportsAutoSaveLocation =>
         Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\ControlFLASH Plus\Reports";

      /// <summary>
      /// A directory that cannot be created is only logged. The path is still returned, and
      /// CreateReportFile tries again to create the directory and reports the error there. The name
      /// is the prefix, a space and the timestamped name from GetFormattedReportFileName.
      /// </summary>
      private static string GetAutoSaveReportFilePathName()
      {
         var autoSaveDirectory = GetReportsAutoSaveLocation();
         if (string.IsNullOrEmpty(autoSaveDirectory))
         {
            autoSaveDirectory = DefaultReportsAutoSaveLocation;
         }

         if (!Directory.Exists(autoSaveDirectory))
         {
            try { Directory.CreateDirectory(autoSaveDirectory); }
            catch (Exception e)
            {
               var message = "Cannot create directory '" + autoSaveDirectory + "'";
               LogHelper.OutputLog(message, LogEventLevel.Error, e, true);
            }
         }

         return $@"{autoSaveDirectory}\{ReportFileNamePrefix} {GetFormattedReportFileName()}";
      }

      /// <summary>
      /// Reads the first property of the AutoSaveReports configuration item. A missing item or a
      /// value that does not parse as bool gives false, which sends report saving through the save
      /// dialog.
      /// </summary>
      private static bool GetAutoSaveReportValue()
      {
         var item = Item.GetInstance(FQN.AppendNamePart(PlugIn.ConfigFolderFqn, "AutoSaveReports"));
         if (item == null) { return false; }

         var obj = item.Properties[0]?.Value?.ToString();
         if (bool.TryParse(obj, out var value)) { return value; }
         return false;
      }

      /// <summary>
      /// Returns MaxValue when the list is empty or no entry has a start set.
      /// </summary>
      private static DateTimeOffset GetEarliestStartDateTime()
      {
         var startDateTime = DateTimeOffset.MaxValue;
         if (ReportList != null && ReportList.Count > 0)
         {
            foreach (var fReport in ReportList.Values)
            {
               if (fReport.StartDateTime < startDateTime) { startDateTime = fReport.StartDateTime; }
            }
         }

         return startDateTime;
      }

      /// <summary>
      /// Returns MinValue when no entry has finished. Callers treat MinValue as "no finish time".
      /// </summary>
      private static DateTimeOffset GetFlashCompleteDateTime()
      {
         var finishDateTime = DateTimeOffset.MinValue;
         if (ReportList != null && ReportList.Count > 0)
         {
            foreach (var fReport in ReportList.Values)
            {
               // Unfinished jobs still hold MaxValue and are left out.
               if (fReport.FinishDateTime != DateTimeOffset.MaxValue && fReport.FinishDateTime > finishDateTime) { finishDateTime = fReport.FinishDateTime; }
            }
         }

         return finishDateTime;
      }

      private static TimeSpan GetTotalDuration()
      {
         // For example, starts at 10:00 and 10:05 with finishes at 10:07 and 10:20 give 20
         // minutes.
         var finishDateTime = GetFlashCompleteDateTime();
         var startDateTime = GetEarliestStartDateTime();
         // Guards against the MaxValue/MinValue sentinels of an empty list or of a list with only
         // unfinished jobs.
         if (startDateTime < finishDateTime) { return finishDateTime - startDateTime; }
         return TimeSpan.Zero;
      }

      /// <summary>
      /// The minor revision is padded to three digits: (5, 1) gives "5.001" and (32, 11) gives
      /// "32.011".
      /// </summary>
      internal static string GetFormattedDeviceRevision(byte major, byte minor)
      {
         return $"{major}.{minor:D3}";
      }

      /// <summary>
      /// Uses the latest finish time, or the current time if nothing has finished, converted to
      /// local time as Year_MM_DD_HH_mm_ss.csv. The name has one-second resolution.
      /// </summary>
      private static string GetFormattedReportFileName()
      {
         var reportDateTime = GetFlashCompleteDateTime();
         if (reportDateTime == DateTimeOffset.MinValue) { reportDateTime = DateTimeOffset.UtcNow; }
         reportDateTime = reportDateTime.ToLocalTime();
         return $"{reportDateTime.Year}_{reportDateTime.Month:D2}_{reportDateTime.Day:D2}" +
                $"_{reportDateTime.Hour:D2}_{reportDateTime.Minute:D2}_{reportDateTime.Second:D2}.csv";
      }

      /// <summary>
      /// Returns null if the FTSecurity property has no value, and the User Name line then ends
      /// after the comma.
      /// </summary>
      private static string GetFtSecurityCurrentUser()
      {
         return Property.GetPropertyValue($"{FtSecurityFqn}.CurrentUser")?.ToString();
      }

      /// <summary>
      /// Decimal text becomes at least eight upper-case hex digits, so "255" gives "000000FF". Text
      /// that does not parse as a long is returned unchanged.
      /// </summary>
      internal static string GetHexSerialNumber(string serialNumber)
      {
         if (string.IsNullOrEmpty(serialNumber)) { return string.Empty; }

         var hexSerial = serialNumber;
         if (long.TryParse(hexSerial, out var serialNum)) { hexSerial = serialNum.ToString("X8"); }
         return hexSerial;
      }

      /// <summary>
      /// The WinForms dialog is shown through the WPF application's dispatcher so it runs on the UI
      /// thread. A cancelled dialog returns an empty string and the remembered folder is left
      /// unchanged.
      /// </summary>
      private static string GetManualSaveReportFilePathName()
      {
         var reportFilePathName =
            Application.Current.Dispatcher?.Invoke<string>(SaveFileDialog);
         if (!string.IsNullOrEmpty(reportFilePathName))
         {
            var directory = Path.GetDirectoryName(reportFilePathName);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
               try { Directory.CreateDirectory(directory); }
               catch (Exception e)
               {
                  var message = "Cannot create directory '" + directory + "'";
                  LogHelper.OutputLog(message, LogEventLevel.Error, e, true);
               }
            }

            SetReportManualSaveLocation(directory);
         }

         return reportFilePathName;
      }

      /// <summary>
      /// The auto-save flag decides whether the path is built silently or chosen by the user.
      /// </summary>
      private static string GetReportFilePathName()
      {
         var autoSave = GetAutoSaveReportValue();
         if (autoSave) { return GetAutoSaveReportFilePathName(); }

         return GetManualSaveReportFilePathName();
      }

      /// <summary>
      /// Returns an empty string when the configuration item is missing. Callers then fall back to
      /// DefaultReportsAutoSaveLocation or show a not-found message.
      /// </summary>
      private static string GetReportsAutoSaveLocation()
      {
         var item = Item.GetInstance(FQN.AppendNamePart(PlugIn.ConfigFolderFqn, "ReportsAutoSaveLocation"));
         if (item == null) { return string.Empty; }

         return item.Properties[0]?.Value?.ToString();
      }

      /// <summary>
      /// Before any manual save has been remembered, the auto-save location is offered instead.
      /// </summary>
      private static string GetReportsManualSaveLocation()
      {
         var item = Item.GetInstance(FQN.AppendNamePart(PlugIn.ConfigFolderFqn, ReportsManualSaveLocationName));
         if (item == null) { return GetReportsAutoSaveLocation(); }

         return item.Properties[0]?.Value?.ToString();
      }

      /// <summary>
      /// Returns an empty string on success, otherwise an error text. A missing folder is created
      /// first. If directory ends up null or empty, creation throws and the "not found" message is
      /// returned.
      /// </summary>
      internal static string OpenReportsAutoSaveLocation(string directory)
      {
         var errorMessage = string.Empty;
         if (string.IsNullOrEmpty(directory)) { directory = GetReportsAutoSaveLocation(); }
         if (!Directory.Exists(directory))
         {
            try { Directory.CreateDirectory(directory); }
            catch { errorMessage = $"Folder '{directory}' not found."; return errorMessage; }
         }

         using (var explorerProcess = new Process())
         {
            try
            {
               explorerProcess.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\explorer.exe";
               explorerProcess.StartInfo.Arguments = directory;
               explorerProcess.Start();
            }
            catch (Exception e) { errorMessage = e.Message; }
         }

         return errorMessage;
      }

      /// <summary>
      /// The dialog starts in the remembered folder if it still exists, otherwise in the
      /// application's base directory. It suggests the same timestamped name used for auto-save.
      /// </summary>
      private static string SaveFileDialog()
      {
         var initDir = GetReportsManualSaveLocation();
         var saveFileName = $"{ReportFileNamePrefix} {GetFormattedReportFileName()}";
         var saveFileDlg = new Forms.SaveFileDialog()
         {
            InitialDirectory = Directory.Exists(initDir) ? initDir : AppContext.BaseDirectory,
            FileName = saveFileName,
            DefaultExt = ReportFileExtension,
            Filter = ReportFileExtensionFilter
         };

         if (saveFileDlg.ShowDialog() == Forms.DialogResult.OK) { return saveFileDlg.FileName; }

         return string.Empty;
      }

      /// <summary>
      /// Creates a String configuration item holding the location under the config folder the first
      /// time. Later calls overwrite that item's first property.
      /// </summary>
      private static void SetReportManualSaveLocation(string location)
      {
         if (string.IsNullOrEmpty(location)) { return; }

         var item = Item.GetInstance(FQN.AppendNamePart(PlugIn.ConfigFolderFqn, ReportsManualSaveLocationName));
         if (item == null)
         {
            var configProperty = Property.GetProperty(PlugIn.ConfigFolderFqn);
            var propBag = new NamedValueBag { { "Value", location } };

            configProperty?.CreateItem(WellKnownItemTypes.String, ReportsManualSaveLocationName,
               ReportsManualSaveLocationName,
               ReportsManualSaveLocationDescription, propBag);
         }
         else { item.Properties[0].Value = location; }
      }

      /// <summary>
      /// Prefers the folder of the last written report over the configured folders. It returns an
      /// empty string once Explorer has been started, and a message otherwise.
      /// </summary>
      internal static string ShowReports()
      {
         var message = string.Empty;

         string directory;
         if (string.IsNullOrEmpty(CurrentReportFilePathName))
         {
            var autoSaveReport = GetAutoSaveReportValue();
            directory = autoSaveReport ? GetReportsAutoSaveLocation() : GetReportsManualSaveLocation();
            // Auto-saved reports go to the Documents fallback when no location is configured.
            if (autoSaveReport && string.IsNullOrEmpty(directory))
            {
               directory = DefaultReportsAutoSaveLocation;
            }
         }
         else
         {
            directory = Path.GetDirectoryName(CurrentReportFilePathName);
         }

         if (!Directory.Exists(directory))
         {
            message = string.IsNullOrEmpty(directory) ? $"Report folder not found." : $"Report folder '{directory}' not found.";
            return message;
         }

         using (var explorerProcess = new Process())
         {
            try
            {
               // Explorer's /select opens the folder with the report highlighted. An empty or
               // missing CurrentReportFilePathName makes File.Exists false, so just the folder is
               // opened.
               explorerProcess.StartInfo.Arguments = File.Exists(CurrentReportFilePathName) ?
                  $"/select, \"{CurrentReportFilePathName}\"" : directory;
               explorerProcess.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\explorer.exe";
               explorerProcess.Start();
            }
            catch (Exception e)
            {
               message = e.Message;
            }
         }

         return message;
      }

      /// <summary>
      /// Must run between batches. Otherwise old entries stay in the report, and
      /// AddCanceledTaskReport will not replace a device's stale entry.
      /// </summary>
      public static void ClearReportData()
      {
         CurrentReportFilePathName = string.Empty;
         ReportList.Clear();
      }
   }

   /// <summary>
   /// A mutable record for one device's flash. StartDateTime and FinishDateTime default to
   /// MaxValue, meaning "not set", which GetFlashCompleteDateTime skips when finding the latest
   /// finish.
   /// </summary>
   public class FlashReport
   {
      public FlashStatus Status;
      public string DeviceName = string.Empty;
      public string SerialNumber = string.Empty;
      public string DevicePath = string.Empty;
      public string OriginalRevision = string.Empty;
      public string NewRevision = string.Empty;
      public string ScriptFilePath = string.Empty;
      public DateTimeOffset StartDateTime = DateTimeOffset.MaxValue;
      public DateTimeOffset FinishDateTime = DateTimeOffset.MaxValue;
      public string FailureMessage = string.Empty;
      public string DeviceLifecycle = string.Empty;
   }
}
