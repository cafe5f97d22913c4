namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class FlashHelper
    {
        /// <summary>
        /// How concurrent single reset works; stored by name in the ConcurrentSingleResetOption
        /// setting.
        /// </summary>
        public enum ConcurrentSingleResetOption
        {
            RUNMODE
        }

        /// <summary>
        /// A device supports concurrent reset when its firmware kit gives a minimum revision and
        /// the version is at least that revision. The identity values are not needed for this.
        /// </summary>
        public static bool CheckConcurrentReset(uint vendor, uint productType, uint productCode, string version,
            string minConcurrentFlashRevision)
        {
            return !string.IsNullOrWhiteSpace(minConcurrentFlashRevision) &&
                   StringHelper.CompareVersion(version, minConcurrentFlashRevision) >= 0;
        }
    }
}
