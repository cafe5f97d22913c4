/*
 * Finds the folder of a COM server registered under HKEY_CLASSES_ROOT, then checks it for each
 * listed driver DLL. For every DLL present, it publishes the file's product version as a string
 * item under an "InstalledDrivers" folder below the plug-in item. If that item already exists,
 * only its value is updated.
 */
using System;
using System.Diagnostics;
using System.IO;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.Core.Collections;
using TELVEVIO.InfoPlatform.Core.Namespace;
using TELVEVIO.InfoPlatform.Core.Security;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
	static class InstalledDrivers
	{
		private static readonly string CfActivexRegKey = @"CLSID\{86EB6E5E-89B2-11D4-B175-005004B56933}\InprocServer32";
		/// <summary>
		/// Each name is looked up as "&lt;name&gt;.dll" in the server's folder.
		/// </summary>
		private static readonly System.Collections.Generic.List<string> Drivers = new System.Collections.Generic.List<string>
		{
			"AB_CIP"
		};

		static string GetInstalledDriversFolderPath()
		{
			Microsoft.Win32.RegistryKey keyAx = null;
			var path = string.Empty;
			try
			{
				keyAx = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(CfActivexRegKey);
				// An empty name reads the key's default value, the server DLL path.
				path = keyAx?.GetValue("")?.ToString();
			}
			catch (Exception ex)
			{
				LogHelper.OutputLog("Cannot read data from Active X reg key", LogEventLevel.Error, ex, true);
			}
			finally
			{
				keyAx?.Close();
			}
			// A missing key, a read failure or an empty value all give an empty string, so the
			// Directory.Exists check in LoadInstalledDrivers stops there.
			return String.IsNullOrEmpty(path) ? string.Empty : Path.GetDirectoryName(path);
		}

		internal static void LoadInstalledDrivers()
		{
			var folderPath = GetInstalledDriversFolderPath();
			if (!Directory.Exists(folderPath))
				return;

			foreach (var driver in Drivers)
			{
				var versionFilePath = $"{folderPath}\\{driver}.dll";
				if (!File.Exists(versionFilePath))
					continue;

				var versionAttribute = FileVersionInfo.GetVersionInfo(versionFilePath);
				var version = versionAttribute.ProductVersion;
				var description = versionAttribute.FileDescription;
				
				var parentFolder = FQN.AppendNamePart(PackageContent.PlugInItemFqn, "InstalledDrivers");
				var driverFqn = FQN.AppendNamePart(parentFolder, driver);
				
				var foundItem = Item.GetInstance(driverFqn);
				if (foundItem != null)
				{
					// The description of an existing item is not refreshed.
					InfoPlatformHelper.SetItemPropertyValue(driverFqn, string.Empty, version);
					continue;
				}

				var namedBag = new NamedValueBag
				{
					{ "Value", version }
				};
				var property = Property.GetProperty(parentFolder);
				// If no property is found for the parent folder, no item is created.
				property?.CreateItem(WellKnownItemTypes.String, driver, driver, description, namedBag, null, null);
			}
		}

	}
}
