using Newtonsoft.Json;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.Operations
{
    [JsonObject]
    public struct DeviceLifecycleEntity
    {       
        [JsonProperty("deviceFqn")]
        public string DeviceFqn;            //First-level path (logical FQN/physical FQN) 

        [JsonProperty("lifecycle")]
        public string Lifecycle;            //end of life status:"None"/"Enhanced Service Ending"/"Base Service Ending"/"End of Life" (under netwotk mode, possible to have the inaccurate parameter)        
    }
}
