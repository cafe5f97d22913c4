using System;
using System.Collections.Generic;
using System.Linq;
using TELVEVIO.CFPlus.ActiveXWrapper;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.BuildInventory;
using TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    /// <summary>
    /// Reading one kit file and the engineering mode lookups. Both run on an STA thread while the
    /// caller holds FirmwaresReaderWriterLock, so neither takes that lock.
    /// </summary>
    public partial class FetchRevisions
    {
        /// <summary>
        /// Kit file path -> identity value -> the two parts of the source item's FQN.
        /// </summary>
        internal static readonly Dictionary<string, Dictionary<string, string[]>> RevisionsPath =
            new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stores the kits of one .nvs or .dmk file. Without a device, _info is the FQN of the
        /// newest kit from that file; with a device key the kits keep it as their ReferenceKey and
        /// _info is the kit chosen for the device.
        /// </summary>
        private void ReadNvsFromFile(string filePath, string deviceFqn, string deviceKey)
        {
            CCFActiveXWrapper api = null;
            try
            {
                api = GetCFActiveXWrapper();
                var scripts = LoadFirmwareTask.CreateScriptFromFile(api, filePath, false);
                if (scripts.Count == 0)
                {
                    _result = false;
                    _info = api.ErrorMessage;
                    return;
                }

                var kits = new List<IItem>();
                Persistence.ExecuteInTransaction(() =>
                {
                    foreach (var script in scripts)
                    {
                        var kit = LoadNvs(script);
                        if (kit == null) continue;
                        if (!string.IsNullOrEmpty(deviceKey))
                        {
                            kit[PackageContent.ReferenceKeyPropName] = deviceKey;
                        }
                        kits.Add(kit);
                    }
                });

                _count = scripts.Count;
                _result = true;
                _info = string.IsNullOrEmpty(deviceKey)
                    ? GetLatestFirmwareFqnFromFile(FileHelper.GetFullPath(filePath))
                    : SelectRevisionForDevice(kits, deviceFqn);
            }
            catch (Exception e)
            {
                _result = false;
                LogHelper.OutputLog($"Reading firmware file '{filePath}' failed", LogEventLevel.Error, e);
            }
            finally
            {
                api?.destroyInstance();
            }
        }

        private void SearchNvsForEngineeringMode(string deviceKey, string deviceFqn, ref string selectedFwInfo)
        {
            var kits = Item.GetInstance("FirmWares")?.EnumerateItems()
                .Where(kit => ((IPhysicalFqn)kit.ItemType).PhysicalFqn == PackageContent.NvsTypeFqn &&
                              kit.Properties[PackageContent.ReferenceKeyPropName]?.Value?.ToString() == deviceKey);
            selectedFwInfo = kits == null ? string.Empty : SelectRevisionForDevice(kits, deviceFqn);
        }

        /// <summary>
        /// The first kit compatible with the device wins; without one, the first kit is returned
        /// with Compatibility false. Empty when there is no kit.
        /// </summary>
        private static string SelectRevisionForDevice(IEnumerable<IItem> kits, string deviceFqn)
        {
            var deviceKey = ElectronicKey.CreateFromNode(Item.GetInstance(deviceFqn));
            EngineeringModeRevision selected = null;
            foreach (var kit in kits)
            {
                var identities = kit.EnumerateItems()
                    .Where(iden => ((IPhysicalFqn)iden.ItemType).PhysicalFqn == PackageContent.NvsIdentityTypeFqn)
                    .Select(ElectronicKey.CreateFromIdentity).ToList();
                if (!ushort.TryParse(kit.Properties["ValidateMask"]?.Value?.ToString(), out var mask))
                {
                    mask = Consts.FwKit.ProductValidateMask;
                }

                var compatible = CFConnector.Instance.VerifyNvsCompatibility(deviceKey, identities, mask);
                if (selected == null || (compatible && !selected.Compatibility))
                {
                    selected = new EngineeringModeRevision(kit, compatible);
                }
            }

            return selected == null ? string.Empty : WebHelper.ToJson(selected);
        }
    }
}
