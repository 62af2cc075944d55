using Microsoft.Win32;

namespace Common
{
    public static class RegistryUtilities
    {
        /// <summary>
        /// Opens a key under HKLM in the 32-bit view; null when it is absent.
        /// </summary>
        public static RegistryKey GetKeyLocalMachine32(string subKey, bool writable)
        {
            RegistryKey GlobalHklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            return GlobalHklm.OpenSubKey(subKey, writable);
        }

        /// <summary>
        /// The value as a string; "" when the key or the value is absent.
        /// </summary>
        public static string RegistryReadString(RegistryKey key, string name)
        {
            object value = key?.GetValue(name);
            return value == null ? "" : value.ToString();
        }

        public static void SetRegistryValue(RegistryKey key, string name, object value)
        {
            key.SetValue(name, value);
        }

        public static void DeleteRegistryValue(RegistryKey key, string name)
        {
            key.DeleteValue(name, false);
        }
    }
}
