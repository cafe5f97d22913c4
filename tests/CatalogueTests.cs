/*
 * Runs the catalogue-reading jobs end to end. Each test starts the host through TestHost, sets
 * Request.CatalogFile to a catalogue JSON file (or to null for offline), runs command lines and
 * checks the returned JSON text or the caches the jobs fill. Request reads the file again on each
 * request, so changing CatalogFile mid-test, or pointing it at a changed copy from CatalogCopy,
 * changes later answers without a restart. Entity, Choices, Revisions and Summary turn inputs and
 * outputs into short strings, so one assertion can compare a whole answer.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus;
using TELVEVIO.InfoPlatform.PlugIn.PCDC.Connector;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The jobs that read the product catalogue (stubs/data/catalog.json), through the plug-in as
    /// the host loads it.
    /// </summary>
    public class CatalogueTests
    {
        /// <summary>
        /// The reply for success, compared as exact text: any change in the key order or spacing of
        /// the host's JSON fails every assertion that uses it.
        /// </summary>
        private const string Done = "{\"result\":true,\"detail\":\"\"}";
        /// <summary>
        /// The reply each job gives when sent with no parameters.
        /// </summary>
        private const string Refused = "{\"result\":false,\"detail\":\"Missing parameter\"}";
        /// <summary>
        /// Four CIP keys (14:150, 12:200, 14:211, 12:100); the ProductsCache keys checked below are
        /// these same pairs written "TypeId:CodeId".
        /// </summary>
        private const string AllKeys = "CipKeys=[{\"TypeId\":14,\"CodeId\":150},{\"TypeId\":12,\"CodeId\":200},{\"TypeId\":14,\"CodeId\":211},{\"TypeId\":12,\"CodeId\":100}]";

        [Fact]
        public void LoadProductsAndLoadCompatibilityRefuseMissingKeysLoadNothingOfflineAndFillTheCachesOnline()
        {
            // Starts with the network description but with no --catalog argument.
            TestHost.Start(false, "--network", TestHost.Network);
            Assert.Equal(Refused, TestHost.Run("LoadProducts"));
            Assert.Equal(Refused, TestHost.Run("LoadCompatibility"));

            // Offline, then online with a catalogue file that cannot be read: success, nothing loaded.
            foreach (var file in new[] { null, Path.Combine(TestHost.Data, "missing.json") })
            {
                // With null, Catalog.Read returns null at once; with a missing path, File.Exists
                // fails; either way Request gets no response, yet the jobs still answer Done and
                // leave both caches empty.
                Request.CatalogFile = file;
                Assert.Equal(Done, TestHost.Run("LoadProducts " + AllKeys));
                Assert.Equal(Done, TestHost.Run("LoadCompatibility " + AllKeys));
                Assert.Empty(TestHost.Cache("PcdcService", "ProductsCache"));
                Assert.Empty(TestHost.Cache("CrossCompatibility", "CompatibilityCache"));
            }

            Request.CatalogFile = TestHost.Catalog;
            Assert.Equal(Done, TestHost.Run("LoadProducts " + AllKeys));
            // The keys are sorted so the check does not depend on the cache's own order.
            Assert.Equal(new[] { "12:100", "12:200", "14:150", "14:211" }, TestHost.Cache("PcdcService", "ProductsCache").Keys.Cast<string>().OrderBy(k => k));
            Assert.Equal(Done, TestHost.Run("LoadCompatibility " + AllKeys));
            // Only pairs that are not compatible are kept: 5003-5302 has no known issues.
            var compatibility = TestHost.Cache("CrossCompatibility", "CompatibilityCache");
            // Status 1 means not compatible and 2 means may be compatible. GetCompatibility lists
            // a pair under each requested id, naming the other version, so the 5004-5302 pair also
            // shows under 5302.
            Assert.Equal("[{\"VersionId\":5301,\"Status\":1}]", JsonConvert.SerializeObject(compatibility[5003]));
            Assert.Equal("[{\"VersionId\":5004,\"Status\":2}]", JsonConvert.SerializeObject(compatibility[5302]));
        }

        [Fact]
        public void CheckCrossCompatibilityGivesTheMostSevereStatusPerVersionId()
        {
            StartOnline();
            TestHost.Run("LoadCompatibility " + AllKeys);
            Assert.Equal(Refused, TestHost.Run("CheckCrossCompatibility"));
            // 0 compatible, 1 not compatible, 2 may be compatible; only pairs within the request count.
            Assert.Equal("{\"5004\":2,\"5302\":2,\"5003\":0,\"9999\":0}", TestHost.Detail("CheckCrossCompatibility VersionIds=[5004,5302,5003,5004,9999]").ToString(Formatting.None));
            // 5004 gets 1 although it also has a may-be pair with 5302, so a not-compatible pair
            // outranks a may-be one, whatever the numbers.
            Assert.Equal("{\"5004\":1,\"5302\":2,\"5301\":1}", TestHost.Detail("CheckCrossCompatibility VersionIds=[5004,5302,5301]").ToString(Formatting.None));
        }

        [Fact]
        public void GetCompatibilityChoicesGivesCurrentClosestAndLatestPerGroupAndKeepsTheLockedVersion()
        {
            StartOnline();
            TestHost.Run("LoadCompatibility " + AllKeys);
            Assert.Equal(Refused, TestHost.Run("GetCompatibilityChoices"));
            // Selectable versions run newest first. PLC and PLC2 are grouped through the locked COMM,
            // SAFETY and LINE form a second group.
            var choices = TestHost.Detail("GetCompatibilityChoices CompatibilityEntities=[" +
                                 Entity("PLC", 5004, false, 5004, 5003, 5002) + "," + Entity("PLC2", 5002, false, 5004, 5003, 5002) + "," +
                                 Entity("COMM", 5302, true, 5302, 5301) + "," + Entity("SAFETY", 5101, false, 5102, 5101) + "," +
                                 Entity("LINE", 5401, false, 5402, 5401) + "]");
            // Current keeps every device at its own version. PLC and COMM get 2 from their may-be
            // pair, and the output lists the devices in group order, not input order.
            Assert.Equal("PLC=5004/2 COMM=5302/2 PLC2=5002/0 SAFETY=5101/2 LINE=5401/2", Choices(choices["Current"]));
            // Issues are grouped by kind; PLC's only issue is the may-be pair with 5302.
            Assert.Equal("{\"MaybeCompatible\":[5302]}", choices["Current"][0]["VersionIdsWithCompatibilityIssues"].ToString(Formatting.None));
            // Nothing newer than PLC's current version goes with the locked 5302, so PLC keeps it.
            Assert.Equal("PLC=5004/2 COMM=5302/2 PLC2=5002/0 SAFETY=5101/0 LINE=5402/0", Choices(choices["Closest"]));
            // PLC and PLC2 stop at 5003 rather than the newest 5004, which clashes with the locked
            // 5302; COMM never moves because it is locked.
            Assert.Equal("PLC=5003/0 COMM=5302/0 PLC2=5003/0 SAFETY=5102/0 LINE=5402/0", Choices(choices["Latest"]));
        }

        [Fact]
        public void GetCompatibilityChoicesForOneDeviceTakeItsCurrentAndItsFirstSelectableVersion()
        {
            StartOnline();
            TestHost.Run("LoadCompatibility " + AllKeys);
            // One device, current 5003, selectable versions newest first.
            var choices = TestHost.Detail("GetCompatibilityChoices CompatibilityEntities=[" + Entity("PLC", 5003, false, 5004, 5003, 5002) + "]");
            Assert.Equal("PLC=5003/0", Choices(choices["Current"]));
            Assert.Equal("PLC=5003/0", Choices(choices["Closest"]));
            // Latest takes the first selectable version, 5004.
            Assert.Equal("PLC=5004/0", Choices(choices["Latest"]));
        }

        [Fact]
        public void GetDeviceLifecycleGoesByCipKeyThenByCatalogNumberAndOfflineAnswersFromWhatItCached()
        {
            StartOnline();
            Assert.Equal(Refused, TestHost.Run("GetDeviceLifecycle"));
            // Safety_Partner's CIP key 14:171 is in no product: its catalog number FX-C8SP is.
            const string line = "GetDeviceLifecycle DeviceFQNs=[\"RSLE.Line1\",\"RSLE.Line1.Devices.PLC_Main\",\"RSLE.Line1.Devices.COMM_Slot1\",\"RSLE.Line1.Devices.Safety_Partner\"]";
            const string expected = "Discontinued Active Active Mature Active Mature";
            // Gives one lifecycle per FQN, in request order.
            Assert.Equal(expected, string.Join(" ", TestHost.Detail(line).Select(e => e["lifecycle"])));
            Request.CatalogFile = null;
            // With CatalogFile null the answer is unchanged, so it comes from what the first call
            // kept.
            Assert.Equal(expected, string.Join(" ", TestHost.Detail(line).Select(e => e["lifecycle"])));
        }

        [Fact]
        public void GetDeviceLifecycleByCatalogNumberDropsTheSeriesAndServesOtherVendors()
        {
            // Partner has vendor 1 and the CIP key 14:171, which is in no product, and the catalog
            // number FX-C8SP/B; Other has vendor 7.
            var network = Path.Combine(Path.GetTempPath(), "network-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(network, "{\"devices\":[" +
                                       "{\"name\":\"Partner\",\"path\":\"P\",\"cipPath\":\"2,P\",\"vendor\":1,\"productType\":14,\"productCode\":171,\"catalog\":\"FX-C8SP/B\"}," +
                                       "{\"name\":\"Other\",\"path\":\"O\",\"cipPath\":\"2,O\",\"vendor\":7,\"productType\":12,\"productCode\":200,\"catalog\":\"FX-EN200\"}]}");
            TestHost.Start(false, "--network", network, "--catalog", TestHost.Catalog);
            // The file is deleted once Start returns; the lookup below still finds both devices.
            File.Delete(network);
            // "FX-C8SP/B" matches the product FX-C8SP once the series is dropped, and vendor 7's
            // FX-EN200 still gets its lifecycle, Discontinued.
            Assert.Equal("Active Mature Discontinued", string.Join(" ", TestHost.Detail("GetDeviceLifecycle DeviceFQNs=[\"RSLE.Partner\",\"RSLE.Other\"]").Select(e => e["lifecycle"])));
        }

        [Fact]
        public void ManageFirmwaresWithCatalogueDataGivesLifecycleDownloadableAndCatalogueIdsOfKitsOnDisk()
        {
            StartWithKits();
            // Indexes the answer by device name; a duplicate name would make ToDictionary throw.
            var devices = JArray.Parse(TestHost.Run("ManageFirmwares RequirePCDCData=true")).ToDictionary(d => (string)d["Name"]);
            // Catalogue revisions not on disk stay listed when they can be downloaded (34.011 here).
            Assert.Equal("Active True 32.011/5002/SRID-C500-32011 33.011/5003/SRID-C500-33011 34.011/5004/SRID-C500-34011", Summary(devices["FX-C500"]));
            // 33.011 (not on disk, downloadable) makes FX-C810S downloadable; the kit of 34.011 also serves FX-C8SP.
            Assert.Equal("Active True 34.011/5102/SRID-C810S-34011 33.011/5101/SRID-C810S-33011", Summary(devices["FX-C810S"]));
            // The revision taken from the disk kit has VersionId 0 and no SRIDs, so the device is
            // not downloadable.
            Assert.Equal("Active Mature False 34.011/0/", Summary(devices["FX-C8SP"]));
            // 11.001 offers only release notes, 5.002 nothing: neither device is downloadable.
            Assert.Equal("Active Mature False 12.001/5302/SRID-EN300-12001", Summary(devices["FX-EN300"]));
            Assert.Equal("Discontinued False 6.001/5402/SRID-EN200-6001", Summary(devices["FX-EN200"]));
        }

        [Fact]
        public void ManageFirmwaresLeavesTheCatalogueOutOfflineAndInEngineeringMode()
        {
            StartWithKits();
            Request.CatalogFile = null;
            // Offline there is no lifecycle (hence the leading space), nothing is downloadable,
            // and only the disk revisions are listed, each with VersionId 0.
            Assert.Equal(" False 32.011/0/ 33.011/0/", Summary(Device("ManageFirmwares RequirePCDCData=true", "FX-C500")));
            StartWithKits(engineeringMode: true);
            Assert.Equal(" False 32.011/0/ 33.011/0/", Summary(Device("ManageFirmwares RequirePCDCData=true", "FX-C500")));
        }

        [Fact]
        public void SearchOnlineKeepsCatalogueRevisionsWithSridsAndDropsThoseWithout()
        {
            StartWithKits();
            var device = JArray.Parse(FirstLine("Search Catalog=FX-C500 RequirePCDCData=true RequireLocalData=false")).Single();
            // 31.011 has no SRID and is not on disk; 34.011 is only in the catalogue.
            Assert.Equal("Active True 32.011/5002/SRID-C500-32011 33.011/5003/SRID-C500-33011 34.011/5004/SRID-C500-34011", Summary(device));
            // OnDisk is given per revision in the same order as the summary.
            Assert.Equal(new[] { true, true, false }, device["Revisions"].Select(r => (bool)r["OnDisk"]));
        }

        [Fact]
        public void SearchAsksTheCatalogueByCipKeyOrBySeriesAndFindsNothingWithoutLocalDataOffline()
        {
            StartWithKits();
            // A catalogue that says its answers are cut down makes the search by CIP key or by series say so.
            Request.CatalogFile = CatalogCopy(catalog => catalog["limited"] = true);
            var lines = Lines("Search Catalog=FX-C810S Vendor=1 ProductType=14 ProductCode=211 RequirePCDCData=true");
            // The second output line reports the limit.
            Assert.Equal("IsLimited=True", lines[1]);
            // An export restricted firmware download counts as firmware.
            var device = JArray.Parse(lines[0]).Single();
            Assert.Equal("Active True 34.011/5102/SRID-C810S-34011 33.011/5101/SRID-C810S-33011", Summary(device));
            lines = Lines("Search Catalog=FX-C810S/A RequirePCDCData=true");
            Assert.Equal("IsLimited=True", lines[1]);
            device = JArray.Parse(lines[0]).Single();
            // Searching by series lists the revisions oldest first, unlike the search by CIP key
            // above.
            Assert.Equal("FX-C810S/A Active True 33.011/5101/SRID-C810S-33011 34.011/5102/SRID-C810S-34011", device["Name"] + " " + Summary(device));
            Request.CatalogFile = null;
            // Offline, with local data not required, the search finds nothing.
            Assert.Equal("[]", FirstLine("Search Catalog=FX-C500 RequirePCDCData=true RequireLocalData=false"));
        }

        [Fact]
        public void FlashToAddsDownloadableCatalogueRevisionsForAVendor1Device()
        {
            StartWithKits();
            var revisions = JArray.Parse(TestHost.Run("FlashTo DeviceFqn=RSLE.Line1.Devices.PLC_Main RequirePCDCData=true"));
            Assert.Equal("32.011/5002/SRID-C500-32011 33.011/5003/SRID-C500-33011 34.011/5004/SRID-C500-34011", Revisions(revisions));
            // "Active - Mature" loses its prefix and gives "Mature".
            Assert.Equal(new[] { "Mature", "Current", "Current" }, revisions.Select(r => (string)r["LifeCycle"]));
            // A status without the "Active - " prefix is kept whole.
            Request.CatalogFile = CatalogCopy(catalog => catalog.SelectToken("$..versions[?(@.versionId == 5004)].status").Replace("Discontinued"));
            revisions = JArray.Parse(TestHost.Run("FlashTo DeviceFqn=RSLE.Line1.Devices.PLC_Main RequirePCDCData=true"));
            Assert.Equal(new[] { "Mature", "Current", "Discontinued" }, revisions.Select(r => (string)r["LifeCycle"]));
        }

        [Fact]
        public void FlashToGivesNoRevisionsWithoutAKnownDevice()
        {
            StartWithKits();
            // A missing or unknown DeviceFqn gives an empty list, not Refused.
            Assert.Equal("[]", TestHost.Run("FlashTo RequirePCDCData=true"));
            Assert.Equal("[]", TestHost.Run("FlashTo DeviceFqn=RSLE.Nowhere RequirePCDCData=true"));
        }

        [Fact]
        public void CreateReportAfterARealFlashFillsTheLifecycleColumnOnlyWithCatalogueData()
        {
            StartWithKits();
            // Forward slashes keep the path whole when it is passed inside the set command.
            var reports = Path.Combine(Path.GetTempPath(), "reports-" + Guid.NewGuid().ToString("N")).Replace('\\', '/');
            TestHost.Run("set MyEnterprise.Configuration.SimulateFlashOperations false");
            TestHost.Run("set MyEnterprise.Configuration.AutoSaveReports true");
            TestHost.Run($"set MyEnterprise.Configuration.ReportsAutoSaveLocation {reports}");
            TestHost.Run("ClearReportData");
            // Before any flash there is no report data, so the report fails.
            Assert.EndsWith(".|Missing data to generate flash report.\"}", TestHost.Run("CreateReport RequirePCDCData=true"));
            TestHost.Run("Flash DeviceFQN=RSLE.Line1.Devices.PLC_Main FWRevisionFQN=FirmWares.[FX-C500_32.011.nvs]");
            // Waits for the real flash to finish before reporting.
            Assert.Contains("Completed", TestHost.Run("wait"));

            Assert.Equal(Done, TestHost.Run("CreateReport RequirePCDCData=false"));
            // Without catalogue data the lifecycle column reads "Not available"; Single() requires
            // exactly one CSV in the folder.
            Assert.Contains("PLC_Main,Not available,12345679,", File.ReadAllText(Directory.GetFiles(reports, "*.csv").Single()));
            Assert.Equal(Done, TestHost.Run("CreateReport RequirePCDCData=true"));
            Assert.Contains("PLC_Main,Active,12345679,", File.ReadAllText(Directory.GetFiles(reports, "*.csv").Single()));
            // Clears the report data so later tests start with none.
            TestHost.Run("ClearReportData");
        }

        private static void StartOnline(bool engineeringMode = false)
        {
            TestHost.Start(engineeringMode, "--network", TestHost.Network, "--catalog", TestHost.Catalog);
        }

        /// <summary>Starts online with the sample kits in the catalogue: FX-C500 32.011 and 33.011, FX-C810S 34.011, FX-EN300 12.001, FX-EN200 6.001.</summary>
        private static void StartWithKits(bool engineeringMode = false)
        {
            StartOnline(engineeringMode);
            var kits = TestHost.CopyKits();
            TestHost.SetFuds(kits);
            // Registers the disk kits for the CIP keys 14:150 and 14:211 of vendor 1.
            TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=150");
            TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=211");
            // Adds the module kits from one file.
            TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/FX-EN_Modules.dmk");
        }

        /// <summary>
        /// Single throws unless exactly one device has the name.
        /// </summary>
        private static JToken Device(string line, string name) => JArray.Parse(TestHost.Run(line)).Single(d => (string)d["Name"] == name);

        /// <summary>A changed copy of the sample catalogue; returns its file.</summary>
        private static string CatalogCopy(Action<JObject> change)
        {
            // Parses the sample file again for each call, so changes never build up between
            // copies.
            var catalog = JObject.Parse(File.ReadAllText(TestHost.Catalog));
            change(catalog);
            var file = Path.GetTempFileName();
            File.WriteAllText(file, catalog.ToString());
            return file;
        }

        /// <summary>
        /// Keeps empty entries, so line indexes stay fixed even when a line is blank.
        /// </summary>
        private static string[] Lines(string line) => TestHost.Run(line).Split(new[] { Environment.NewLine }, StringSplitOptions.None);

        private static string FirstLine(string line) => Lines(line)[0];

        /// <summary>
        /// The anonymous object's names become the JSON keys: Entity("PLC", 5004, false, 5004,
        /// 5003) gives
        /// {"deviceKey":"PLC","currentVersionId":5004,"locked":false,"selectableVersionIds":[5004,5003]}.
        /// </summary>
        private static string Entity(string key, int current, bool locked, params int[] selectable) =>
            JsonConvert.SerializeObject(new { deviceKey = key, currentVersionId = current, locked, selectableVersionIds = selectable });

        /// <summary>
        /// Renders each choice as key=version/status, e.g. "PLC=5004/2".
        /// </summary>
        private static string Choices(JToken choices) => string.Join(" ", choices.Select(c => $"{c["DeviceKey"]}={c["VersionId"]}/{c["Status"]}"));

        /// <summary>
        /// Gives e.g. "32.011/5002/SRID-C500-32011"; a revision with no SRIDs ends in a slash, as
        /// in "34.011/0/".
        /// </summary>
        private static string Revisions(JToken revisions) =>
            string.Join(" ", revisions.Select(r => $"{r["Version"]}/{r["VersionId"]}/{string.Join("+", r["SRIDs"])}"));

        /// <summary>
        /// A missing Lifecycle prints as empty text, which gives the leading space in the offline
        /// summaries.
        /// </summary>
        private static string Summary(JToken device) => $"{device["Lifecycle"]} {device["Downloadable"]} {Revisions(device["Revisions"])}";
    }
}
