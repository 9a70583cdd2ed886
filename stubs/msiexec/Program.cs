// Stand-in for Windows Installer (msiexec.exe), which stubs/bin/msiexec.exe runs under mono.
// A package is a text file with the run bit whose first line is "#!/usr/bin/env msiexec.exe", so
// that running it runs this. Each line after it is NAME=VALUE: ProductCode, ProductName and
// INSTALLDIR, then File= (a file to install) and HKLM\KEY\VALUE= (a registry value), which repeat.
//   msiexec.exe PACKAGE /qn /norestart              installs the package
//   msiexec.exe /qn /norestart /uninstall {CODE}    removes the product that a package installed
// Nothing in it names a product: everything comes from the package.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace msiexec
{
    class Program
    {
        const string UNINSTALL_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        static void Main(string[] args)
        {
            int i_uninstall = Array.IndexOf(args, "/uninstall");
            if (i_uninstall >= 0)
                my_uninstall(args[i_uninstall + 1]);
            else
                my_install(args[0]);
        }

        /// <summary>
        /// Files come before registry values, as in Windows Installer's own sequence. A copy of the
        /// package is kept with the product, so that it can be removed once its file is gone.
        /// </summary>
        static void my_install(string p_package)
        {
            string str_text = File.ReadAllText(p_package);
            Package package = new Package(str_text);

            Directory.CreateDirectory(package.InstallDir);
            foreach (string str_file in package.Files)
            {
                File.Copy(str_file, Path.Combine(package.InstallDir, Path.GetFileName(str_file)), true);
            }
            foreach (string[] reg_value in package.Values)
            {
                Registry.LocalMachine.CreateSubKey(reg_value[0]).SetValue(reg_value[1], reg_value[2]);
            }

            RegistryKey rk1 = Registry.LocalMachine.CreateSubKey(UNINSTALL_KEY + package.ProductCode);
            rk1.SetValue("Package", str_text);
            rk1.SetValue("DisplayName", package.ProductName);
            rk1.Close();
        }

        /// <summary>
        /// Deletes every key that the package wrote, whole, then the product's Uninstall key, then
        /// the installed files.
        /// </summary>
        static void my_uninstall(string p_product_code)
        {
            string keypath1 = @"HKEY_LOCAL_MACHINE\" + UNINSTALL_KEY + p_product_code;
            Package package = new Package((string)Registry.GetValue(keypath1, "Package", null));
            List<string> deleted_keys = new List<string>();

            foreach (string[] reg_value in package.Values)
            {
                if (!deleted_keys.Contains(reg_value[0].ToLowerInvariant()))
                {
                    deleted_keys.Add(reg_value[0].ToLowerInvariant());
                    Registry.LocalMachine.DeleteSubKeyTree(reg_value[0]);
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL_KEY + p_product_code);
            foreach (string str_file in package.Files)
            {
                File.Delete(Path.Combine(package.InstallDir, Path.GetFileName(str_file)));
            }
        }
    }

    class Package
    {
        public string ProductCode = "";
        public string ProductName = "";
        public string InstallDir = "";
        public List<string> Files = new List<string>();
        // Each holds the key below HKLM, the value's name and its text.
        public List<string[]> Values = new List<string[]>();

        public Package(string p_text)
        {
            foreach (string str_line in p_text.Split('\n'))
            {
                int i = str_line.IndexOf('=');
                if (str_line.StartsWith("#!") || i < 0)
                    continue;

                string str_name = str_line.Substring(0, i);
                string str_value = str_line.Substring(i + 1).TrimEnd('\r');
                if (str_name == "ProductCode")
                    ProductCode = str_value;
                else if (str_name == "ProductName")
                    ProductName = str_value;
                else if (str_name == "INSTALLDIR")
                    InstallDir = str_value;
                else if (str_name == "File")
                    Files.Add(str_value);
                else if (str_name.StartsWith(@"HKLM\"))
                {
                    int j = str_name.LastIndexOf('\\');
                    Values.Add(new string[] { str_name.Substring(5, j - 5), str_name.Substring(j + 1), str_value });
                }
            }
        }
    }
}
