/*
 * Exercises the device and flashing commands of a test host running on a sample network. Each test
 * first calls Start, which can also copy the sample kits, make that copy the FUDS folder and load
 * the controller kits of product codes 150 and 211. The test then sends text commands through
 * TestHost.Run and compares the JSON or text answers. Result rebuilds the {result, detail} JSON
 * the commands answer with, so expectations are compared as exact strings. Flash starts a flash
 * task and returns its task name; a later "wait" reports each task's final state, and ReportFolder
 * with CreateReportLines reads the CSV report those tasks feed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Devices and flashing: the jobs on the sample network, then rules they rest on.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Fully qualified names of two sample-network devices: the controller that most tests
        /// flash, at Line1\Backplane\0, and the module in Line1\Backplane\1.
        /// </summary>
        private const string Plc = "RSLE.Line1.Devices.PLC_Main";
        private const string Comm = "RSLE.Line1.Devices.COMM_Slot1";
        /// <summary>
        /// Item name of the 33.011 controller kit as stored under FirmWares; its file lies in the
        /// kit folder's 1/14/150 subfolder, the vendor, product type and code that Start loads.
        /// </summary>
        private const string Kit33 = "FirmWares.[FX-C500_33.011.nvs]";
        /// <summary>
        /// Error text the shell launch answers with in these tests; the folder and file commands
        /// are expected to end with it, which shows they got past their own checks and reached the
        /// launch.
        /// </summary>
        private const string ExplorerError = "Cannot find the specified file";

        /// <summary>
        /// Starts on the sample network with no report data; with kits, the sample kits are copied,
        /// made the FUDS folder and the controller kits loaded. Returns the kit folder.
        /// </summary>
        private static string Start(bool engineeringMode = false, bool kits = true)
        {
            // Report data is cleared right after the start, so report rows can only come from the
            // test's own flashes and canceled-task reports.
            TestHost.Start(engineeringMode, "--network", TestHost.Network);
            TestHost.Run("ClearReportData");
            // Tests that load kits themselves, or need none, stop here and get null instead of a
            // folder.
            if (!kits) { return null; }

            var folder = TestHost.CopyKits();
            TestHost.SetFuds(folder);
            // Only product codes 150 (the FX-C500 kits) and 211 (the FX-C810S kit) are loaded, so
            // no kit for COMM_Slot1 is offered to FlashTo.
            TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=150");
            TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=211");
            return folder;
        }

        /// <summary>
        /// Property order is fixed by the anonymous type, so Result(false, null) gives
        /// {"result":false,"detail":null}, exactly the text the commands answer with.
        /// </summary>
        private static string Result(bool result, string detail) => JsonConvert.SerializeObject(new { result, detail });

        /// <summary>
        /// Gives a unique temp path such as &lt;temp&gt;/reports-&lt;32 hex digits&gt; on every
        /// call, so tests never share folders; nothing is created here.
        /// </summary>
        private static string NewFolder(string name) => Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));

        /// <summary>Points the auto-save location at a new folder (not created) and returns it.</summary>
        private static string ReportFolder()
        {
            var folder = NewFolder("reports");
            // Setting the location does not create the folder; ShowReports relies on this to
            // report the folder as missing.
            TestHost.Run($"set MyEnterprise.Configuration.ReportsAutoSaveLocation {folder}");
            return folder;
        }

        /// <summary>Creates the report in the auto-save folder and returns its lines, durations left out.</summary>
        private static string[] CreateReportLines(string folder)
        {
            // CreateReport must answer true with an empty detail; Single then requires the folder
            // to hold exactly one report file.
            Assert.Equal(Result(true, string.Empty), TestHost.Run("CreateReport"));
            // The duration column changes from run to run, so a field such as ,0.00:00:03, becomes
            // ,-, before any comparison; the pattern needs exactly two digits after the dot, as in
            // D.HH:MM:SS.
            return File.ReadAllLines(Directory.GetFiles(folder).Single())
                .Select(line => System.Text.RegularExpressions.Regex.Replace(line, @",\d+\.\d\d:\d\d:\d\d,", ",-,")).ToArray();
        }

        /// <summary>
        /// The detail of a Flash answer is the task name, which later prefixes that task's line in
        /// the output of wait; extra arguments such as PostponeReset=true go in more.
        /// </summary>
        private static string Flash(string device, string kit, string more = "") =>
            (string)JObject.Parse(TestHost.Run($"Flash DeviceFQN={device} FWRevisionFQN={kit} {more}"))["detail"];

        [Fact]
        public void StartDeviceFqnFindsTheNodeOfBrowsingFromPath()
        {
            Start(kits: false);
            // Slot 1 of the backplane holds COMM_Slot1. A path with no device behind it (slot 9)
            // answers false with a null detail, and a deleted setting gets its own message.
            TestHost.Run(@"set MyEnterprise.Configuration.BrowsingFromPath Line1\Backplane\1");
            Assert.Equal(Result(true, Comm), TestHost.Run("StartDeviceFqn"));
            TestHost.Run(@"set MyEnterprise.Configuration.BrowsingFromPath Line1\Backplane\9");
            Assert.Equal(Result(false, null), TestHost.Run("StartDeviceFqn"));
            TestHost.Run("delete MyEnterprise.Configuration.BrowsingFromPath");
            Assert.Equal(Result(false, "Cannot find BrowsingFromPath item in Configuration."), TestHost.Run("StartDeviceFqn"));
        }

        [Fact]
        public void LoadDeviceStatusReadsOnlineControllersAndThePartnerThroughItsPrimary()
        {
            Start(kits: false);
            // The inputs mix a plain Line1 node, an online controller, a safety pair and an
            // offline controller; only three entries come back, so the Line1 node and the offline
            // controller give no status.
            var fqns = new[] { "RSLE.Line1", Plc, "RSLE.Line1.Devices.Safety_Primary", "RSLE.Line1.Devices.Safety_Partner", "RSLE.PLC_Offline" };
            var status = TestHost.Detail($"LoadDeviceStatus DeviceFQNs={JsonConvert.SerializeObject(fqns)}")
                .Select(s => $"{s["deviceFqn"]} {s["remoteRunStatus"]} {s["safetyLockStatus"]}").OrderBy(s => s);
            // Entries are sorted first, since their order is not asserted. The partner reports the
            // same True True run and lock status as its primary.
            Assert.Equal(new[] { $"{Plc} True False", "RSLE.Line1.Devices.Safety_Partner True True", "RSLE.Line1.Devices.Safety_Primary True True" }, status);
        }

        [Fact]
        public void GetDeviceLifecycleWithoutCatalogueGivesEntriesWithoutLifecycle()
        {
            Start(kits: false);
            var entries = TestHost.Detail($"GetDeviceLifecycle DeviceFQNs=[\"{Plc}\",\"{Comm}\"]");
            // With no catalogue loaded, each device still gets an entry, but its lifecycle is
            // empty, so each string ends with the colon.
            Assert.Equal(new[] { $"{Plc}:", $"{Comm}:" }, entries.Select(e => $"{e["deviceFqn"]}:{e["lifecycle"]}"));
        }

        [Fact]
        public void GetRelativeDevicesFindsTheModuleTheKitPointsAt()
        {
            Start();
            // The 33.011 kit names a relative module that resolves to COMM_Slot1 at revision
            // 12.001. The 32.011 kit names none, so its list is empty, and no Devices argument at
            // all gives Missing parameter.
            var relatives = TestHost.Detail($"GetRelativeDevices Devices=[{{\"deviceFqn\":\"{Plc}\",\"fwKitFqn\":\"{Kit33}\"}}]");
            Assert.Equal(new[] { $"{Plc} {Comm} 12.001" },
                relatives.Select(r => $"{r["primaryDeviceFqn"]} {r["relativeDeviceFqn"]} {r["relativeRevision"]}"));
            Assert.Empty(TestHost.Detail($"GetRelativeDevices Devices=[{{\"deviceFqn\":\"{Plc}\",\"fwKitFqn\":\"FirmWares.[FX-C500_32.011.nvs]\"}}]"));
            Assert.Equal(Result(false, "Missing parameter"), TestHost.Run("GetRelativeDevices"));
        }

        [Fact]
        public void FlashToListsTheRevisionsCompatibleWithANode()
        {
            Start();
            // FlashTo answers a bare JSON array of revisions; their Version fields are joined in
            // answer order, so the expected strings fix that order too.
            string Versions(string device) => string.Join(" ", JArray.Parse(TestHost.Run($"FlashTo DeviceFqn={device}")).Select(r => r["Version"]));
            Assert.Equal("32.011 33.011", Versions(Plc));
            Assert.Equal("34.011", Versions("RSLE.Line1.Devices.Safety_Partner"));
            // Start loads only product codes 150 and 211, so COMM_Slot1 has no candidates and
            // Versions gives an empty string.
            Assert.Equal(string.Empty, Versions(Comm));
        }

        [Fact]
        public void FlashToInEngineeringModeIsBuiltWithoutADeviceKey()
        {
            // The code builds FlashTo without a key in engineering mode, and a keyless FlashTo
            // lists nothing (the kits of this mode come from the engineering operations).
            Start(engineeringMode: true, kits: false);
            // The kit file is read and stored with reference key K1, so the item exists, yet
            // FlashTo still answers an empty array.
            TestHost.Run($"GetRevisionFromFileForEngineeringMode FilePath={TestHost.CopyKits()}/1/14/150/FX-C500_33.011.nvs DeviceFqn={Plc} DeviceKey=K1");
            Assert.NotNull(Item.GetInstance(Kit33));
            Assert.Equal("[]", TestHost.Run($"FlashTo DeviceFqn={Plc}"));
        }

        [Fact]
        public void IsRevisionInstalledMatchesRevisionAndDevice()
        {
            var kits = Start();
            var file = $"{kits}/1/14/150/FX-C500_33.011.nvs";
            // The stored 33.011 kit came from this very file, so file, device and revision all
            // match and the answer is true. A different minor revision, or a device of another
            // product, gives false with an empty detail.
            Assert.Equal(Result(true, string.Empty), TestHost.Run($"IsRevisionInstalled FilePath={file} DeviceFqn={Plc} MajorRevision=33 MinorRevision=11"));
            Assert.Equal(Result(false, string.Empty), TestHost.Run($"IsRevisionInstalled FilePath={file} DeviceFqn={Plc} MajorRevision=33 MinorRevision=12"));
            Assert.Equal(Result(false, string.Empty), TestHost.Run($"IsRevisionInstalled FilePath={file} DeviceFqn=RSLE.Line1.Devices.Safety_Primary MajorRevision=33 MinorRevision=11"));
            // A file made after the stored kit's file is not installed yet.
            System.Threading.Thread.Sleep(20);
            // NewFolder only makes a unique temp name; with .nvs appended it serves as a file
            // path.
            var newer = NewFolder("newer") + ".nvs";
            File.WriteAllText(newer, File.ReadAllText(file));
            // The copy has the same content and revision but a later write time than the stored
            // kit's file, and it is reported not installed.
            Assert.Equal(Result(false, string.Empty), TestHost.Run($"IsRevisionInstalled FilePath={newer} DeviceFqn={Plc} MajorRevision=33 MinorRevision=11"));
        }

        [Fact]
        public void IsRevisionInstalledNamesWhatIsMissingOrInvalid()
        {
            var kits = Start();
            var file = $"{kits}/1/14/150/FX-C500_33.011.nvs";
            // Each call drops or spoils one argument, so each check is hit alone. A missing key
            // and an empty value differ (Missing File vs Invalid File), and a kit name passed as
            // the device counts as invalid.
            Assert.Equal(Result(false, "Missing File"), TestHost.Run($"IsRevisionInstalled DeviceFqn={Plc}"));
            Assert.Equal(Result(false, "Invalid File"), TestHost.Run($"IsRevisionInstalled FilePath= DeviceFqn={Plc}"));
            Assert.Equal(Result(false, "Missing Device"), TestHost.Run($"IsRevisionInstalled FilePath={file}"));
            Assert.Equal(Result(false, "Invalid Device"), TestHost.Run($"IsRevisionInstalled FilePath={file} DeviceFqn={Kit33}"));
            Assert.Equal(Result(false, "Missing Major Revision"), TestHost.Run($"IsRevisionInstalled FilePath={file} DeviceFqn={Plc} MinorRevision=11"));
            Assert.Equal(Result(false, "Missing Minor Revision"), TestHost.Run($"IsRevisionInstalled FilePath={file} DeviceFqn={Plc} MajorRevision=33"));
        }

        [Fact]
        public void SimulatedFlashRunsTo100PercentAndLeavesTheDevice()
        {
            Start();
            // With simulation on, the task completes at 100% with the mock message, but the device
            // still reads 32 afterwards, and CreateReport still succeeds.
            TestHost.Run("set MyEnterprise.Configuration.SimulateFlashOperations true");
            var task = Flash(Plc, Kit33);
            Assert.Equal($"{task} Completed 100% Flashing MockUp :) ", TestHost.Run("wait"));
            Assert.Equal("32", TestHost.Run($"get {Plc}.MajorRevision"));
            Assert.Equal(Result(true, string.Empty), TestHost.Run("CreateReport"));
        }

        [Fact]
        public void FlashFlashesTheDeviceAndRecordsASucceededRow()
        {
            var kits = Start();
            var folder = ReportFolder();
            var task = Flash(Plc, Kit33);
            // A real flash on the sample network ends Completed at 0% with Flash finished, and
            // MajorRevision then reads 33.
            Assert.Equal($"{task} Completed 0% Flash finished", TestHost.Run("wait"));
            Assert.Equal("33", TestHost.Run($"get {Plc}.MajorRevision"));
            // The row's columns are device, lifecycle, serial number, comm path, from- and
            // to-revision, kit file, the masked duration and the status.
            Assert.Equal($@"PLC_Main,Not available,12345679,Line1\Backplane\0,32.011,33.011,{kits}/1/14/150/FX-C500_33.011.nvs,-,Succeeded",
                CreateReportLines(folder).Last());
        }

        [Fact]
        public async System.Threading.Tasks.Task FlashFailsWithoutDeviceOrRevision()
        {
            Start();
            var noDevice = Flash("RSLE.Line1.Devices.Missing", Kit33);
            var noRevision = Flash(Plc, "FirmWares.[missing.nvs]");
            // Both bad flashes are accepted as tasks and fail only when run; wait answers one line
            // per task, here in the order they were started.
            Assert.Equal(new[] { $"{noDevice} Failed 0% Device not found.", $"{noRevision} Failed 0% Firmware revision not found." },
                TestHost.Run("wait").Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            // A missing argument is refused at once with a Result answer and no task is made; the
            // controller keeps major revision 32.
            Assert.Equal(Result(false, "Missing Device"), TestHost.Run($"Flash FWRevisionFQN={Kit33}"));
            Assert.Equal(Result(false, "Missing Revision"), TestHost.Run($"Flash DeviceFQN={Plc}"));
            Assert.Equal("32", TestHost.Run($"get {Plc}.MajorRevision"));

            // A task that failed its checks answers a second run at once.
            var task = new FlashTask(Item.GetInstance(Kit33), null, "RSLE.Line1.Devices.Missing");
            await Assert.ThrowsAnyAsync<Exception>(() => task.ExecuteAsyncThread());
            // The second run goes to the thread pool and must win the race against a 5 second
            // delay; if the delay wins, Assert.Same fails.
            var second = System.Threading.Tasks.Task.Run(() => task.ExecuteAsyncThread());
            Assert.Same(second, await System.Threading.Tasks.Task.WhenAny(second, System.Threading.Tasks.Task.Delay(5000)));
        }

        [Fact]
        public void PostponedResetSuspendsTheTaskUntilItIsResumed()
        {
            Start();
            var infos = new List<string>();
            // Every message about a Task package item records that item's ProgressInfo under a
            // lock, since the handler can run on other threads; the handler answers a completed
            // task with true.
            ItemType.Get("Task", WellKnownItemTypes.Package).Subscribe(message =>
            {
                lock (infos) { infos.Add(Item.GetInstance(message.ItemFqn)["ProgressInfo"]?.ToString()); }
                return System.Threading.Tasks.Task.FromResult(true);
            });
            var task = Flash(Plc, Kit33, "PostponeReset=true");
            Assert.Equal($"{task} Completed 0% Flash finished", TestHost.Run("wait"));
            // With PostponeReset, the waiting message appears among the progress texts, yet the
            // task still completes and the device ends at 33.
            Assert.Contains("Waiting for other devices to complete before device will be reset.", infos);
            Assert.Equal("33", TestHost.Run($"get {Plc}.MajorRevision"));
        }

        [Fact]
        public void CheckConcurrentResetNeedsTheKitsMinimumRevision()
        {
            Start(kits: false);
            const string device = "CheckConcurrentReset Vendor=1 ProductType=14 ProductCode=150";
            // A concurrent reset is allowed only when the version reaches the minimum: 33.011
            // against 33.011 gives true, 32.011 gives false, and a missing minimum gives false;
            // the detail is null in all three.
            Assert.Equal(Result(true, null), TestHost.Run($"{device} Version=33.011 MinConcurrentFlashRevision=33.011"));
            Assert.Equal(Result(false, null), TestHost.Run($"{device} Version=32.011 MinConcurrentFlashRevision=33.011"));
            Assert.Equal(Result(false, null), TestHost.Run($"{device} Version=33.011"));
        }

        [Fact]
        public void CanceledTaskReportTakesANodeAndAKitOnly()
        {
            Start();
            // A canceled report needs a device node and a firmware kit. A kit or an unknown name
            // as the device, or a non-kit node as the revision, is refused, and no revision at all
            // gives Missing Revision.
            Assert.Equal(Result(true, "Create report data for canceled task successfully."),
                TestHost.Run($"CanceledTaskReport DeviceFQN={Plc} FWRevisionFQN={Kit33}"));
            Assert.Equal(Result(false, "Invalid Device"), TestHost.Run($"CanceledTaskReport DeviceFQN={Kit33} FWRevisionFQN={Kit33}"));
            Assert.Equal(Result(false, "Invalid Device"), TestHost.Run($"CanceledTaskReport DeviceFQN=RSLE.Missing FWRevisionFQN={Kit33}"));
            Assert.Equal(Result(false, "Invalid Revision"), TestHost.Run($"CanceledTaskReport DeviceFQN={Plc} FWRevisionFQN=RSLE.Line1"));
            Assert.Equal(Result(false, "Missing Revision"), TestHost.Run($"CanceledTaskReport DeviceFQN={Plc}"));
        }

        [Fact]
        public void CreateReportAutoSavesCountsAndRows()
        {
            var kits = Start();
            var folder = ReportFolder();
            // One row of each status is made: a canceled report, a flash with a missing kit
            // (Failed) and a real flash of Safety_Primary (Succeeded); wait lets both flashes
            // finish before the report.
            TestHost.Run($"CanceledTaskReport DeviceFQN={Plc} FWRevisionFQN={Kit33}");
            Flash(Comm, "FirmWares.[missing.nvs]");
            Flash("RSLE.Line1.Devices.Safety_Primary", "FirmWares.[FX-C810S_34.011.nvs]");
            TestHost.Run("wait");
            var lines = CreateReportLines(folder);
            Assert.Equal($"User Name,{Environment.UserName}", lines[0]);
            // After the user line, four lines are not compared; then come the counts 3, 1, 1 and
            // 1, a blank line and the column header.
            Assert.Equal(new[] { "Total,3", "Succeeded,1", "Failed,1", "Canceled,1", string.Empty,
                "Device,Lifecycle Status,SerialNumber,CommPath,FromRevision,ToRevision,File Path,Duration (D.HH:MM:SS),Status" }, lines.Skip(5).Take(6));
            // Data rows are sorted because their order is not asserted. The failed row has empty
            // to-revision and file columns and carries the reason after Failed.
            Assert.Equal(new[]
            {
                $@"COMM_Slot1,Not available,1234567A,Line1\Backplane\1,11.001,,,-,Failed. Firmware revision not found.",
                $@"PLC_Main,Not available,12345679,Line1\Backplane\0,32.011,33.011,{kits}/1/14/150/FX-C500_33.011.nvs,-,Canceled",
                $@"Safety_Primary,Not available,1234567B,Line1\Backplane\2,33.011,34.011,{kits}/1/14/211/FX-C810S_34.011.nvs,-,Succeeded"
            }, lines.Skip(11).OrderBy(l => l));
            // The report file is named with the fixed report prefix inside the auto-save folder.
            Assert.StartsWith(Path.Combine(folder, "ControlFLASH Plus Report "), Directory.GetFiles(folder).Single());
        }

        [Fact]
        public void ClearReportDataLeavesNothingToReport()
        {
            Start();
            var folder = ReportFolder();
            TestHost.Run($"CanceledTaskReport DeviceFQN={Plc} FWRevisionFQN={Kit33}");
            CreateReportLines(folder);
            // ClearReportData answers (no result). Deleting the folder makes the next save fail as
            // well, so the detail joins the save failure and the missing-data reason with a |
            // sign.
            Assert.Equal("(no result)", TestHost.Run("ClearReportData"));
            Directory.Delete(folder, true);
            var report = JObject.Parse(TestHost.Run("CreateReport"));
            Assert.False((bool)report["result"]);
            // The dot in the pattern matches any path separator, and the report name may end in
            // any digits and underscores.
            Assert.Matches($"^Failed to create '{folder}.ControlFLASH Plus Report [0-9_]+\\.csv'\\.\\|Missing data to generate flash report\\.$", (string)report["detail"]);
        }

        [Fact]
        public void ShowReportsOpensTheConfiguredFolder()
        {
            Start(kits: false);
            var folder = ReportFolder();
            // First the folder is missing. Once created, the command reaches the launch and gets
            // ExplorerError. With auto-save off and an empty location, the message names no
            // folder.
            Assert.Equal(Result(false, $"Report folder '{folder}' not found."), TestHost.Run("ShowReports"));
            Directory.CreateDirectory(folder);
            Assert.Equal(Result(false, ExplorerError), TestHost.Run("ShowReports"));
            TestHost.Run("set MyEnterprise.Configuration.AutoSaveReports false");
            TestHost.Run("set MyEnterprise.Configuration.ReportsAutoSaveLocation \"\"");
            Assert.Equal(Result(false, "Report folder not found."), TestHost.Run("ShowReports"));
        }

        [Fact]
        public void OpenReportsAutoSaveLocationCreatesTheFolder()
        {
            Start(kits: false);
            var folder = ReportFolder();
            // Unlike ShowReports, this command creates the missing folder before the launch, both
            // for the configured location and for an explicit Path; an empty location is refused
            // with Folder '' not found.
            Assert.Equal(Result(false, ExplorerError), TestHost.Run("OpenReportsAutoSaveLocation"));
            Assert.True(Directory.Exists(folder));
            var given = NewFolder("given");
            Assert.Equal(Result(false, ExplorerError), TestHost.Run($"OpenReportsAutoSaveLocation Path={given}"));
            Assert.True(Directory.Exists(given));
            TestHost.Run("set MyEnterprise.Configuration.ReportsAutoSaveLocation \"\"");
            Assert.Equal(Result(false, "Folder '' not found."), TestHost.Run("OpenReportsAutoSaveLocation"));
        }

        [Fact]
        public void OpenFolderCreatesTheFolder()
        {
            Start(kits: false);
            var folder = NewFolder("open");
            // OpenFolder creates the folder, then fails at the launch and wraps the error with the
            // path; no Path at all gives Directory path undefined.
            Assert.Equal(Result(false, $"Failed to open directory '{folder}'. {ExplorerError}"), TestHost.Run($"OpenFolder Path={folder}"));
            Assert.True(Directory.Exists(folder));
            Assert.Equal(Result(false, "Directory path undefined."), TestHost.Run("OpenFolder"));
        }

        [Fact]
        public void OpenFolderAndSelectFileLaunchesTheShell()
        {
            Start(kits: false);
            // A given file path reaches the launch, and no path gives File path undefined.
            Assert.Equal(Result(false, ExplorerError), TestHost.Run($"OpenFolderAndSelectFile FilePath={TestHost.Network}"));
            Assert.Equal(Result(false, "File path undefined."), TestHost.Run("OpenFolderAndSelectFile"));
        }

        [Fact]
        public void OpenFileAcceptsExistingDocumentsOnly()
        {
            Start(kits: false);
            var folder = NewFolder("files");
            Directory.CreateDirectory(folder);
            var missing = Path.Combine(folder, "missing.pdf");
            var program = Path.Combine(folder, "tool.exe");
            var notes = Path.Combine(folder, "notes.TXT");
            File.WriteAllText(program, "x");
            File.WriteAllText(notes, "x");
            Assert.Equal(Result(false, "File path undefined."), TestHost.Run("OpenFile"));
            // The missing file fails with the default FileNotFoundException text and the .exe with
            // the default UnauthorizedAccessException text, each after the path.
            Assert.Equal(Result(false, $"Failed to open file '{missing}'. {new FileNotFoundException().Message}"), TestHost.Run($"OpenFile Path={missing}"));
            Assert.Equal(Result(false, $"Failed to open file '{program}'. {new UnauthorizedAccessException().Message}"), TestHost.Run($"OpenFile Path={program}"));
            // An allowed extension (in any case) passes the checks and reaches the shell launch.
            var launch = (string)JObject.Parse(TestHost.Run($"OpenFile Path={notes}"))["detail"];
            Assert.StartsWith($"Failed to open file '{notes}'. ", launch);
            // The launch failure must not be the access refusal, which shows the upper-case .TXT
            // passed the extension check.
            Assert.DoesNotContain(new UnauthorizedAccessException().Message, launch);
        }

        [Fact]
        public void GetRevisionFromFileForEngineeringModeStoresTheKitsWithTheReferenceKey()
        {
            Start(engineeringMode: true, kits: false);
            var kits = TestHost.CopyKits();
            var chosen = TestHost.Detail($"GetRevisionFromFileForEngineeringMode FilePath={kits}/1/14/150/FX-C500_33.011.nvs DeviceFqn={Plc} DeviceKey=K1");
            // In engineering mode, the kit read from the file comes back with Compatibility True
            // for PLC_Main and is stored under the given key.
            Assert.Equal($"{Kit33} True", $"{chosen["Fqn"]} {chosen["Compatibility"]}");
            Assert.Equal("K1", Item.GetInstance(Kit33)["ReferenceKey"]);
            // From a bundle the kit compatible with the device is chosen, not the first one.
            chosen = TestHost.Detail($"GetRevisionFromFileForEngineeringMode FilePath={kits}/FX-EN_Modules.dmk DeviceFqn=RSLE.Line1 DeviceKey=K2");
            Assert.Equal("FirmWares.[FX-EN200_6.001.nvs] True", $"{chosen["Fqn"]} {chosen["Compatibility"]}");
            Assert.Equal("K2", Item.GetInstance("FirmWares.[FX-EN300_12.001.nvs]")["ReferenceKey"]);
            // A .bin file is refused by its extension, and a missing DeviceKey gets its own
            // message.
            Assert.Equal(Result(false, "Unsupported firmware file extension '.bin' detected."),
                TestHost.Run($"GetRevisionFromFileForEngineeringMode FilePath={kits}/1/14/150/FX-C500_33.011.bin DeviceFqn={Plc} DeviceKey=K1"));
            Assert.Equal(Result(false, "Missing Referenced Device Key"),
                TestHost.Run($"GetRevisionFromFileForEngineeringMode FilePath={kits}/1/14/150/FX-C500_33.011.nvs DeviceFqn={Plc}"));
        }

        [Fact]
        public void SearchRevisionForEngineeringModeFindsTheKitStoredWithTheKey()
        {
            Start(engineeringMode: true, kits: false);
            var kits = TestHost.CopyKits();
            TestHost.Run($"GetRevisionFromFileForEngineeringMode FilePath={kits}/1/14/150/FX-C500_33.011.nvs DeviceFqn={Plc} DeviceKey=K1");
            var found = JObject.Parse(TestHost.Run($"SearchRevisionForEngineeringMode DeviceKey=K1 DeviceFqn={Plc}"));
            // The search matches on the stored key. K1 finds the kit for either device, with
            // Compatibility False for COMM_Slot1, and an unknown key answers an empty string.
            Assert.Equal($"{Kit33} True", $"{found["Fqn"]} {found["Compatibility"]}");
            found = JObject.Parse(TestHost.Run($"SearchRevisionForEngineeringMode DeviceKey=K1 DeviceFqn={Comm}"));
            Assert.Equal($"{Kit33} False", $"{found["Fqn"]} {found["Compatibility"]}");
            Assert.Equal(string.Empty, TestHost.Run($"SearchRevisionForEngineeringMode DeviceKey=K2 DeviceFqn={Plc}"));
        }

        [Fact]
        public void EngineeringModeOperationsAreRefusedInStandardMode()
        {
            var kits = Start();
            Assert.Equal(Result(false, "This operation is only supported in engineering mode."),
                TestHost.Run($"GetRevisionFromFileForEngineeringMode FilePath={kits}/1/14/150/FX-C500_33.011.nvs DeviceFqn={Plc} DeviceKey=K1"));
            // In standard mode the file command is refused and the stored kit's ReferenceKey stays
            // empty or absent, while the search answers (no result).
            Assert.Equal(string.Empty, Item.GetInstance(Kit33)["ReferenceKey"]?.ToString() ?? string.Empty);
            Assert.Equal("(no result)", TestHost.Run($"SearchRevisionForEngineeringMode DeviceKey=K1 DeviceFqn={Plc}"));
        }

        // Rules the jobs rest on.

        [Fact]
        public void EngineeringModeFlashSkipsTheCompatibilityCheckAndTakesItsOwnBundleEntry()
        {
            Start(engineeringMode: true, kits: false);
            var folder = ReportFolder();
            TestHost.Run($"GetRevisionFromFileForEngineeringMode FilePath={TestHost.CopyKits()}/FX-EN_Modules.dmk DeviceFqn={Comm} DeviceKey=K2");
            // The sub-minor revision is set before the flash so that the report row checked below
            // picks it up.
            TestHost.Run($"set {Comm}.SubMinorRevision 7");
            // FX-EN200 6.001 is the bundle's second kit and is not made for COMM_Slot1 (FX-EN300).
            var task = Flash(Comm, "FirmWares.[FX-EN200_6.001.nvs]");
            Assert.Equal($"{task} Completed 0% Flash finished", TestHost.Run("wait"));
            // The device ends at 6.1: the bundle entry's revision 6.001 becomes major 6 and minor
            // 1.
            Assert.Equal("6.1", TestHost.Run($"get {Comm}.MajorRevision") + "." + TestHost.Run($"get {Comm}.MinorRevision"));
            // In engineering mode the report's from-revision carries the sub-minor revision.
            Assert.Contains(@",Line1\Backplane\1,11.001.7,6.001,", CreateReportLines(folder).Last());
        }

        [Fact]
        public void FlashThreadRefusalsEndTheTaskFailedWithTheirReason()
        {
            // Standard mode refuses a kit not made for the device, and a kit whose file is gone;
            // both end the flash thread at once, and the task keeps the thread's reason.
            var kits = Start();
            var task = Flash(Comm, Kit33);
            Assert.Equal($"{task} Failed 0% Flash device failed - firmware is not compatible with chosen device", TestHost.Run("wait"));
            // The refused module keeps its major revision 11.
            Assert.Equal("11", TestHost.Run($"get {Comm}.MajorRevision"));
            // Deleting the kit file after loading leaves the item but not its file, which triggers
            // the second refusal with the revision in its message.
            File.Delete($"{kits}/1/14/150/FX-C500_33.011.nvs");
            task = Flash(Plc, Kit33);
            Assert.Equal($"{task} Failed 0% Flash device failed - firmware revision 33.011 not found on the disk", TestHost.Run("wait"));
            Assert.Equal("32", TestHost.Run($"get {Plc}.MajorRevision"));
        }

        [Fact]
        public void FlashingAnOfflineDeviceFailsAfterThePings()
        {
            Start();
            var task = Flash("RSLE.PLC_Offline", Kit33);
            // The offline controller fails at initialization and keeps its major revision 31.
            Assert.Equal($"{task} Failed 0% Flash process failed to initialize", TestHost.Run("wait"));
            Assert.Equal("31", TestHost.Run("get RSLE.PLC_Offline.MajorRevision"));
        }

        [Fact]
        public void RelativeDevicesResolveAlternativePathsAndCheckIdentities()
        {
            Start(kits: false);
            var folder = NewFolder("relative");
            Directory.CreateDirectory(folder);
            var kit = Path.Combine(folder, "FX-C500_33.012.nvs");
            // The kit is written by hand with two [relative] sections, each giving a cipPath and
            // the identity the module there must have.
            File.WriteAllLines(kit, new[]
            {
                "revision = 33.012", "[identity]", "catalogName = FX-C500", "vendor = 1", "productType = 14", "productCode = 150",
                // The first alternative has no device, the second is COMM_Slot1.
                "[relative]", "cipPath = ..,1,7|..,1,1", "revision = 12.001",
                "[relativeIdentity]", "vendor = 1", "productType = 12", "productCode = 200",
                // Slot 2 holds Safety_Primary, which is not the module this kit names.
                "[relative]", "cipPath = ..,1,2", "revision = 1.001",
                "[relativeIdentity]", "vendor = 1", "productType = 12", "productCode = 999"
            });
            // Start loaded no kits, so this kit is added straight from its file.
            TestHost.Run($"AddNewRevisionsFromFile FilePath={kit} SilentMode=true");
            var relatives = TestHost.Detail($"GetRelativeDevices Devices=[{{\"deviceFqn\":\"{Plc}\",\"fwKitFqn\":\"FirmWares.[FX-C500_33.012.nvs]\"}}]");
            // Only COMM_Slot1 comes back: the first alternative path finds no device, the second
            // matches, and the slot-2 module fails the identity check.
            Assert.Equal(new[] { $"{Comm} 12.001" }, relatives.Select(r => $"{r["relativeDeviceFqn"]} {r["relativeRevision"]}"));
        }
    }
}
