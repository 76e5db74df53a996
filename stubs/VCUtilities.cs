// Stand-ins for the maker's utilities (PELVOVANCare.Utilities.VCUtilities): machine and user facts
// from settings, registry values from the home's registry file, the Authenticode signature check
// (Mono reads the file's signature), the paths of the PC under the home folder, app paths from
// settings, and XMLWrapper, a working cursor over an XML document.
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using PELVOVANCareHost;
using PELVOVANCareToolkit.App;

namespace PELVOVANCare.Utilities.VCUtilities
{
    public class VCCommonFunc
    {
        private static readonly VCCommonFunc _instance = new VCCommonFunc();

        public static VCCommonFunc Instance
        {
            get { return _instance; }
        }

        public static string GetRegistryValue(string name)
        {
            return Home.Read(Home.RegistryFile, name) ?? string.Empty;
        }

        public string CultureFolder
        {
            get { return CultureInfo.CurrentUICulture.Name; }
        }

        public string LanguagePath
        {
            get { return VCPathManager.VCProgramFilesPath + "LangRegion\\" + CultureFolder; }
        }

        public string CurRegionDefLangPath
        {
            get { return VCPathManager.VCProgramFilesPath + "LangRegion\\" + Home.Get("RegionDefaultLanguage", "en-US"); }
        }

        public string DefaultLangPath
        {
            get { return VCPathManager.VCProgramFilesPath + "LangRegion\\en-US"; }
        }

        public bool VerifyDigitalSignature(string filePath)
        {
            try
            {
                X509Certificate.CreateFromSignedFile(filePath);
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine("[signature] not signed: " + filePath);
                return false;
            }
        }

        public bool IsUserInAdminGroup()
        {
            return Home.IsOn("UserIsAdmin", true);
        }

        public bool IsUACEnabled()
        {
            return Home.IsOn("UACEnabled", true);
        }

        /// <summary>
        /// The admin service is there when an admin WCF host is open in this host.
        /// </summary>
        public bool OpenVCAdminServic()
        {
            return AppCore.WcfHosts.HasOpenHost;
        }

        public void LaunchWindowsHelp(string topic, int helpType)
        {
            Console.WriteLine("[help] " + helpType + ":" + topic);
        }
    }

    public static class VCPathManager
    {
        public static string DtdFolderPath
        {
            get { return Home.Folder + "DTD\\"; }
        }

        public static string VCProgramDataPath
        {
            get { return Home.Folder + "ProgramData\\PELVOVANCare\\"; }
        }

        public static string VCProgramFilesPath
        {
            get { return Home.Folder + "ProgramFiles\\PELVOVANCare\\"; }
        }

        public static string ContactXmlFilePath
        {
            get { return VCProgramDataPath; }
        }

        public static string OCAFilePath
        {
            get { return VCProgramDataPath + "OCA.xml"; }
        }

        public static string FDRPath
        {
            get { return VCProgramFilesPath + "FDR\\FlightDataRecorder.exe"; }
        }

        public static string LaunchProcessBatPath
        {
            get { return VCProgramFilesPath + "LaunchProcess.bat.enc"; }
        }

        public static string ContactsXSDFilePath
        {
            get { return VCProgramFilesPath + "Contacts.xsd"; }
        }

        public static string LocalPage
        {
            get { return VCProgramFilesPath + "LandingPage\\LocalPage.htm"; }
        }

        public static string LocalSubPage
        {
            get { return VCProgramFilesPath + "LandingPage\\LocalSubPage.htm"; }
        }

        public static string LocalPageTemp
        {
            get { return VCProgramDataPath + "LocalPageTemp.htm"; }
        }

        public static string UrlPathOfHTTPInUS
        {
            get { return Home.Get("DownloadServer", string.Empty); }
        }

        public static string urlOfSelfHealInVOU
        {
            get { return Home.Get("SelfHealServer", string.Empty); }
        }
    }

    public class ExternalAPPpathManager
    {
        private static readonly ExternalAPPpathManager _instance = new ExternalAPPpathManager();

        public static ExternalAPPpathManager Instance
        {
            get { return _instance; }
        }

        public string PELVOVANControlCenterPath
        {
            get { return Home.GetPath("ControlCenterPath"); }
        }

        public string PELVOVANEasyConnectPath
        {
            get { return Home.GetPath("EasyConnectPath"); }
        }

        public string VHDPath
        {
            get { return Home.GetPath("VHDPath"); }
        }

        public string GetPathOfAPP(string key)
        {
            return Home.GetPath("AppPath." + key);
        }
    }

    /// <summary>
    /// A cursor over an XML document: loaded at the root element, moved by the *2 calls; the other
    /// calls read from the cursor or hand back a new wrapper at a child.
    /// </summary>
    public class XMLWrapper
    {
        private XmlElement _root;
        private XmlElement _current;

        public XMLWrapper()
        {
        }

        private XMLWrapper(XmlElement root, XmlElement current)
        {
            _root = root;
            _current = current;
        }

        public bool LoadXmlFile(string filePath)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(filePath);
                _root = doc.DocumentElement;
                _current = _root;
                return _root != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string Tag
        {
            get { return _current.Name; }
        }

        public string Content
        {
            get { return _current.InnerText; }
        }

        public int NumChildren
        {
            get { return _current == null ? 0 : CountChildren(); }
        }

        public void GetRoot2()
        {
            _current = _root;
        }

        public bool FirstChild2()
        {
            return Move(ElementAt(0));
        }

        public bool NextSibling2()
        {
            XmlNode node = _current.NextSibling;
            while (node != null && !(node is XmlElement))
            {
                node = node.NextSibling;
            }
            return Move(node as XmlElement);
        }

        public bool GetChild2(int index)
        {
            return Move(ElementAt(index));
        }

        public bool FindChild2(string tag)
        {
            return Move(Child(tag));
        }

        public XMLWrapper GetChild(int index)
        {
            return Wrap(ElementAt(index));
        }

        public XMLWrapper FindChild(string tag)
        {
            return Wrap(Child(tag));
        }

        public XMLWrapper GetChildWithTag(string tag)
        {
            return FindChild(tag);
        }

        public string GetAttrValue(string name)
        {
            return _current == null ? string.Empty : _current.GetAttribute(name);
        }

        public string GetChildContent(string tag)
        {
            XmlElement child = Child(tag);
            return child == null ? string.Empty : child.InnerText;
        }

        /// <summary>
        /// Among the children named tag, the one whose attribute keyAttribute is keyValue: its
        /// attribute valueAttribute.
        /// </summary>
        public string GetChildAttriValueByDeffAttributes(string tag, string keyAttribute, string keyValue, string valueAttribute)
        {
            foreach (XmlNode node in _current.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.Name == tag && element.GetAttribute(keyAttribute) == keyValue)
                {
                    return element.GetAttribute(valueAttribute);
                }
            }
            return string.Empty;
        }

        private bool Move(XmlElement element)
        {
            if (element == null)
            {
                return false;
            }
            _current = element;
            return true;
        }

        private XMLWrapper Wrap(XmlElement element)
        {
            return element == null ? null : new XMLWrapper(_root, element);
        }

        private XmlElement Child(string tag)
        {
            return _current == null ? null : _current[tag];
        }

        private XmlElement ElementAt(int index)
        {
            if (_current == null)
            {
                return null;
            }
            int count = 0;
            foreach (XmlNode node in _current.ChildNodes)
            {
                if (node is XmlElement && count++ == index)
                {
                    return (XmlElement)node;
                }
            }
            return null;
        }

        private int CountChildren()
        {
            int count = 0;
            foreach (XmlNode node in _current.ChildNodes)
            {
                if (node is XmlElement)
                {
                    count++;
                }
            }
            return count;
        }
    }
}
