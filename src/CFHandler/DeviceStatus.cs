/*
 * Holds a device FQN with two flags; Newtonsoft.Json maps each field to the camel-case name given.
 */
using Newtonsoft.Json;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    [JsonObject]
    public struct DeviceStatus
    {
        [JsonProperty("deviceFqn")] 
        public string DeviceFqn;
        [JsonProperty("remoteRunStatus")] 
        public bool RemoteRunStatus;
        [JsonProperty("safetyLockStatus")] 
        public bool SafetyLockStatus;
    }
}
