/*
 * Lists the two running modes: Standard as 0, Engineering as 1.
 */
namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus
{
    public enum RunningMode
    {
        Standard = 0,
        Engineering = 1
    }
}
