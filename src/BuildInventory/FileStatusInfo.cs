/*
 * Tracks one firmware file through a load: its path, its FUDS flag, its Init/Loading/Loaded state
 * and the scripts found in it.
 */
using System.Collections.Generic;
using TELVEVIO.CFPlus.ActiveXWrapper;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.BuildInventory
{
    public enum Status
    {
        Init,
        Loading,
        Loaded
    };
    public class FileStatusInfo
    {
        public bool IsInFudsFolder;
        public Status LoadStatus;
        public string FilePath;
        public readonly List<NVSScript> RelatedScripts = new List<NVSScript>();
        public FileStatusInfo()
        {
            LoadStatus = Status.Init;
        }
        /// <summary>
        /// Checks and moves Init to Loading under a lock on this instance, so two workers calling
        /// at once cannot both get true.
        /// </summary>
        public bool IsUnProcessed()
        {
            lock (this)
            {
                if (LoadStatus == Status.Init)
                {
                    LoadStatus = Status.Loading;
                    return true;
                }
            }

            return false;
        }
    }
}
