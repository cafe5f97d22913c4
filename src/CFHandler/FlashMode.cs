using System;

namespace TELVEVIO.InfoPlatform.PlugIn.CFPlus.CFHandler
{
    /// <summary>
    /// The values are bit flags that can be combined. FLASHW_ALL equals caption plus tray, and
    /// TIMERNOFG is 0x8 together with TIMER's 0x4.
    /// </summary>
    [Flags]
    public enum FlashMode : int
    {
        FLASHW_STOP = 0, //Stop flashing. The system restores the window to its original state.
        ASHW_CAPTION = 0x00000001, //Flash the window caption.
        FLASHW_TRAY = 0x00000002, //Flash the taskbar button.
        FLASHW_ALL = 0x00000003, //Flash both the window caption and taskbar button.
        FLASHW_TIMER = 0x00000004, //Flash continuously, until the FLASHW_STOP flag is set.
        FLASHW_TIMERNOFG = 0x0000000C //Flash continuously until the window comes to the foreground. 
    }
}
