// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), built in place of
// Mono's when not building on Windows. Like Windows' registry it is one store that every process
// shares, under the folder that the setting REGISTRY_ROOT names: a key is a folder, its path
// lower-cased with "\" as "/", and a string value is a file named after the value in lower case,
// holding its text. Every call reads the store afresh, and a value is written to a new file that
// is then renamed into place, so a reader never sees half of it.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey("HKEY_LOCAL_MACHINE");

        /// <summary>
        /// Returns null when the key is missing, and defaultValue when the key has no such value.
        /// </summary>
        public static object GetValue(string keyName, string valueName, object defaultValue)
        {
            return new RegistryKey(keyName).GetValue(valueName, defaultValue);
        }
    }

    public sealed class RegistryKey
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int rename(string oldpath, string newpath);

        private readonly string m_name;

        internal RegistryKey(string p_name)
        {
            m_name = p_name;
        }

        private string my_folder()
        {
            return Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT"), m_name.ToLowerInvariant().Replace('\\', '/'));
        }

        private string my_value_file(string p_valueName)
        {
            return Path.Combine(my_folder(), p_valueName.ToLowerInvariant());
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            RegistryKey key = new RegistryKey(m_name + "\\" + subkey);
            Directory.CreateDirectory(key.my_folder());
            return key;
        }

        public void DeleteSubKeyTree(string subkey)
        {
            Directory.Delete(new RegistryKey(m_name + "\\" + subkey).my_folder(), true);
        }

        public object GetValue(string name, object defaultValue)
        {
            try
            {
                return File.ReadAllText(my_value_file(name));
            }
            catch (IOException)
            {
                // The value is missing, or its whole key is.
                if (Directory.Exists(my_folder()))
                    return defaultValue;
                return null;
            }
        }

        public void SetValue(string name, object value)
        {
            string str_file = my_value_file(name);
            string str_new_file = str_file + "." + Guid.NewGuid().ToString("N") + ".new";
            File.WriteAllText(str_new_file, value.ToString());
            if (rename(str_new_file, str_file) != 0)
            {
                File.Delete(str_new_file);
                throw new IOException("rename failed: " + Marshal.GetLastWin32Error());
            }
        }

        public void Close()
        {
        }
    }
}
