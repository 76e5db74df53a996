// Working replacements for the maker's update check (UpdateCheckAPI: free disk space of the home
// folder's drive, power source from settings) and SelfHeal client (patches of a priority for a
// language, from the local catalog that the setting SelfHealCatalog names).
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using PELVOVANCareHost;

namespace UpdateCheckAPI
{
    public static class CUpdateEnvironmentCheck
    {
        public static bool IsDiskSpaceEnough(ulong sizeInMB)
        {
            string home = Path.GetFullPath(Home.Folder);
            DriveInfo best = null;
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && home.StartsWith(drive.RootDirectory.FullName, StringComparison.Ordinal)
                    && (best == null || drive.RootDirectory.FullName.Length > best.RootDirectory.FullName.Length))
                {
                    best = drive;
                }
            }
            return best != null && (ulong)best.AvailableFreeSpace >= sizeInMB * 1024UL * 1024UL;
        }

        public static bool IsPowerStateDC()
        {
            return string.Equals(Home.Get("PowerSource", "AC"), "DC", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace SelfHeal
{
    public enum Priority
    {
        Critical,
        Important,
        Recommended,
        Optional
    }

    public class Patch
    {
        public string Title { get; set; }
    }

    public class SelfHealClient
    {
        private string _language = string.Empty;

        public void SetLanguage(string cultureFolder)
        {
            _language = cultureFolder;
        }

        public Patch[] GetPatchesByPriority(Priority priority)
        {
            List<Patch> patches = new List<Patch>();
            XmlDocument catalog = new XmlDocument();
            catalog.Load(Home.GetPath("SelfHealCatalog"));
            foreach (XmlNode node in catalog.DocumentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.GetAttribute("Priority") == priority.ToString()
                    && (element.GetAttribute("Language").Length == 0 || element.GetAttribute("Language") == _language))
                {
                    patches.Add(new Patch { Title = element.GetAttribute("Title") });
                }
            }
            return patches.ToArray();
        }
    }
}
