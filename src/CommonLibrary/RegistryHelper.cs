using Microsoft.Win32;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    /// <summary>
    /// The log switch and the engineering mode are DWORD values (1 on, 0 off) of the product's
    /// own key; a missing key or value means off.
    /// </summary>
    public static class RegistryHelper
    {
        private const string SettingsKey = @"HKEY_CURRENT_USER\Software\Fenlevio\ControlFLASH Plus\Settings";
        private const string EnableLogValueName = "EnableLog";
        private const string EngineeringModeValueName = "EngineeringMode";

        private const string FileSystemKey = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem";
        private const string DisableLastAccessValueName = "NtfsDisableLastAccessUpdate";

        public static bool IsLogEnabled()
        {
            return IsOn(Registry.GetValue(SettingsKey, EnableLogValueName, null));
        }

        public static bool IsEngineeringMode()
        {
            return IsOn(Registry.GetValue(SettingsKey, EngineeringModeValueName, null));
        }

        public static void SetLogSwitch(bool onOff)
        {
            Registry.SetValue(SettingsKey, EnableLogValueName, onOff ? 1 : 0, RegistryValueKind.DWord);
        }

        /// <summary>
        /// True when the OS does not record last access times. Newer Windows versions set the
        /// high bit for a system-managed value, so only the lowest bit is read.
        /// </summary>
        public static bool IsLastAccessUpdateDisabled()
        {
            return Registry.GetValue(FileSystemKey, DisableLastAccessValueName, null) is int value && (value & 1) != 0;
        }

        private static bool IsOn(object value)
        {
            var text = value?.ToString();
            return text == "1" || (bool.TryParse(text, out var on) && on);
        }
    }
}
