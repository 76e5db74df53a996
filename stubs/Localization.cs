// Stand-in for the host's localization (PELVOVANCareToolkit.Localization): region from settings,
// culture from the UI culture, and strings from Strings\<module>.<culture>.xml under the
// PELVOVAN Care program folder (the host's own strings when no module is named), en-US as fallback.
using System.ComponentModel.Composition;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Xml;
using PELVOVANCareHost;
using PELVOVANCare.Utilities.VCUtilities;

namespace PELVOVANCareToolkit.Localization
{
    public interface ILocalizationSupport
    {
        string GetCurrentRegion();
        string GetCurrentCultureName();
    }

    [Export(typeof(ILocalizationSupport))]
    public class LocalizationSupport : ILocalizationSupport
    {
        public string GetCurrentRegion()
        {
            return Home.Get("Region", "US");
        }

        public string GetCurrentCultureName()
        {
            return CultureInfo.CurrentUICulture.Name;
        }
    }

    public interface ILocalizationService
    {
        object GetLocalizedResource(string module, string key);
        T GetLocalizedResource<T>(string module, string key);
    }

    [Export(typeof(ILocalizationService))]
    public class LocalizationService : ILocalizationService
    {
        public object GetLocalizedResource(string module, string key)
        {
            string name = string.IsNullOrEmpty(module) ? "PELVOVANCare" : module;
            string folder = VCPathManager.VCProgramFilesPath + "Strings\\";
            string file = folder + name + "." + CultureInfo.CurrentUICulture.Name + ".xml";
            if (!File.Exists(file))
            {
                file = folder + name + ".en-US.xml";
            }
            if (File.Exists(file))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    if (element.GetAttribute("Key") == key)
                    {
                        return element.InnerText;
                    }
                }
            }
            return key;
        }

        public T GetLocalizedResource<T>(string module, string key)
        {
            return (T)GetLocalizedResource(module, key);
        }
    }
}
