using Microsoft.Win32;

namespace WoWCalendarSync
{
    public static class RegistryHelpers
    {
        /// <summary>
        /// Reads value name of key under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static object GetRegistryValue(string key, string name)
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return subKey.GetValue(name);
            }
        }
    }
}
