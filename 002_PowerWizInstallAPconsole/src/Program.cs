/*
 * Upgrades an application silently from the highest-numbered .msi in the executable's own folder.
 * If the uninstall entry's DisplayName shows the application is not installed, it installs
 * directly. Otherwise it kills the running process and saves the Startup value, and when the MSI
 * number beats the installed AP_Version it uninstalls, waits for the Path value to vanish, then
 * reinstalls. Either way it then polls the registry until Path appears, keeping it in the shared
 * m_reg_path, and waits for the executable there to stop growing. Last, it copies bat.sys in,
 * restores Startup, copies the version from bat.sys into DisplayVersion and relaunches the
 * program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using System.Windows.Forms;

namespace PowerWiz_Install_AP_console
{
    class Program
    {
        /// <summary>
        /// Win32 call that reads one key of an INI-style file, copying its value, or lpDefault when
        /// absent, into lpReturnString, cut to nSize characters.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnString, int nSize, string lpFilename);

        static void Main(string[] args)
        {
            my_setup();
        }

        /// <summary>
        /// Install folder found by My_registry_Wait and read by the later steps; file names are
        /// appended straight to it, so the stored Path must end with a separator.
        /// </summary>
        static string m_reg_path = "";

        private static void my_setup()
        {
            string my_path = System.Windows.Forms.Application.StartupPath;
            string new_msi_filename = "";
            int my_toolbar;
            int my_run_powerwiz = 1;
            string str_get_reg_value = "0";
            string REG_PROGRAM_NAME = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";
            string REG_KEY_PROGRAM_NAME = "DisplayName";
            // GetValue gives null when the key is absent and "-999" when only the value is
            // missing; neither equals the expected name, so both lead to a fresh install.
            string mypg_name = (string)Microsoft.Win32.Registry.GetValue(REG_PROGRAM_NAME, REG_KEY_PROGRAM_NAME, "-999");

            new_msi_filename = my_get_new_msi_filename();

            // Empty when no .msi here has an all-numeric name; then the program does nothing at
            // all.
            if (new_msi_filename.Trim().Length != 0)
            {
                if (mypg_name != "PowerWiz")
                {
                    my_install(new_msi_filename);
                    my_toolbar = 0;
                }
                else
                {
                    my_toolbar = 1;

                    // Records whether an instance was running so the final relaunch only happens
                    // then; the fresh-install branch keeps the initial 1 and always launches.
                    if (My_stopAP_exe()) my_run_powerwiz = 1;
                    else my_run_powerwiz = 0;
                    // Read before the uninstall, which the wait below expects to delete the key,
                    // so the value can be written back after reinstalling.
                    str_get_reg_value = my_GetRegValue();

                    if (My_check_msi_version(new_msi_filename))
                    {
                        My_uninstall();
                        // Polls every 100 ms until Path reads as null; on timeout the reinstall is
                        // skipped, but the steps after it still run.
                        if (My_uninstall_check(100, 100))
                        {
                            Thread.Sleep(1000);
                            my_install(new_msi_filename);
                        }
                    }
                }

                // Cleared so that only what My_registry_Wait finds is used below.
                m_reg_path = "";
                // my_install returns as soon as the installer starts, so this polling is what
                // waits for the install to write Path.
                if (My_registry_Wait(100, 100))
                {
                    if (m_reg_path != null)
                    {
                        // If the executable never appears or keeps growing, the copy, registry
                        // updates and relaunch are all skipped.
                        if (My_FileCopy_Wait(20, 100, m_reg_path + "PowerWiz.exe"))
                        {
                        try
                            {
                                // The copy overwrites any existing bat.sys; if it fails, the
                                // registry updates and the restart below are skipped, and the
                                // error is reported. A Startup value that was missing ("-999")
                                // is not written back.
                                System.IO.File.Copy(my_path + "\\bat.sys", m_reg_path + "bat.sys", true);

                                // Only the upgrade branch saved a Startup value; a fresh install
                                // leaves it as the installer wrote it.
                                if (my_toolbar == 1 && str_get_reg_value != "-999") my_setRegValue(str_get_reg_value);
                                my_update_registry_version_by_bat_file();
                                if (my_run_powerwiz == 1) System.Diagnostics.Process.Start(m_reg_path + "PowerWiz.exe");
      }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine(ex.Message);
                                Environment.ExitCode = 1;
                            }
                        }

                    }
                }
            }

        }

        /// <summary>
        /// Returns true once the file exists and its length has not grown since the last poll, e.g.
        /// lengths absent, 500, 900, 900 give true at the fourth poll.
        /// </summary>
        private static bool My_FileCopy_Wait(int p_preTime, int p_int_timeOut, string str_FilePath)
        {
            int count = 0;
            long fileLength = 0;
            int flag = 0;

            while (flag == 0)
            {
                Thread.Sleep(p_preTime);
                if (System.IO.File.Exists(str_FilePath))
                {
                    FileInfo fInfo = new FileInfo(str_FilePath);
                    // The file counts as ready once its length stops growing between two polls;
                    // an empty file counts as ready at the first poll that finds it.
                    if (fileLength < fInfo.Length)
                        fileLength = fInfo.Length;
                    else
                        flag = 1;
                }

                count++;
                // With 20 ms polls and a limit of 100, this gives up after 101 polls, about 2 s.
                if (count > p_int_timeOut)
                    break;
            }

            if (flag == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true once Path is found, checking the native key first and then the Wow6432Node
        /// copy, and stores it in m_reg_path. The limit is tested before count rises, so a limit of
        /// 100 allows 102 polls, about 10 s at 100 ms each.
        /// </summary>
        private static bool My_registry_Wait(int p_preTime, int p_int_timeOut)
        {
            int count = 0;
            int flag = 0;
            string REG_PROGRAM_NAME = "";
            string REG_KEY_PROGRAM_NAME = "";
            string mypg_name = "";

            while (flag == 0)
            {
                Thread.Sleep(p_preTime);
                REG_PROGRAM_NAME = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
                REG_KEY_PROGRAM_NAME = "Path";
                mypg_name = (string)Microsoft.Win32.Registry.GetValue(REG_PROGRAM_NAME, REG_KEY_PROGRAM_NAME, "-999");
                if (mypg_name == "-999")
                {
                    REG_PROGRAM_NAME = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIVERIA\PowerWiz";
                    REG_KEY_PROGRAM_NAME = "Path";
                    mypg_name = (string)Microsoft.Win32.Registry.GetValue(REG_PROGRAM_NAME, REG_KEY_PROGRAM_NAME, "-999");
                }
                if (mypg_name != "-999" && mypg_name != null)
                {
                    flag = 1;
                    m_reg_path = mypg_name;
                }

                if (count > p_int_timeOut)
                {
                    m_reg_path = "";
                    break;
                }
                count++;
            }

            if (flag == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true only when the MSI's numeric name exceeds the installed version number, e.g.
        /// AP_Version "1.2.3" gives 123, so "124.msi" upgrades and "123.msi" does not. AP_Version
        /// is read only from the native key; if it or the key is missing, "1.0.0" gives 100.
        /// </summary>
        private static bool My_check_msi_version(string p_msi_filename)
        {
            int my_msi_val;
            int my_registry_val;
            string REG_PATH = "";
            string REG_KEY_PATH = "";
            string mypg_path = "";
            string mypg_version = "";


            REG_PATH = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
            REG_KEY_PATH = "Path";
            mypg_path = (string)Microsoft.Win32.Registry.GetValue(REG_PATH, REG_KEY_PATH, "-999");

            Thread.Sleep(500);
            REG_KEY_PATH = "AP_Version";
            mypg_version = (string)Microsoft.Win32.Registry.GetValue(REG_PATH, REG_KEY_PATH, "1.0.0");
            if (mypg_version == null) mypg_version = "1.0.0";

            // Reads the parts between the dots as x * 100 + y * 10 + z, a missing part as 0, so
            // "1.2.3" becomes 123 and "1.10" becomes 200.
            string[] my_version_parts = (mypg_version + ".0.0").Split('.');
            my_registry_val = int.Parse(my_version_parts[0]) * 100 + int.Parse(my_version_parts[1]) * 10 + int.Parse(my_version_parts[2]);

            // The name comes from my_get_new_msi_filename, which only returns names that parse as
            // a positive int.
            my_msi_val = int.Parse(Path.GetFileNameWithoutExtension(p_msi_filename));

            if (my_msi_val > my_registry_val)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Kills only the first process found with that name and returns true; returns false when
        /// there is none.
        /// </summary>
        private static bool My_stopAP_exe()
        {
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                if (p.ProcessName == "PowerWiz")
                {
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Kill();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the startup folder's files (not subfolders) for the ".msi" extension, matched with
        /// exact case, and returns the bare name whose integer value is largest. Names that fail to
        /// parse are skipped by the empty catch; on a tie the first one found wins. Example:
        /// "105.msi", "110.msi", "setup.msi" gives "110.msi".
        /// </summary>
        private static string my_get_new_msi_filename()
        {
            string new_filename = "";
            string script_filepath = System.Windows.Forms.Application.StartupPath;
            int new_version = 0;
            int msi_version;
            string msi_version_string = "";
            DirectoryInfo TheFolder = new DirectoryInfo(script_filepath);

            foreach (FileInfo NextFile in TheFolder.GetFiles())
            {
                if (NextFile.Extension == ".msi")
                {
                    msi_version_string = Path.GetFileNameWithoutExtension(NextFile.Name);

                    try
                    {

                        msi_version = int.Parse(msi_version_string);

                        if (new_version < msi_version)
                        {
                            new_version = msi_version;
                            new_filename = NextFile.Name;
                        }

                    }
                    catch
                    {

                    }
                }
            }

            return new_filename;
        }

        /// <summary>
        /// Mirrors My_registry_Wait but succeeds when Path reads as null, which GetValue returns
        /// only when the key is gone from both views; a key left without a Path value reads "-999"
        /// and keeps the loop waiting until the limit.
        /// </summary>
        private static bool My_uninstall_check(int p_preTime, int p_int_timeOut)
        {
            int count = 0;
            int flag = 0;
            string REG_PROGRAM_NAME = "";
            string REG_KEY_PROGRAM_NAME = "";
            string mypg_name = "";

            while (flag == 0)
            {
                Thread.Sleep(p_preTime);
                REG_PROGRAM_NAME = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
                REG_KEY_PROGRAM_NAME = "Path";
                mypg_name = (string)Microsoft.Win32.Registry.GetValue(REG_PROGRAM_NAME, REG_KEY_PROGRAM_NAME, "-999");
                if (mypg_name == "-999")
                {
                    REG_PROGRAM_NAME = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIVERIA\PowerWiz";
                    REG_KEY_PROGRAM_NAME = "Path";
                    mypg_name = (string)Microsoft.Win32.Registry.GetValue(REG_PROGRAM_NAME, REG_KEY_PROGRAM_NAME, "-999");
                }
                if (mypg_name == null)
                {
                    flag = 1;
                    m_reg_path = mypg_name;
                }

                if (count > p_int_timeOut)
                {
                    m_reg_path = "";
                    break;
                }
                count++;
            }

            if (flag == 1)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Starts the MSI through the shell, which opens it by file association with quiet,
        /// no-restart arguments. It returns without waiting for the install, and a failure to start
        /// is swallowed, so the caller only notices when the registry wait times out.
        /// </summary>
        private static void my_install(string p_filename)
        {
            try
            {
                string my_path = System.Windows.Forms.Application.StartupPath;

                System.Diagnostics.Process process = new System.Diagnostics.Process();

                process.StartInfo.LoadUserProfile = true;
                process.StartInfo.UseShellExecute = true;
                process.StartInfo.FileName = my_path + "\\" + p_filename;
                process.StartInfo.Arguments = "/qn /norestart";
                process.Start();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Removes the product by its code through msiexec without waiting; start failures are
        /// ignored.
        /// </summary>
        private static void My_uninstall()
        {
            try
            {
                System.Diagnostics.Process.Start("msiexec.exe", "/qn /norestart /uninstall {B2DB883F-1AF3-4BE6-BE04-710D9C556C44}");
            }
            catch
            {

            }
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if missing, so Startup can be written after a
        /// reinstall; any error is ignored.
        /// </summary>
        private static void my_setRegValue(string p_Value)
        {
            try
            {
                string secondreg = @"SOFTWARE\BRIVERIA\PowerWiz";
                RegistryKey subkey = Registry.LocalMachine.CreateSubKey(secondreg);
                subkey.SetValue("Startup", p_Value);
                subkey.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns "-999" when the Startup value is missing, which my_setup treats as nothing to
        /// restore.
        /// </summary>
        private static string my_GetRegValue()
        {
            string REG_PROGRAM_NAME = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
            return (string)Microsoft.Win32.Registry.GetValue(REG_PROGRAM_NAME, "Startup", "-999");
        }

        private static void my_update_registry_version_by_bat_file()
        {
            string REG_PATH = "";
            string myversion = "";
            StringBuilder sb = new StringBuilder(256);

            // This reads the bat.sys that was just copied beside PowerWiz.exe.
            GetPrivateProfileString("main", "v", "xxx", sb, 256, m_reg_path + "bat.sys");

            string my_ver = sb.ToString();

            // "xxx" is the default passed above, so a bat.sys without v in [main] leaves
            // DisplayVersion unchanged.
            if (my_ver != "xxx")
            {
                try
                {
                    // Writes DisplayVersion twice, 800 ms apart, reopening the uninstall key each
                    // time.
                    for (int i = 0; i < 2; i++)
                    {
                        Thread.Sleep(800);
                        REG_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";
                        RegistryKey subkey = Registry.LocalMachine.CreateSubKey(REG_PATH);
                        subkey.SetValue("DisplayVersion", my_ver);
                        myversion = (string)subkey.GetValue("DisplayVersion", "-999");
                        subkey.Close();
                    }
                }
                catch
                {

                }
            }
        }

    }
}
