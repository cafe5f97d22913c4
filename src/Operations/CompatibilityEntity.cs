using Newtonsoft.Json;
using System.Collections.Generic;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    /// <summary>
    /// Compatibility Calculation Result Entity
    /// </summary>
    [JsonObject]
    public struct CompatibilityEntity
    {
        [JsonProperty("deviceKey")]
        public string DeviceKey;        //tree+root node physical FQN

        [JsonProperty("currentVersionId")]
        public int CurrentVersionId;    //0 means None (because of no firmware files) or not incremental upgradeable (because no firmware file that is neither forced-downgradeable nor upgradeable)

        [JsonProperty("locked")]
        public bool Locked;             //The device is located between Forced Upgrade and Upgrade

        [JsonProperty("selectableVersionIds")]
        public List<int> SelectableVersionIds;   //sorted and incremental // the '{ DD }' key value pairs is "VersionId":"Installation Rule" // like NVSScript.VersionInfo
                                            //Descending: no exclamation symbol(Upgrade) < with exclamation symbol(Force Upgrade)   //when versions are the same, Force Upgrade superior to Upgrade
    }


    public struct CompatibilityChoice
    {
        public string DeviceKey;    //Root part, tree root (aggregate root) part
        public int VersionId;       //VersionId       
        public CompatibilityStatus Status;
        /// <summary>
        /// This maps each non-compatible status to the version ids that have it.
        /// </summary>
        public Dictionary<CompatibilityStatus, List<int>> VersionIdsWithCompatibilityIssues;    //Multilayer incompatibility 
    }

    public struct CompatibilityInfo
    {
        public int VersionId;
        public CompatibilityStatus Status;
    }

    public struct CompatibilityInfoEx
    {
        public string DeviceKey;
        public CompatibilityInfo Info;
    }

    public enum CompatibilityStatus
    {
        Compatible = 0,         //suitable (compatible)
        Incompatible = 1,       //Incompatibility Selection
        MaybeCompatible = 2     //Fuzzy match items
    }

    public enum CompatibilityChoiceType
    {
        Current = 0,         //According to the Aggregate Root (hardware device) VersionId selection information
        /// <summary>
        /// Only Current is used. Latest and Closest are defined but not in use.
        /// </summary>
        Latest = 1,          //According to the latest VersionId selection  //Currently not in use     
        Closest = 2          //According to the closest VersionId selection //Currently not in use        
    }

}
