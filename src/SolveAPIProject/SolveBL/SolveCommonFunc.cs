/*
 * Static helpers for launching processes, waiting for processes, checking the environment and
 * checking file CRCs, together with WinDiag, which reads a diagnostic package's display name and
 * description. WinDiag reads the package XML for two string resource IDs, picks a culture folder,
 * and loads that folder's .mui file as data. It then walks the file's string-table blocks into a
 * static dictionary and looks up both IDs. The dictionary, Name and Desc are static, so every
 * instance shares the result of the last Create call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UpdateCheckAPI;
using System.IO;
using PELVOVANCare.Utilities.KeyUtilities;
using System.Globalization;
using PELVOVANCare.Utilities.VCUtilities;
using System.Security.Permissions;

namespace SolveBL
{
    public class SolveCommonFunc
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Wait for the specified program exits for running in current session.
        /// </summary>
        /// <param name="appName">the specified program</param>
        public static void WaitForProgramExist(string appName)
        {
            // Only processes in the active console session are waited on, so same-named processes
            // in other sessions are ignored; the name is given without its extension.
            int currentSID = (int)WTSGetActiveConsoleSessionId();
            Process[] setupProcesses = Process.GetProcessesByName(appName);
            foreach (Process process in setupProcesses)
            {
                if (process.SessionId == currentSID)
                {
                    process.WaitForExit();
                }
            }
        }

        /// <summary>
        /// Check whether disk is enough
        /// </summary>
        /// <param name="totalSize">need H.D.D. space</param>
        public static bool IsHDDSpaceEnough(double totalSize)
        {
            bool success = true;
            // The fractional part of totalSize is dropped by the cast to ulong.
            if (!CUpdateEnvironmentCheck.IsDiskSpaceEnough((ulong)totalSize))
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Verify PELVOVAN is plugged in
        /// </summary>
        public static bool IsPlugInPowerCord()
        {
            bool isPresent = true;

            // Reports false only when the power state is DC, that is, running on battery.
            if (CUpdateEnvironmentCheck.IsPowerStateDC())
            {
                isPresent = false;
            }

            return isPresent;
        }
        
        public static bool IsCRCSame(string fileName, string fileCRC)
        {
            bool bSame = true;
            try
            {
                uint crc = FileCrc.FileCRC(fileName);
                // fileCRC must be decimal text; a missing file or text that cannot be parsed is
                // caught and gives false.
                if (Convert.ToUInt32(fileCRC, CultureInfo.InvariantCulture) != crc)
                {
                    bSame = false;
                }
            }
            catch
            {
                bSame = false;
            }

            return bSame;
        }

        /// <summary>
        /// Returns true when the process starts, whatever its exit code. Output is redirected and
        /// read asynchronously so the child does not stall on a full pipe. An empty startuppath
        /// uses the current directory.
        /// </summary>
        public static bool LaunchProgram(string command, string strCmdLine, string startuppath, bool waitforWindow)
        {
            bool result = true;
            try
            {
                Process myProc = new Process();
                ProcessStartInfo procStartinfo = new ProcessStartInfo(command);
                if (startuppath == "")
                {
                    procStartinfo.WorkingDirectory = Directory.GetCurrentDirectory();
                }
                else
                {
                    procStartinfo.WorkingDirectory = startuppath;
                }
                procStartinfo.Arguments = strCmdLine;
                // With UseShellExecute false, command must name an executable rather than a
                // document or URL.
                procStartinfo.UseShellExecute = false;
                procStartinfo.RedirectStandardOutput = true;
                procStartinfo.CreateNoWindow = true;
                procStartinfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProc.StartInfo = procStartinfo;
                myProc.Start();
                myProc.BeginOutputReadLine();
                if (waitforWindow)
                {
                    myProc.WaitForExit();
                }
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Returns the exit code only when waitforWindow is true; without waiting, or on any
        /// failure, it returns 0, which cannot be told apart from a real exit code of 0.
        /// </summary>
        public static int GetEixtCodeFromProgram(string command, string strCmdLine, string startuppath, bool waitforWindow)
        {
            int exitCode = 0;
            try
            {
                Process myProc = new Process();
                ProcessStartInfo procStartinfo = new ProcessStartInfo(command);
                if (startuppath == "")
                {
                    procStartinfo.WorkingDirectory = Directory.GetCurrentDirectory();
                }
                else
                {
                    procStartinfo.WorkingDirectory = startuppath;
                }
                procStartinfo.Arguments = strCmdLine;
                procStartinfo.UseShellExecute = false;
                procStartinfo.RedirectStandardOutput = true;
                procStartinfo.CreateNoWindow = true;
                procStartinfo.WindowStyle = ProcessWindowStyle.Hidden;
                myProc.StartInfo = procStartinfo;
                myProc.Start();
                myProc.BeginOutputReadLine();
                if (waitforWindow)
                {
                    myProc.WaitForExit();
                    exitCode = myProc.ExitCode;
                }
            }
            catch
            {
                exitCode = 0;
            }

            return exitCode;
        }

        /// <summary>
        /// Check if UAC is disabled under guest user
        /// </summary>
        /// <returns></returns>
        public static bool IsUACDisableUnderGuestUser()
        {
            bool isUACDisableUnderGuestUser = false;
            // True only when the user is outside the admin group and UAC is off.
            if (!VCCommonFunc.Instance.IsUserInAdminGroup() && !VCCommonFunc.Instance.IsUACEnabled())
            {
                isUACDisableUnderGuestUser = true;
            }
            return isUACDisableUnderGuestUser;
        }
    }

    /// <summary>
    /// Loads a .mui file as data only (no code runs) and decodes its Win32 string tables. Resource
    /// type 6 holds string blocks of 16 strings each; each string is stored as a length followed by
    /// that many UTF-16 characters.
    /// </summary>
    public class WinDiag
    {
        const uint RT_STRING = 6;
        const uint LOAD_LIBRARY_AS_DATAFILE = 0x2;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumResourceNamesWithName(IntPtr hModule, string lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam);

        [DllImport("kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool EnumResourceNamesWithID(IntPtr hModule, UInt32 lpszType, EnumResNameDelegate lpEnumFunc, IntPtr lParam);
        
        private delegate bool EnumResNameDelegate(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

        [DllImport("kernel32.dll")]
        static extern IntPtr FindResource(IntPtr hModule, IntPtr lpName, IntPtr lpType);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

        /// <summary>
        /// The upper string ID that the static callback needs, since the enumeration callback
        /// cannot see instance state.
        /// </summary>
        static int MaxIndex;
        static Dictionary<int, string> StringTable = new Dictionary<int, string>();
        static UTF8Encoding utf8 = new UTF8Encoding();
        static private string Name;
        static private string Desc;

        private bool isExist(int number)
        {
            return StringTable.ContainsKey(number);
        }

        private string GetString(int number)
        {
            string str = "";

            // A missing key leaves str as null.
            StringTable.TryGetValue(number, out str);

            return str;
        }

        public string GetName()
        {
            return Name;
        }

        public string GetDesc()
        {
            return Desc;
        }

        /// <summary>
        /// idx is a package path relative to the programs folder; on success Name and Desc hold the
        /// localized strings.
        /// </summary>
        public bool Create(string idx)
        {
            StringTable.Clear();

            string str;
            int num1;
            int num2;

            PELVOVANCareToolkit.KnownPath.KnownPathManager pathMgr = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.KnownPath.KnownPathManager>();
            string dir = pathMgr.GetKnownPath(PELVOVANCareToolkit.KnownPath.KnownPathManager.PathEnum.PELVOVANCarePrograms);
            string filePath = dir + idx;

            if (!File.Exists(filePath))
            {
                return false;
            }

            XMLWrapper xmlWrapper = new XMLWrapper();
            XMLWrapper child;
            
            try
            {
                xmlWrapper.LoadXmlFile(filePath);

                child = xmlWrapper.FindChild("DisplayInformation");

                str = child.GetChildContent("Name");
                // Takes the digits after the first '-', so "x,-101" gives 101; when the text has
                // no '-', IndexOf returns -1 and the whole text is converted.
                num1 = Convert.ToInt32(str.Substring(str.IndexOf("-") + 1));

                str = child.GetChildContent("Description");
                num2 = Convert.ToInt32(str.Substring(str.IndexOf("-") + 1));
            }
            catch
            {
                return false;
            }
            
            // Removing the file name leaves the package folder, where the culture subfolders are
            // searched.
            dir = dir + idx.Replace("DiagPackage.diagpkg","");

            bool bFindSpecificCulture; 
            string matchCultureFolder;
            try
            {
                bFindSpecificCulture = false;
                matchCultureFolder = string.Empty;
                // The search prefers a folder matching the app's culture setting and stops at it.
                // Otherwise it keeps the last folder matching the UI culture, and then falls back
                // to the first folder. With no culture folders, indexing [0] throws and Create
                // returns false.
                foreach (string folder in Directory.GetDirectories(dir, "??-??"))
                {
                    if (folder.Contains(CultureInfo.CurrentUICulture.ToString()))
                    {
                        matchCultureFolder = folder;
                    }
                    if (folder.Contains(VCCommonFunc.Instance.CultureFolder))
                    {
                        dir = folder;
                        bFindSpecificCulture = true;
                        break;
                    }
                }
                if (!bFindSpecificCulture)
                {
                    if (!string.IsNullOrEmpty(matchCultureFolder))
                    {
                        dir = matchCultureFolder;
                    }
                    else
                    {
                        dir = Directory.GetDirectories(dir, "??-??")[0];
                    }
                }
            }
            catch
            {
                return false;
            }

            // Only blocks up to the larger of the two IDs are decoded.
            if (!CreateTable(dir + "\\DiagPackage.dll.mui", Math.Max(num1, num2)))
            {
                return false;
            }
            if (!isExist(num1) || !isExist(num2))
            {
                return false;
            }

            Name = GetString(num1);
            Desc = GetString(num2);

            return true;
        }

        /// <summary>
        /// Returns false when enumeration fails; success means the enumeration ran, not that the
        /// IDs were found, which Create checks after this call.
        /// </summary>
        private bool CreateTable(string Path, int number)
        {
            MaxIndex = number;

            IntPtr hModule = LoadLibraryEx(Path, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);

            if (EnumResourceNamesWithID(hModule, RT_STRING, new EnumResNameDelegate(EnumRes), IntPtr.Zero))
            {
                FreeLibrary(hModule);
                return true;
            }

            return false;
        }

        private static bool EnumRes(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam)
        {
            // Block names start at 1, so block 3 holds IDs 32 to 47.
            int index = (lpszName.ToInt32() - 1) * 16;

            // Blocks that start past MaxIndex are skipped; returning true keeps the enumeration
            // going.
            if (MaxIndex < index)
            {
                return true;
            }

            int cnt = 0;
            byte len = 0;
            bool error = false;
            string Str = "";

            try
            {
                // A fixed 1024 characters are read from the block.
                Str = Marshal.PtrToStringUni(LoadResource(hModule, FindResource(hModule, lpszName, lpszType)), 1024);
            }
            catch
            {
                Str = "\0";
                // A load failure turns into an empty block: with a zero length and index 15, the
                // loop ends after one pass when index reaches 16.
                index = 15;
            }

            do
            {
                try
                {
                    len = Convert.ToByte(Str[cnt]);

                    // A zero length marks an unused ID and adds nothing.
                    if (len > 0)
                    {
                        byte[] strByte = utf8.GetBytes(Str.Substring(cnt + 1, len));

                        StringTable.Add(index, utf8.GetString(strByte));
                    }
                    cnt = cnt + len + 1;
                    ++index;

                    // Stops at the next multiple of 16, which is the end of this block, or when
                    // MaxIndex is passed.
                    error = (((index & 0xf) == 0) || (MaxIndex < index));
                }
                catch
                {
                    error = true;
                }

            } while (!error);

            return true;
        }
    }
}
