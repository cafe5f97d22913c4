/*
 * Integration tests that start the plug-in through TestHost, drive it with text commands, and
 * check its items, settings, saved data files and registry values. TestHost.Start deletes the data
 * files and resets the registry keys first, so each test begins from the same clean state. The
 * last test runs the example host as a separate mono process fed commands on standard input, so
 * saving on exit and the next start can be seen across processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Plugin;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Child item names are built by appending to this name, as with ".FwKitLocations.mykits".
        /// </summary>
        private const string PlugInFqn = "System.Applications.ControlFLASH Plus";

        [Fact]
        public void LoadCreatesPlugInItemFoldersSettingsAndVendors()
        {
            // TestHost writes EngineeringMode = 1 to the product key before the plug-in starts,
            // and the item is expected to report it as "True".
            TestHost.Start(engineeringMode: true);
            var plugIn = Item.GetInstance(PlugInFqn);
            Assert.Equal("True", plugIn["EngineeringMode"].ToString());
            Assert.Equal("False", plugIn["LocalFWDBExist"].ToString());
            Assert.False(string.IsNullOrEmpty(plugIn["Version"].ToString()));
            Assert.NotNull(Item.GetInstance("MyEnterprise.Templates"));
            // These are defaults, expected because Start deleted cfplus.ipj and the other data
            // files.
            Assert.Equal("10", TestHost.Run("get MyEnterprise.Configuration.NetworkLatency"));
            Assert.Equal("RUNMODE", TestHost.Run("get MyEnterprise.Configuration.ConcurrentSingleResetOption"));
            Assert.Equal("Fenlevio", TestHost.Run("get Vendors.1"));
            // No driver folder is registered, so no driver is listed.
            Assert.Null(Item.GetInstance(PlugInFqn + ".InstalledDrivers.AB_CIP"));
        }

        [Fact]
        public void SaveDataAndLoadDataRoundTripAndIntSettingsBelowOneAreReset()
        {
            TestHost.Start();
            TestHost.Run("set MyEnterprise.Configuration.NetworkLatency 0");
            TestHost.Run("set MyEnterprise.Configuration.BrowsingFromPath Line1");
            TestHost.Run("SaveData");
            Assert.True(File.Exists("cfplus.ipj"));

            // A fresh host loads the saved data; the latency of 0 is put back to its default.
            Example.Program.Start();
            Assert.Equal("Line1", TestHost.Run("get MyEnterprise.Configuration.BrowsingFromPath"));
            Assert.Equal("10", TestHost.Run("get MyEnterprise.Configuration.NetworkLatency"));

            TestHost.Run("set MyEnterprise.Configuration.BrowsingFromPath other");
            // LoadData rereads the saved file, so the in-memory "other" is replaced by "Line1".
            TestHost.Run("LoadData");
            Assert.Equal("Line1", TestHost.Run("get MyEnterprise.Configuration.BrowsingFromPath"));
        }

        [Fact]
        public void SystemStartTurnsRegisteredKitLocationsIntoItems()
        {
            TestHost.Start();
            var folder = TestHost.CopyKits();
            // Start deleted Software\ControlFLASH, so this is the only monitored folder, and its
            // value name becomes the last part of the item name.
            Registry.CurrentUser.CreateSubKey(@"Software\ControlFLASH\Monitored Folders").SetValue("mykits", folder);
            SystemLoader.RaiseSystemStarted();
            var fqn = PlugInFqn + ".FwKitLocations.mykits";
            // The item is polled up to 100 times at 50 ms intervals, about 5 seconds, and the
            // assertion runs even if it never appears.
            for (var i = 0; i < 100 && Item.GetInstance(fqn) == null; i++) { Thread.Sleep(50); }
            // The name contains a space ("ControlFLASH Plus"), so it is quoted in the command.
            Assert.Equal(folder, TestHost.Run($"get \"{fqn}\""));
        }

        [Fact]
        public void ExampleSavesOnDisposeAndTheNextStartFindsTheData()
        {
            var folder = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The test expects this file to be gone after the run.
            File.WriteAllText(Path.Combine(folder, "cfplus.icp"), "{}");
            // Mono caches a registry key in this process while a handle to it is open; deleting the
            // key drops that copy, so the value the example's own process writes is read back.
            Registry.CurrentUser.DeleteSubKeyTree(TestHost.ProductKey, false);

            var output = RunExample(folder, "set MyEnterprise.Configuration.BrowsingFromPath Line1\nset MyEnterprise.Configuration.EnableLog true\n");
            Assert.Contains("ok", output);
            Assert.True(File.Exists(Path.Combine(folder, "cfplus.ipj")));
            Assert.False(File.Exists(Path.Combine(folder, "cfplus.icp")));

            using (var key = Registry.CurrentUser.OpenSubKey(TestHost.ProductKey))
            {
                // The value is expected as the integer 1; if the key is missing, key?. yields null
                // and the assertion fails.
                Assert.Equal(1, key?.GetValue("EnableLog"));
            }

            // SaveData then LoadData gives what was saved, not what the last exit left.
            output = RunExample(folder, "get MyEnterprise.Configuration.BrowsingFromPath\nset MyEnterprise.Configuration.BrowsingFromPath Line2\nSaveData\n" +
                "set MyEnterprise.Configuration.BrowsingFromPath other\nLoadData\nget MyEnterprise.Configuration.BrowsingFromPath\nset MyEnterprise.Configuration.EnableLog false\n");
            // The first get prints "Line1", which the first run saved on exit; the last command
            // sets EnableLog back to false.
            Assert.StartsWith("Line1", output);
            Assert.Contains("Line2", output);
        }

        private static string RunExample(string folder, string input)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.exe")}\"")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(start))
            {
                // The input is written and stdin is closed before reading, so the host sees end of
                // input and exits.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Stdout is read to the end before WaitForExit, so a full output pipe cannot block
                // the child process.
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                return output;
            }
        }
    }
}
