/*
 * Installs or upgrades an MSI package from the executable's folder, but only on machines whose
 * BIOS model name has a "Movie" entry in the bat.sys file next to it. When the uninstall entry's
 * DisplayName is not "PowerWiz", the MSI with the highest numeric name is installed silently.
 * Otherwise the running PowerWiz process is killed, and the package is uninstalled and reinstalled
 * only when the MSI number is greater than AP_Version. Because msiexec is started without waiting,
 * progress is tracked by polling the registry Path value and the size of PowerWiz.exe, and
 * m_reg_path carries the install folder between these steps. Then bat.sys is copied there, the
 * saved Startup value is restored on an upgrade, DisplayVersion is set from bat.sys, and
 * PowerWiz.exe is started unless an installed copy was found not running.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PowerWiz_Install_AP_console
{
    class Program
    {
#region "Kernel32 DLL Import"
        /// <summary>
        /// GetPrivateProfileStringW returns the number of characters copied into lpReturnString,
        /// not counting the terminating null, and copies lpDefault when the key is missing.
        /// </summary>
        [DllImport(@"KERNEL32.DLL", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnString, int nSize, string lpFilename);
#endregion
#region "AsBatInfo DLL Import"
        [DllImport("AsBatInfo.dll")]
        public static extern void Sys_GetInformation(ref SYS_INFO _SysInfo);
#endregion

#region "Member Variable"
        /// <summary>
        /// Install folder read from the Path registry value and set by My_registry_Wait. File names
        /// are appended to it with no separator, so the code relies on that value ending in a
        /// backslash; My_uninstall_check can leave it null.
        /// </summary>
        static string m_reg_path = "";
#endregion


#region "Private Function"
        /// <summary>
        /// When the model has no "Movie" entry, nothing runs and the exit code stays 0.
        /// </summary>
        static void Main(string[] args)
        {
            if (my_model_cmp(my_get_bios_model_name()))
            {
                my_setup();
            }

        }

        static string my_get_bios_model_name()
        {
            SYS_INFO sys_info_buf = new SYS_INFO();
            Sys_GetInformation(ref sys_info_buf);

            // Each UTF-16 code unit takes two bytes, so the byte buffer is twice the array length.
            // Unused slots stay in the string as NUL characters rather than being trimmed, and the
            // native INI call then sees the name only up to the first NUL.
            byte[] str_padded_bytes = new byte[sys_info_buf.wszModelName.Length * 2];
            Buffer.BlockCopy(sys_info_buf.wszModelName, 0, str_padded_bytes, 0, str_padded_bytes.Length);
            return Encoding.Unicode.GetString(str_padded_bytes);
        }

        static bool my_model_cmp(string p_section)
        {
            StringBuilder temp = new StringBuilder(255);
            // Returns the number of characters copied into temp. With an empty default it is 0
            // only when the section or key "Movie" is absent or holds an empty value. bat.sys is
            // read from the executable's folder, as my_setup copies it from there.
            int i = GetPrivateProfileString(p_section, "Movie", "", temp, 255, Application.StartupPath + "\\bat.sys");

            if (i > 0)
            {
                return true;
            }

            return false;
        }
        static void my_setup()
        {
            string m_path = Application.StartupPath;
            string str_msi_filename = "";
            // i_AP_Install is 1 only when an installed copy was found, and that decides whether
            // the saved Startup value is written back.
            int i_AP_Install = 0;
            // Starts at 1 so that a fresh install launches PowerWiz.exe at the end; on an upgrade
            // it stays 1 only if a running PowerWiz process was killed.
            int i_AP_Stop = 1;
            string str_tmp = "0";

            string keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";
            string valuename1 = "DisplayName";

            // Registry.GetValue returns null when the key is absent and "-999" when the key exists
            // without DisplayName; either one differs from "PowerWiz" and leads to a fresh
            // install.
            var value = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "-999");

            str_msi_filename = my_get_new_msi_filename();

            // With no numerically named .msi in the folder, the method does nothing at all.
            if (str_msi_filename.Trim().Length != 0)
            {
                

                if (value != "PowerWiz")
                {
                  my_install(str_msi_filename);
                    i_AP_Install = 0;

                }
                else//(value == "PowerWiz")
                {
                    i_AP_Install = 1;

                    if (My_stopAP_exe() == true)
                        i_AP_Stop = 1;
                    else
                        i_AP_Stop = 0;

                    // The Startup value is read before uninstalling, because the uninstall can
                    // remove this key. The value is written back further down, once the reinstall
                    // has recreated the path, unless it was missing ("-999").
                    str_tmp = my_GetRegValue();
                    // When the MSI is not newer, nothing is uninstalled or installed, yet the code
                    // below still runs against the existing install, copying bat.sys and
                    // restarting a killed PowerWiz.
                    if (My_check_msi_version(str_msi_filename))
                    {
                        My_uninstall();
                        
                        // The reinstall starts only once the old install's registry key is gone.
                        if (My_uninstall_check(100, 100) == true)
                        {
                            Thread.Sleep(1000);
                            my_install(str_msi_filename);


                        }
                    }
                }
                
                // Reset because My_uninstall_check leaves m_reg_path null or empty;
                // My_registry_Wait sets it again when it finds the Path value.
                m_reg_path = "";
                // These steps run only after the Path value appears (about a 10 s limit) and
                // PowerWiz.exe under it has stopped growing (about a 2 s limit); otherwise
                // everything after is skipped silently.
                if ((My_registry_Wait(100, 100) == true) && (m_reg_path != null) && (My_FileCopy_Wait(20, 100,(m_reg_path + "PowerWiz.exe")) == true))
                {


                    try
                    {
                        File.Copy(m_path + "\\" + "bat.sys", m_reg_path + "bat.sys", true);
                        if ((i_AP_Install == 1) && (str_tmp != "-999"))
                        {
                            my_setRegValue(str_tmp);
                        }


                        my_update_registry_version_by_bat_file();

                        if (i_AP_Stop == 1)
                        {
                            Process.Start(m_reg_path + "PowerWiz.exe");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure, such as a failed copy of bat.sys, skips the steps after it. It is
                        // reported, and the exit code is 1.
                        Console.Error.WriteLine(ex.Message);
                        Environment.ExitCode = 1;
                    }
                }




            }
        }
#endregion

        /// <summary>
        /// Polls every p_preTime ms and succeeds when the file exists and its length has not grown
        /// since the previous check. Example: sizes 5000, 8000 and 8000 on three checks give true
        /// on the third, and a file of length 0 succeeds on its first check. After p_int_timeOut +
        /// 1 checks it returns false, about 2 s for (20, 100).
        /// </summary>
        static bool My_FileCopy_Wait(int p_preTime, int p_int_timeOut,string str_FilePath)
        {
            int i = 0;
            long l_length = 0;
            int i_check = 0;
         

            while (i_check==0)
            {
                Thread.Sleep(p_preTime);
                if(File.Exists(str_FilePath))
                {

                    FileInfo myFile = new FileInfo(str_FilePath);

                    if (l_length < myFile.Length)
                    {
                        l_length = myFile.Length;
                    }
                    else
                    {
                        i_check = 1;
                    }
                }
                i++;
                if (i > p_int_timeOut)
                {
                    break;
                }


            }

            if (i_check == 1)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Polls every p_preTime ms for the Path value, first in the native key and then under
        /// Wow6432Node when the first key has no Path value, and stores the result in m_reg_path. i
        /// is tested before it is incremented, so (100, 100) allows 102 polls, about 10.2 s, before
        /// returning false with m_reg_path empty.
        /// </summary>
        static bool My_registry_Wait(int p_preTime, int p_int_timeOut)
        {
            int i = 0;
            int i_check = 0;
            string keypath1 = "";
            string valuename1 = "";
            string myPath = "";


            while (i_check == 0)
            {
                Thread.Sleep(p_preTime);
                keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
                valuename1 = "Path";
                myPath = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "-999");

                if (myPath == "-999")
                {
                    keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIVERIA\PowerWiz";
                    valuename1 = "Path";
                    myPath = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "-999");
                }
                
            
                

                // GetValue gives null for a missing key and "-999" for a missing value; both mean
                // the install has not appeared yet.
                if ((myPath != "-999") && ((myPath != null)))
                {
                    i_check = 1;
                    m_reg_path = myPath;
                }
                

                if (i > p_int_timeOut)
                {
                    m_reg_path = "";
                    break;
                }
                i++;
            }

            if (i_check == 1)
            {
                return true;
            }

            return false;
        }



        /// <summary>
        /// Returns true only when the number in the MSI file name is greater than the installed
        /// AP_Version. Example: "124.msi" against "1.2.3" gives 124 &gt; 123, true, while "123.msi"
        /// gives false. AP_Version is read only from the native key, and a missing key counts as
        /// "1.0.0", that is 100.
        /// </summary>
        static bool My_check_msi_version(string p_msi_filename)
        {
            int int_new_version = 0;
            int int_current_version = 0;
            string keypath1 = "";
            string valuename1 = "";
            string myPath = "";
            string str_current_version = "";
            keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
            valuename1 = "Path";

            myPath = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "-999");
            Thread.Sleep(500);

            valuename1 = "AP_Version";


            str_current_version = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "1.0.0");


            if (str_current_version == null)
                str_current_version = "1.0.0";

            // This reads the parts between the dots as x * 100 + y * 10 + z, a missing part as 0.
            // For example, "1.2.3" becomes 123 and "1.10" becomes 200. A part that is not a number
            // throws here, and nothing in this method catches it.
            string[] str_version_parts = (str_current_version + ".0.0").Split('.');
            int_current_version = (int.Parse(str_version_parts[0]) * 100) + (int.Parse(str_version_parts[1]) * 10) + int.Parse(str_version_parts[2]);

            // The name parses, because my_get_new_msi_filename only returns names that int.Parse
            // accepted.
            int_new_version = int.Parse(Path.GetFileNameWithoutExtension(p_msi_filename));


            if (int_new_version > int_current_version)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Kills only the first process named PowerWiz and returns at once, without waiting for it
        /// to exit; false means none was running.
        /// </summary>
        static bool My_stopAP_exe()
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
       /// Returns the .msi in the executable's folder whose name without extension is the largest
       /// positive integer, or "" if there is none. Example: 95.msi, 120.msi and setup.msi give
       /// "120.msi", and setup is skipped through the caught parse failure. Ties keep the first
       /// file listed, and the extension test is case-sensitive, so ".MSI" files are ignored.
       /// </summary>
       static string my_get_new_msi_filename()
        {
            string str_filename="";
            int int_cmp = 0;
            int int_buf = 0;
            string file_folder_path = Application.StartupPath;
      
            DirectoryInfo dirinfo = new DirectoryInfo(file_folder_path);

            string file_name = "";

            FileInfo[] subFile = dirinfo.GetFiles();
            foreach (FileInfo fi in subFile)
            {
                if (fi.Extension == ".msi")
                {
                    file_name = Path.GetFileNameWithoutExtension(fi.Name);
                    try
                    {
                        int_buf = int.Parse(file_name);
                        if (int_cmp < int_buf)
                        {
                            int_cmp = int_buf;
                            str_filename = fi.Name;
                        }
                    }
                    catch
                    {
                        
                    }
                }
                
            }

            return str_filename;



        }

        /// <summary>
        /// Waits until GetValue returns null, which happens only when the PowerWiz key itself is
        /// gone; a key left without Path yields "-999" and keeps it waiting. It has the same timing
        /// as My_registry_Wait, about 10.2 s for (100, 100).
        /// </summary>
        static bool My_uninstall_check(int p_preTime,int p_int_timeOut)
        {
            int i = 0;
            int i_check = 0;
            string keypath1 = "";
            string valuename1 = "";
            string myPath = "";


            while (i_check == 0)
            {
                Thread.Sleep(p_preTime);
                keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";
                valuename1 = "Path";
                myPath = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "-999");

                if (myPath == "-999")
                {
                    keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\BRIVERIA\PowerWiz";
                    valuename1 = "Path";
                    myPath = (string)Microsoft.Win32.Registry.GetValue(keypath1, valuename1, "-999");
                }
                if (myPath == null) 
                {
                    i_check = 1;
                    m_reg_path = myPath;
                }

                if (i > p_int_timeOut)
                {
                    m_reg_path = "";
                    break;
                }
                i++;
            }

            if (i_check == 1)
            {
                return true;
            }

            return false;
        }


     


        /// <summary>
        /// Starts the .msi through the shell, which hands it to its associated installer, silent
        /// and without a reboot, and returns at once. Start failures are swallowed, so callers
        /// notice them only when the registry waits time out.
        /// </summary>
        static void my_install(string p_filename)
        {
            try
            {
                string m_path = Application.StartupPath;
                Process msiInstallOp = new Process();
                msiInstallOp.StartInfo.LoadUserProfile = true;
                msiInstallOp.StartInfo.UseShellExecute = true;
                msiInstallOp.StartInfo.FileName = m_path + @"\" + p_filename;
                msiInstallOp.StartInfo.Arguments = @"/qn /norestart";
                msiInstallOp.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a silent msiexec uninstall of the same product code my_setup checks and does not
        /// wait; My_uninstall_check follows its progress.
        /// </summary>
        static void My_uninstall()
        {


            try
            {


                Process.Start("msiexec.exe", "/qn /norestart /uninstall {B2DB883F-1AF3-4BE6-BE04-710D9C556C44}");


            }
            catch
            {
            }
        }


        /// <summary>
        /// Opens or creates the PowerWiz key under HKEY_LOCAL_MACHINE and writes Startup as a
        /// string; any failure is swallowed.
        /// </summary>
        static void my_setRegValue(string p_Value)
        {
            try
            {
                string subKey = @"SOFTWARE\BRIVERIA\PowerWiz";
                RegistryKey rk1 = Registry.LocalMachine.CreateSubKey(subKey);
                rk1.SetValue("Startup", p_Value);
                rk1.Close();
            }
            catch
            {

            }
            
        }

        /// <summary>
        /// Returns null when the key is missing and "-999" when only the value is missing; my_setup
        /// skips the restore for "-999".
        /// </summary>
        static string my_GetRegValue()
        {
            string keypath1 = @"HKEY_LOCAL_MACHINE\SOFTWARE\BRIVERIA\PowerWiz";

           return (string)Microsoft.Win32.Registry.GetValue(keypath1, "Startup", "-999");
        }

        /// <summary>
        /// Copies the v entry of the [main] section into DisplayVersion of the uninstall entry, the
        /// key whose DisplayName my_setup tests. Values longer than 255 characters are cut short by
        /// the buffer size, and registry errors are swallowed.
        /// </summary>
        static void my_update_registry_version_by_bat_file()
        {
 
            string subKey;
            StringBuilder temp = new StringBuilder(256);
            // The "xxx" default marks a missing [main] v entry, in which case nothing is written.
            // This reads the bat.sys that was just copied into the install folder.
            GetPrivateProfileString("main", "v", "xxx", temp, 256, m_reg_path + "bat.sys");
            string str_version = temp.ToString();

            if (str_version != "xxx")
            {
                try
                {
                    // The value is written twice, each time after an 800 ms pause, so the call
                    // takes about 1.6 s.
                    for (int i = 0; i < 2; i++)
                    {
                        Thread.Sleep(800);


                        subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B2DB883F-1AF3-4BE6-BE04-710D9C556C44}";
                        RegistryKey rk1 = Registry.LocalMachine.CreateSubKey(subKey);
                        rk1.SetValue("DisplayVersion", str_version);

                        var value1 = (string)rk1.GetValue("DisplayVersion", "-999");
                        rk1.Close();


                    }

                }
                catch
                {
                }

            }
        }
    }
}

// The system information that AsBatInfo.dll's Sys_GetInformation fills in.
[StructLayout(LayoutKind.Sequential)]
public struct SYS_INFO
{
    /// <summary>
    /// Fixed inline buffer of 256 characters, marshaled with the struct's default ANSI character
    /// set.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szSystemManufacturer;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string szSystemSerialNumber;
    /// <summary>
    /// Thirty UTF-16 code units kept as raw ushorts; my_get_bios_model_name turns them into a
    /// string.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30, ArraySubType = UnmanagedType.U2)]
    public ushort[] wszModelName;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30, ArraySubType = UnmanagedType.U2)]
    public ushort[] wszBIOSVersion;
    public UInt32 dwMachineType;
}
