/*
 * Represents one revision built either from a local script item, whose properties supply the
 * version text, numbers, file path and flags, or from a catalogue version record, whose name is
 * parsed into major and minor numbers. AddPcdcInfo then merges catalogue data into an existing
 * revision: series, life cycle, and deduplicated PSA links, release-note links and download IDs.
 * Common compares the identifying fields of two revisions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TELVEVIO.CFPlus.CommonLibrary;
using TELVEVIO.InfoPlatform.Core;
using static TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes.ProductsResponse;
using static TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes.VersionsResponse;
using Version = TELVEVIO.InfoPlatform.PlugIn.PCDC.DataTypes.VersionsResponse.Version;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    [DebuggerDisplay("{Major}.{Minor}.{SubMinor}")]
    class Revision
    {
        public string Version;

        public int VersionId;

        public int Major;
        public int Minor;
        public uint SubMinor;

        public string Fqn;

        public bool OnDisk;

        public string Filepath;

        public List<string> ReleaseNotes = new List<string>();

        public string Series;

        public string LifeCycle;
        private const string LifeCyclePrefix = "Active - ";

        public bool HasSingleReset;
        public uint MaxPowerUpSeconds;
        public string AboutInfo;
        public bool HasRelativeDevice;

        public string MinConcurrentFlashRevision;

        public List<string> Psa = new List<string>();

        public List<string> SRIDs = new List<string>();
        /// <summary>
        /// Only download options whose type matches one of these texts, ignoring case, contribute
        /// their IDs to SRIDs.
        /// </summary>
        private readonly List<string> _firmwareTypes = new List<string> { "Firmware", "Firmware **Export from USA Restricted**" };

        public Revision()
        {

        }

        /// <summary>
        /// Numeric properties are converted through Device helpers. Missing text properties give
        /// null, since each lookup uses null-conditional access.
        /// </summary>
        public Revision(IItem nvsScript)
        {
            OnDisk = true;
            Fqn = nvsScript.PhysicalFqn;
            Version = nvsScript.Properties["Version"]?.Value?.ToString();
            Major = Device.ObjectToInt(nvsScript.Properties["MajorRevision"]?.Value);
            Minor = Device.ObjectToInt(nvsScript.Properties["MinorRevision"]?.Value);
            SubMinor = Device.ObjectToUInt(nvsScript.Properties["SubMinorRevision"]?.Value);
            Filepath = nvsScript.Properties["FilePath"]?.Value?.ToString();
            // True only when the property text equals "true" ignoring case, so a missing value or
            // "yes" gives false.
            HasSingleReset = string.Compare(nvsScript.Properties["HasSingleReset"]?.Value?.ToString(), "true", StringComparison.OrdinalIgnoreCase) == 0;
            MaxPowerUpSeconds = Device.ObjectToUInt(nvsScript.Properties["MaxPowerUpSeconds"]?.Value);
            AboutInfo = nvsScript.Properties["AboutInfo"]?.Value?.ToString();
            // Set when any child item has the relative NVS type.
            HasRelativeDevice = nvsScript.EnumerateItems().Any(item => item.ItemType.Equals(PackageCreator.RelativeNvsType));
            MinConcurrentFlashRevision = nvsScript.Properties["MinConcurrentFlashRevision"]?.Value?.ToString();

            // The local release-notes path is added only when non-empty, and it stays first in the
            // list because AddPcdcInfo appends catalogue URLs after it.
            if (!string.IsNullOrEmpty(nvsScript.Properties["ReleaseNotesFilePath"]?.Value?.ToString()))
            {
                ReleaseNotes.Add(nvsScript.Properties["ReleaseNotesFilePath"].Value.ToString());
            }
        }

        /// <summary>
        /// Catalogue revisions have no disk data, so Fqn and Filepath stay null and SubMinor stays
        /// 0.
        /// </summary>
        public Revision(Version version)
        {
            Version = version.Name;
            VersionId = version.VersionId;
            Series = version.Series;
            OnDisk = false;

            ParseVersion();
        }

        public Revision(Product.ProductSeries.Version version)
        {
            Version = version.Name;
            VersionId = version.VersionId;
            OnDisk = false;

            ParseVersion();
        }

        /// <summary>
        /// Each URL or ID is added once, in the order received, skipping null or empty ones, so
        /// repeated calls do not duplicate entries. For a revision read from disk, the catalogue
        /// name replaces the local Version text only when requireLocalData is false. Major and
        /// Minor are not reparsed then.
        /// </summary>
        internal void AddPcdcInfo(Version version, bool requireLocalData = true)
        {
            VersionId = version.VersionId;
            Series = version.Series;
            // The active prefix is cut off, so "Active - Mature" becomes "Mature"; any other status
            // is kept as it is.
            LifeCycle = version.Status != null && version.Status.StartsWith(LifeCyclePrefix) ? version.Status.Remove(0, LifeCyclePrefix.Length) : version.Status;
            if (OnDisk && !requireLocalData)
            {
                Version = version.Name;
            }

            foreach (var psa in version.PsaInfo)
            {
                if (!string.IsNullOrEmpty(psa.Url) && !Psa.Contains(psa.Url))
                {
                    Psa.Add(psa.Url);
                }
            }

            foreach (var releaseNote in version.ReleaseNotes)
            {
                if (!string.IsNullOrEmpty(releaseNote.Url) && !ReleaseNotes.Contains(releaseNote.Url))
                {
                    ReleaseNotes.Add(releaseNote.Url);
                }
            }

            foreach (var downloadOption in version.DownloadOptions)
            {
                // For example, an option of type "FIRMWARE" with ID "X1" is kept, while a
                // "Documentation" option is skipped.
                if (!string.IsNullOrEmpty(downloadOption.SdrsId) &&
                    _firmwareTypes.Contains(downloadOption.Type, StringComparer.OrdinalIgnoreCase) && 
                    !SRIDs.Contains(downloadOption.SdrsId))
                {
                    SRIDs.Add(downloadOption.SdrsId);
                }
            }
        }

        /// <summary>
        /// A null or empty version gives 0.0. Otherwise StringHelper fills Major and Minor from the
        /// text. SubMinor is never touched here.
        /// </summary>
        private void ParseVersion()
        {
            if (string.IsNullOrEmpty(Version))
            {
                Major = 0;
                Minor = 0;
                return;
            }

            StringHelper.GetDigitalVersion(Version, out Major, out Minor);
        }

        /// <summary>
        /// Returns true only when version text, version ID, Fqn, OnDisk and Filepath all match.
        /// Numbers, lists and PCDC fields are not compared, so a disk revision never matches a
        /// catalogue one because OnDisk differs.
        /// </summary>
        public bool Common(Revision obj)
        {
            if (Version != obj.Version)
            {
                return false;
            }

            if (VersionId != obj.VersionId)
            {
                return false;
            }

            if (Fqn != obj.Fqn)
            {
                return false;
            }

            if (OnDisk != obj.OnDisk)
            {
                return false;
            }

            if (Filepath != obj.Filepath)
            {
                return false;
            }

            return true;
        }
    }

    class EngineeringModeRevision : Revision
    {
        /// <summary>
        /// Holds the flag passed in at construction. Everything else comes from the script-based
        /// base constructor.
        /// </summary>
        public bool Compatibility;

        public EngineeringModeRevision(IItem nvsScript, bool compatibility) : base(nvsScript)
        {
            Compatibility = compatibility;
        }
    }
}
