// Stand-in for the PC itself: one folder (PELVOVANCARE_HOME, default the program's own folder) holds
// a settings file of key=value lines, read on every call, a registry file, and the folders of the PC.
using System;
using System.IO;

namespace PELVOVANCareHost
{
    public static class Home
    {
        public static string Folder
        {
            get
            {
                string home = Environment.GetEnvironmentVariable("PELVOVANCARE_HOME");
                if (string.IsNullOrEmpty(home))
                {
                    home = AppDomain.CurrentDomain.BaseDirectory;
                }
                return home.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            }
        }

        public static string SettingsFile
        {
            get { return Folder + "settings.txt"; }
        }

        public static string RegistryFile
        {
            get { return Folder + "registry.txt"; }
        }

        public static string Get(string key, string defaultValue)
        {
            string value = Read(SettingsFile, key);
            return value ?? defaultValue;
        }

        public static bool IsOn(string key, bool defaultValue)
        {
            return string.Equals(Get(key, defaultValue.ToString()), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A path setting: empty when unset, else relative to the home folder unless rooted.
        /// </summary>
        public static string GetPath(string key)
        {
            string value = Get(key, string.Empty);
            if (value.Length == 0 || Path.IsPathRooted(value))
            {
                return value;
            }
            return Folder + value;
        }

        public static string Read(string file, string key)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                if (IsLineOf(line, key))
                {
                    return line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            return null;
        }

        public static void Write(string file, string key, string value)
        {
            string[] lines = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            using (StreamWriter writer = new StreamWriter(file, false))
            {
                foreach (string line in lines)
                {
                    if (!IsLineOf(line, key))
                    {
                        writer.WriteLine(line);
                    }
                }
                writer.WriteLine(key + "=" + value);
            }
        }

        private static bool IsLineOf(string line, string key)
        {
            int pos = line.IndexOf('=');
            return pos > 0 && line.Substring(0, pos).Trim() == key;
        }

        /// <summary>
        /// Starts a program as Windows' process launch would; says whether it started.
        /// </summary>
        public static bool StartProcess(string fileName, string arguments, string workingDirectory, bool wait)
        {
            Console.WriteLine("[launch] " + fileName + " " + arguments);
            try
            {
                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                {
                    process.StartInfo.FileName = fileName;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.UseShellExecute = false;
                    if (!string.IsNullOrEmpty(workingDirectory))
                    {
                        process.StartInfo.WorkingDirectory = workingDirectory;
                    }
                    process.Start();
                    if (wait)
                    {
                        process.WaitForExit();
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[launch] failed: " + ex.Message);
                return false;
            }
        }
    }
}
