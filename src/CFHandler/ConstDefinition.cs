/*
 * Declares two status enums: a three-step reset-wait state and a flash outcome.
 */
namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    public enum WaitingResetSignalStatus
    {
        Running,
        Waiting,
        ReRunning
    }

    public enum FlashStatus
    {
        Canceled,
        Succeeded,
        Failed
    }
}
