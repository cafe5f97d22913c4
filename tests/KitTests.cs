/*
 * Tests the kit jobs of the test host: kit location items kept in step with a registry key of
 * monitored folders, reading kits from the FUDS folder and those locations, the FirmWares
 * catalogue with one item per kit, and the search, delete and engineering-mode operations on it.
 * Most tests start through StartWithFuds, which gives the host a copy of the sample kits as its
 * FUDS folder. They then send commands with TestHost.Run and check the JSON answers, registry
 * values, files on disk and the kit names Kits lists. Devices reduces a Search or ManageFirmwares
 * answer to catalog-and-versions strings, and one test drives FirmwareInventory directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.BuildInventory;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The kit jobs: kit locations, reading kits from disk, the kit catalogue and its operations.
    /// </summary>
    public class KitTests
    {
        /// <summary>
        /// Item path under which each kit location appears as a child named after its registry
        /// value.
        /// </summary>
        private const string LocationsFqn = "System.Applications.ControlFLASH Plus.FwKitLocations";
        /// <summary>
        /// Kit file names of the sample set: two FX-C500 revisions under 1/14/150 and the FX-C810S
        /// kit under 1/14/211.
        /// </summary>
        private const string C500Old = "FX-C500_32.011.nvs", C500New = "FX-C500_33.011.nvs", C810 = "FX-C810S_34.011.nvs";
        private const string PlcMain = "RSLE.Line1.Devices.PLC_Main";

        /// <summary>
        /// Opens the current user's key of monitored folders, creating it if needed; its value
        /// names match the kit location item names.
        /// </summary>
        private static RegistryKey Monitored() => Registry.CurrentUser.CreateSubKey(@"Software\ControlFLASH\Monitored Folders");

        /// <summary>A fresh host whose FUDS folder is a copy of the sample kits; returns that folder.</summary>
        private static string StartWithFuds(bool engineeringMode = false, params string[] args)
        {
            // Extra start arguments, such as the network option, pass through args.
            TestHost.Start(engineeringMode, args);
            var kits = TestHost.CopyKits();
            TestHost.SetFuds(kits);
            return kits;
        }

        private static JObject Json(string text) => JObject.Parse(text);

        /// <summary>
        /// Gives the FirmWares child names in ordinal order, or an empty list when FirmWares does
        /// not exist yet; in these tests a kit stored anew shows with a trailing *.
        /// </summary>
        private static List<string> Kits() =>
            Item.GetInstance("FirmWares")?.EnumerateItems().Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToList()
            ?? new List<string>();

        /// <summary>
        /// Builds the JSON array of FirmWares item names: Fqns("a.nvs") gives
        /// ["FirmWares.[a.nvs]"].
        /// </summary>
        private static string Fqns(params string[] kits) =>
            JsonConvert.SerializeObject(kits.Select(k => $"FirmWares.[{k}]"));

        /// <summary>Catalog and versions of each device a Search/ManageFirmwares result lists (its first line).</summary>
        private static List<string> Devices(string result) =>
            JArray.Parse(result.Split('\n')[0]).Select(d => d["Name"] + " " + string.Join(",", d["Revisions"].Select(r => (string)r["Version"]).OrderBy(v => v)))
                .OrderBy(d => d, StringComparer.Ordinal).ToList();

        private static string C500Path(string kits, string kit) => $"{kits}/1/14/150/{kit}";

        [Fact]
        public void KitLocationItemsKeepRegistryInStep()
        {
            TestHost.Start();
            // add answers the new item's name and writes the folder into the registry under the
            // same name; set on the item updates that value.
            Assert.Equal(LocationsFqn + ".kits", TestHost.Run("add FwKitLocations kits /data/kits"));
            Assert.Equal("/data/kits", Monitored().GetValue("kits"));
            TestHost.Run($"set \"{LocationsFqn}.kits\" /data/other");
            Assert.Equal("/data/other", Monitored().GetValue("kits"));
            // Deleting one of two locations on the same folder removes only its own value.
            TestHost.Run("add FwKitLocations same /data/other");
            TestHost.Run($"delete \"{LocationsFqn}.same\"");
            Assert.Null(Monitored().GetValue("same"));
            Assert.Equal("/data/other", Monitored().GetValue("kits"));
        }

        [Fact]
        public void LoadFwKitDynamicLocationsRebuildsItemsFromRegistry()
        {
            TestHost.Start();
            TestHost.Run("add FwKitLocations kept /data/kept");
            TestHost.Run("add FwKitLocations gone /data/gone");
            // The registry is changed behind the items: one value removed, one added. The load
            // makes the items follow the registry, so gone disappears, fromRegistry appears, and
            // exactly two names remain.
            Monitored().DeleteValue("gone");
            Monitored().SetValue("fromRegistry", "/data/new");
            Assert.Equal("{\"result\":true,\"detail\":null}", TestHost.Run("LoadFwKitDynamicLocations"));
            Assert.Equal("/data/kept", TestHost.Run($"get \"{LocationsFqn}.kept\""));
            Assert.Equal("/data/new", TestHost.Run($"get \"{LocationsFqn}.fromRegistry\""));
            Assert.Null(Item.GetInstance(LocationsFqn + ".gone"));
            Assert.Equal(new[] { "fromRegistry", "kept" }, Monitored().GetValueNames().OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void GetFudsLocationGivesTheAppPathWithoutTrailingBackslash()
        {
            TestHost.Start();
            // With no FUDS folder set, the detail is empty; a set path loses its trailing
            // backslash.
            Assert.Equal("{\"result\":true,\"detail\":\"\"}", TestHost.Run("GetFUDSLocation"));
            TestHost.SetFuds(@"/opt/fuds\");
            Assert.Equal("{\"result\":true,\"detail\":\"/opt/fuds\"}", TestHost.Run("GetFUDSLocation"));
        }

        [Fact]
        public void GetFwKitStaticLocationsListsFudsThenDownloads()
        {
            TestHost.Start();
            TestHost.SetFuds(@"/opt/fuds\");
            // The expected second entry is the user profile folder plus Downloads and a fixed
            // subfolder, joined with backslashes.
            var downloads = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + @"\Downloads\TELVEVIO";
            var detail = Json(TestHost.Run("GetFwKitStaticLocations"));
            Assert.True((bool)detail["result"]);
            // The detail is itself a JSON string holding the array, so it is deserialized a second
            // time.
            Assert.Equal(new[] { "/opt/fuds", downloads }, JsonConvert.DeserializeObject<string[]>((string)detail["detail"]));
        }

        [Fact]
        public void LoadAllRevisionsOnDiskCountsAndFollowsFileChanges()
        {
            var kits = StartWithFuds();
            // Five kits come from the sample: the three .nvs files plus the two kits inside the
            // FX-EN bundle.
            Assert.Equal("{\"result\":true,\"detail\":\"Revisions Load from disk: 5\"}", TestHost.Run("LoadAllRevisionsOnDisk"));
            Assert.Equal(new[] { "FX-C500_32.011.nvs", "FX-C500_33.011.nvs", "FX-C810S_34.011.nvs", "FX-EN200_6.001.nvs", "FX-EN300_12.001.nvs" }, Kits());

            // A newer write time marks one kit changed, a copy adds a kit and a delete removes
            // one; the count stays 5 (5 − 1 + 1).
            File.SetLastWriteTimeUtc(C500Path(kits, C500Old), DateTime.UtcNow.AddMinutes(1));
            File.Copy(C500Path(kits, C500New), C500Path(kits, "FX-C500_33.012.nvs"));
            File.Delete($"{kits}/1/14/211/{C810}");
            Assert.Equal("{\"result\":true,\"detail\":\"Revisions Load from disk: 5\"}", TestHost.Run("LoadAllRevisionsOnDisk"));
            // The changed file is stored anew under a generated name and its old item is deleted.
            Assert.Equal(new[] { "FX-C500_32.011.nvs*", "FX-C500_33.011.nvs", "FX-C500_33.012.nvs", "FX-EN200_6.001.nvs", "FX-EN300_12.001.nvs" }, Kits());
        }

        [Fact]
        public void DetectRevisionsChangesSeesAddedChangedAndRemovedKits()
        {
            var kits = StartWithFuds();
            // Before any load the command reports changes; after a load it reports none, with a
            // null detail either way.
            Assert.Equal("{\"result\":true,\"detail\":null}", TestHost.Run("DetectRevisionsChanges"));
            TestHost.Run("LoadAllRevisionsOnDisk");
            Assert.Equal("{\"result\":false,\"detail\":null}", TestHost.Run("DetectRevisionsChanges"));

            // A new file that holds no kit is no change; a new kit, a changed and a removed file are.
            File.WriteAllText($"{kits}/broken.nvs", "not a kit");
            Assert.False((bool)Json(TestHost.Run("DetectRevisionsChanges"))["result"]);
            File.Copy(C500Path(kits, C500New), C500Path(kits, "FX-C500_33.012.nvs"));
            Assert.True((bool)Json(TestHost.Run("DetectRevisionsChanges"))["result"]);
            File.Delete(C500Path(kits, "FX-C500_33.012.nvs"));
            File.SetLastWriteTimeUtc(C500Path(kits, C500Old), DateTime.UtcNow.AddMinutes(1));
            // The added copy was never loaded, so deleting it again is no change; only the newer
            // write time is seen here.
            Assert.True((bool)Json(TestHost.Run("DetectRevisionsChanges"))["result"]);
            // Loading takes in the change, so the later delete is the only change left to see.
            TestHost.Run("LoadAllRevisionsOnDisk");
            File.Delete($"{kits}/1/14/211/{C810}");
            Assert.True((bool)Json(TestHost.Run("DetectRevisionsChanges"))["result"]);
        }

        [Fact]
        public void CheckNewRevisionsOnDiskLoadsFudsKitsOfOneProduct()
        {
            var kits = StartWithFuds();
            // Only product 1/14/150 is read, which loads the two C500 kits; the detail is their
            // count as a string.
            Assert.Equal("{\"result\":true,\"detail\":\"2\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=150"));
            Assert.Equal(new[] { C500Old, C500New }, Kits());
            // Without the device engine nothing is read, and neither the count nor the detail of the
            // load before stays.
            TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/FX-EN_Modules.dmk SilentMode=true");
            // Setting the wrapper's private static user count to 0 makes the engine count as
            // unused; finally puts the old value back, so later commands in this test keep the
            // engine.
            var engineUsers = typeof(CCFActiveXWrapper).GetField("_mfcUsers", BindingFlags.Static | BindingFlags.NonPublic);
            var users = engineUsers.GetValue(null);
            engineUsers.SetValue(null, 0);
            try
            {
                Assert.Equal("{\"result\":false,\"detail\":\"0\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=211"));
                Assert.Equal("{\"result\":false,\"detail\":\"\"}", TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/1/14/211/{C810}"));
            }
            finally
            {
                engineUsers.SetValue(null, users);
            }

            // With the engine back, product 211 loads its one kit. A zero product type, a
            // non-numeric vendor or a missing product code loads none and answers false with 0.
            Assert.Equal("{\"result\":true,\"detail\":\"1\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=211"));
            Assert.Equal("{\"result\":false,\"detail\":\"0\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=0 ProductCode=150"));
            Assert.Equal("{\"result\":false,\"detail\":\"0\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=x ProductType=14 ProductCode=150"));
            Assert.Equal("{\"result\":false,\"detail\":\"0\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14"));
        }

        [Fact]
        public void AddNewRevisionsFromFileStoresNvsAndDmkKits()
        {
            TestHost.Start();
            var kits = TestHost.CopyKits();
            // With SilentMode the answer is the single kit's item name; without it, the bundle
            // answers the list of its devices that Devices reads.
            var silent = Json(TestHost.Run($"AddNewRevisionsFromFile FilePath={C500Path(kits, C500New)} SilentMode=true"));
            Assert.True((bool)silent["result"]);
            Assert.Equal($"FirmWares.[{C500New}]", (string)silent["detail"]);

            var bundle = Json(TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/FX-EN_Modules.dmk"));
            Assert.True((bool)bundle["result"]);
            Assert.Equal(new[] { "FX-EN200 6.001", "FX-EN300 12.001" }, Devices((string)bundle["detail"]));
            // The bundle's two kits join the first one, giving three items.
            Assert.Equal(new[] { C500New, "FX-EN200_6.001.nvs", "FX-EN300_12.001.nvs" }, Kits());
        }

        [Fact]
        public void AddNewRevisionsFromFileRefusesMissingUnsupportedAndKitlessFiles()
        {
            var kits = StartWithFuds();
            File.WriteAllText($"{kits}/notes.txt", "text");
            File.WriteAllText($"{kits}/broken.nvs", "not a kit");
            File.WriteAllText($"{kits}/broken.dmk", "not a zip");
            // An unsupported extension, a missing file and no path each get their own message, and
            // the missing file is named by its full path.
            Assert.Equal($"{{\"result\":false,\"detail\":\"Unsupported firmware file extension '.txt' detected.\"}}",
                TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/notes.txt"));
            Assert.Equal($"{{\"result\":false,\"detail\":\"Selected firmware file '{kits}/none.nvs' does not exist.\"}}",
                TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/none.nvs"));
            Assert.Equal("{\"result\":false,\"detail\":\"Missing Firmware file path\"}", TestHost.Run("AddNewRevisionsFromFile"));
            // A file that holds no kit fails with the device engine's reason.
            Assert.Equal($"{{\"result\":false,\"detail\":\"{kits}/broken.nvs, line 1: expected 'key = value'\"}}",
                TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/broken.nvs"));
            Assert.Equal($"{{\"result\":false,\"detail\":\"{kits}/broken.dmk: Central Directory corrupt.\"}}",
                TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/broken.dmk"));
            // None of the failed files stored a kit.
            Assert.Empty(Kits());
            // The failure does not stick to the next kit operation.
            Assert.Equal("{\"result\":true,\"detail\":\"2\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=150"));
        }

        [Fact]
        public void LoadRevisionsFromLocalFwdbLoadsTheStoredKits()
        {
            StartWithFuds();
            // On a fresh host this load fails and reports 0 revisions initialized.
            Assert.Equal("{\"result\":false,\"detail\":\"Failed to initialize revisions! Revisions initialized from disk: 0\"}",
                TestHost.Run("LoadRevisionsFromLocalFWDB"));
            TestHost.Run("LoadAllRevisionsOnDisk");
            var stored = Path.GetTempFileName();
            // The loaded FirmWares items are exported to a temp file; after the restart that file
            // is copied to the plug-in's firmware file, which the load reads.
            ContentPackageImportExporter.Export(stored, new[] { "FirmWares" }, ImportDirective.OverwriteExisting);

            TestHost.Start();
            File.Copy(stored, TELVEVIO.InfoPlatform.PlugIn.CFPlus.PlugIn.FirmwaresFile);
            // After the second start the five kits are read from the copied file, and a search
            // shows both FX-C500 revisions.
            Assert.Equal("{\"result\":true,\"detail\":\"Revisions initialized from disk: 5\"}", TestHost.Run("LoadRevisionsFromLocalFWDB"));
            Assert.Equal(new[] { "FX-C500 32.011,33.011" }, Devices(TestHost.Run("Search Catalog=FX-C500")));
        }

        [Fact]
        public void ManageFirmwaresListsEachDeviceWithItsRevisions()
        {
            StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            // The C810S kit file holds the FX-C8SP catalog besides FX-C810S, so five devices come
            // from five kits.
            Assert.Equal(new[] { "FX-C500 32.011,33.011", "FX-C810S 34.011", "FX-C8SP 34.011", "FX-EN200 6.001", "FX-EN300 12.001" },
                Devices(TestHost.Run("ManageFirmwares")));
        }

        [Fact]
        public void SearchFindsKitsByCatalogAndByIdentity()
        {
            StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            // The catalog match is partial and ignores case: fx-c5 finds FX-C500. An empty catalog
            // with an identity finds by identity, but leaving Catalog out is an error.
            Assert.Equal(new[] { "FX-C500 32.011,33.011" }, Devices(TestHost.Run("Search Catalog=fx-c5")));
            Assert.Equal(new[] { "FX-C8SP 34.011" }, Devices(TestHost.Run("Search Catalog= Vendor=1 ProductType=14 ProductCode=171")));
            Assert.Equal("{\"result\":false,\"detail\":\"Missing Catalog parameter\"}", TestHost.Run("Search Vendor=1"));
        }

        [Fact]
        public void CheckDeleteListsTheCatalogRevisionsOfTheKitFiles()
        {
            StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            // Each catalog once per version, by catalog and newest first; a bundle lists all its kits.
            Assert.Equal("[\"FX-C500 33.011\",\"FX-C500 32.011\",\"FX-EN200 6.001\",\"FX-EN300 12.001\"]",
                TestHost.Run($"CheckDelete FirmwareFqns={Fqns(C500Old, C500New, "FX-EN300_12.001.nvs")}"));
            // The item-level form, prefixed with @, answers the file name and every catalog
            // revision inside it.
            Assert.Equal("{\"Filename\":\"FX-C810S_34.011.nvs\",\"Firmwares\":[\"FX-C810S 34.011\",\"FX-C8SP 34.011\"]}",
                TestHost.Run($"@FirmWares.[{C810}] CheckDelete"));
        }

        [Fact]
        public void DeleteFirmwaresOnDiskRemovesFileItemAndCacheEntries()
        {
            var kits = StartWithFuds(false, "--network", TestHost.Network);
            TestHost.Run("LoadAllRevisionsOnDisk");
            // The answer is an empty object; afterwards the file, the item, the search result and
            // FlashTo all lack 33.011.
            Assert.Equal("{}", TestHost.Run($"DeleteFirmwaresOnDisk FirmwareFqns={Fqns(C500New)}"));
            Assert.False(File.Exists(C500Path(kits, C500New)));
            Assert.DoesNotContain(C500New, Kits());
            Assert.Equal(new[] { "FX-C500 32.011" }, Devices(TestHost.Run("Search Catalog=FX-C500")));
            Assert.Equal(new[] { "32.011" }, JArray.Parse(TestHost.Run($"FlashTo DeviceFqn={PlcMain}")).Select(r => (string)r["Version"]));
        }

        [Fact]
        public void DeleteOnDiskOnABundleKitDeletesTheBundleAndAllItsKits()
        {
            var kits = StartWithFuds(false, "--network", TestHost.Network);
            TestHost.Run("LoadAllRevisionsOnDisk");
            // Deleting through one bundle kit removes the .dmk file and both of its kits, leaving
            // the three .nvs kits.
            Assert.Equal("True", TestHost.Run("@FirmWares.[FX-EN200_6.001.nvs] DeleteOnDisk"));
            Assert.False(File.Exists($"{kits}/FX-EN_Modules.dmk"));
            Assert.Equal(new[] { C500Old, C500New, C810 }, Kits());
            Assert.Empty(Devices(TestHost.Run("Search Catalog=FX-EN")));
        }

        [Fact]
        public void EmptyRevisionsForEngineeringModeOnlyInEngineeringMode()
        {
            StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            // In standard mode the command changes nothing; in engineering mode it empties the
            // catalogue, so even an empty-catalog search finds nothing.
            Assert.Equal("(no result)", TestHost.Run("EmptyRevisionsForEngineeringMode"));
            Assert.Equal(5, Kits().Count);

            StartWithFuds(true);
            TestHost.Run("LoadAllRevisionsOnDisk");
            Assert.Equal("(no result)", TestHost.Run("EmptyRevisionsForEngineeringMode"));
            Assert.Empty(Kits());
            Assert.Empty(Devices(TestHost.Run("Search Catalog=")));
        }

        [Fact]
        public void LoadAllTakesNvsKitsOnlyFromFudsAndOnlyWhenTheirFilesAreThere()
        {
            TestHost.Start();
            var location = TestHost.CopyKits();
            TestHost.Run($"add FwKitLocations kits {location}");
            var fuds = TestHost.CopyKits();
            TestHost.SetFuds(fuds);
            // The FUDS copy loses its bundle and the 32.011 .bin and gains a file with no kit. The
            // count of 4 shows the 32.011 .nvs kit is dropped without its .bin and is not taken
            // from the location's copy. The bundle kits then come from the location, as FilePath
            // shows.
            File.Delete($"{fuds}/FX-EN_Modules.dmk");
            File.Delete(C500Path(fuds, "FX-C500_32.011.bin"));
            File.WriteAllText($"{fuds}/broken.nvs", "not a kit");
            Assert.Equal("{\"result\":true,\"detail\":\"Revisions Load from disk: 4\"}", TestHost.Run("LoadAllRevisionsOnDisk"));
            Assert.Equal(new[] { C500New, C810, "FX-EN200_6.001.nvs", "FX-EN300_12.001.nvs" }, Kits());
            Assert.Equal($"{location}/FX-EN_Modules.dmk", TestHost.Run("get FirmWares.[FX-EN200_6.001.nvs].FilePath"));
        }

        [Fact]
        public async System.Threading.Tasks.Task FirmwareInventoryReadsOverlappingFoldersOnceAndEveryLoadAfresh()
        {
            TestHost.Start();
            // The FUDS folder lies in a kit location that is scanned first, so the location has
            // found the FUDS folder's bundle before the FUDS scan meets it ahead of its .nvs kits.
            string location, fuds;
            ConcurrentDictionary<string, bool> folders;
            // ConcurrentDictionary promises no key order, so new paths are drawn until the
            // location comes first in enumeration, the order the comment above needs.
            do
            {
                location = Path.Combine(Path.GetTempPath(), "location-" + Guid.NewGuid().ToString("N")).Replace('\\', '/');
                fuds = location + "/fuds";
                folders = new ConcurrentDictionary<string, bool>();
                folders.TryAdd(fuds, true);
                folders.TryAdd(location, false);
            } while (folders.Keys.First() != location);

            Directory.CreateDirectory(location);
            Directory.Move(TestHost.CopyKits(), fuds);
            using (var inventory = new FirmwareInventory())
            {
                inventory.Initialize(folders);
                // Loading every file a second time gives the same kits again.
                for (var load = 0; load < 2; load++)
                {
                    // Both loads get the same empty arguments; each must return each of the five
                    // kits once, although the bundle lies in both scanned folders.
                    var scripts = await inventory.LoadChangedFirmwareAsync(new Dictionary<string, string>(), new List<string>(), CancellationToken.None);
                    Assert.Equal(new[] { C500Old, C500New, C810, "FX-EN200_6.001.nvs", "FX-EN300_12.001.nvs" },
                        scripts.Select(script => script.nvsFileName).OrderBy(name => name, StringComparer.Ordinal));
                }
            }
        }

        [Fact]
        public void UnchangedKitsAreNotStoredTwice()
        {
            var kits = StartWithFuds();
            TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=150");
            // Loading the same product a second time answers 2 again but adds no items.
            Assert.Equal("{\"result\":true,\"detail\":\"2\"}", TestHost.Run("CheckNewRevisionsOnDisk Vendor=1 ProductType=14 ProductCode=150"));
            Assert.Equal(new[] { C500Old, C500New }, Kits());

            TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/FX-EN_Modules.dmk");
            var again = Json(TestHost.Run($"AddNewRevisionsFromFile FilePath={kits}/FX-EN_Modules.dmk"));
            // Adding the bundle twice still answers its two devices, and the catalogue holds 4
            // items: 2 C500 kits plus 2 bundle kits.
            Assert.Equal(new[] { "FX-EN200 6.001", "FX-EN300 12.001" }, Devices((string)again["detail"]));
            Assert.Equal(4, Kits().Count);
        }

        [Fact]
        public void ExactSearchNeedsTheCatalogAndAZeroPartMakesItAWildcard()
        {
            StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            // When an identity is given, the whole catalog must match (case aside) and so must the
            // identity. A product code of 0 drops that part, so FX-C8 then finds both catalogs of
            // product 14.
            Assert.Equal(new[] { "FX-C8SP 34.011" }, Devices(TestHost.Run("Search Catalog=fx-c8sp Vendor=1 ProductType=14 ProductCode=171")));
            Assert.Empty(Devices(TestHost.Run("Search Catalog=FX-C8 Vendor=1 ProductType=14 ProductCode=171")));
            Assert.Empty(Devices(TestHost.Run("Search Catalog=FX-C8SP Vendor=1 ProductType=14 ProductCode=211")));
            Assert.Equal(new[] { "FX-C810S 34.011", "FX-C8SP 34.011" }, Devices(TestHost.Run("Search Catalog=FX-C8 Vendor=1 ProductType=14 ProductCode=0")));
        }

        [Fact]
        public void ChangedDownloadManagerFolderIsKeptAsAKitLocation()
        {
            // Two registry paths: the key whose Path value gives the download folder, and the
            // settings key.
            const string nos = @"Software\NOS\{FFAD8DA9-ED41-494d-AC8E-63D861D0A733}", settings = @"Software\ControlFLASH\Settings";
            TestHost.Start();
            // Value name 0 is already taken, so a kept folder must go under the next free name.
            Monitored().SetValue("0", "/data/taken");
            Registry.CurrentUser.CreateSubKey(nos).SetValue("Path", @"/dl/one\");
            // The first path is listed without its trailing backslash, and nothing is kept yet.
            Assert.Contains("/dl/one", JsonConvert.DeserializeObject<string[]>((string)Json(TestHost.Run("GetFwKitStaticLocations"))["detail"]));
            Assert.Null(Monitored().GetValue("1"));

            Registry.CurrentUser.CreateSubKey(nos).SetValue("Path", "/dl/two");
            TestHost.Run("GetFwKitStaticLocations");
            // Once the path changes, the previous folder is kept as monitored value 1 and the new
            // path is saved as LastDownloadManagerPath.
            Assert.Equal("/dl/one", Monitored().GetValue("1"));
            Assert.Equal("/dl/two", Registry.CurrentUser.OpenSubKey(settings).GetValue("LastDownloadManagerPath"));
        }

        [Fact]
        public void KitsStoredByAnOlderDataVersionAreAllReloaded()
        {
            StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            // Marking one kit with the older data version 1.3 makes the change check true. The
            // next load then reloads all five kits, each under a name ending in * and stamped 1.4.
            TestHost.Run($"set FirmWares.[{C810}].FwDataVersion 1.3");
            Assert.Equal("{\"result\":true,\"detail\":null}", TestHost.Run("DetectRevisionsChanges"));
            Assert.Equal("{\"result\":true,\"detail\":\"Revisions Load from disk: 5\"}", TestHost.Run("LoadAllRevisionsOnDisk"));
            Assert.All(Kits(), kit => Assert.EndsWith("*", kit));
            Assert.Equal(5, Kits().Count(kit => TestHost.Run($"get FirmWares.[{kit}].FwDataVersion") == "1.4"));
        }

        [Fact]
        public void DeletingAKitWhoseFileIsAlreadyGoneStillRemovesIt()
        {
            var kits = StartWithFuds();
            TestHost.Run("LoadAllRevisionsOnDisk");
            File.Delete($"{kits}/1/14/211/{C810}");
            // Both delete forms succeed even though the file, or its whole folder, is already
            // gone, and the items are still removed.
            Assert.Equal("True", TestHost.Run($"@FirmWares.[{C810}] DeleteOnDisk"));
            Directory.Delete($"{kits}/1/14/150", true);
            Assert.Equal("{}", TestHost.Run($"DeleteFirmwaresOnDisk FirmwareFqns={Fqns(C500Old)}"));
            Assert.Equal(new[] { C500New, "FX-EN200_6.001.nvs", "FX-EN300_12.001.nvs" }, Kits());
        }
    }
}
