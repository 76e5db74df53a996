/*
 * Builds the troubleshooter lists shown for a support category and runs the one a user picks. Each
 * loader method appends TroubleshooterEntity items to the caller's list from one source: an OCA
 * XML index, encrypted script folders, Windows diagnostic packages, Contacts.xml landing-page
 * links, a touch calibration tool, or a fixed "not listed" entry. Each item's Action string holds
 * a tag and '|'-separated fields. DoExecute dispatches on that tag to installer download, MSDT,
 * browser, script and program launchers, and returns the outcome together with a shared
 * postRunOptionsList that script runs refill from their result XML. Installer downloads are
 * synchronous: DownloadFile blocks on _finishEvent until OnCompletedDownload writes _solveResult
 * and sets the event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using PELVOVANCare.Utilities;
using PELVOVANCare.Utilities.KeyUtilities;
using PELVOVANCare.Utilities.VCUtilities;
using PELVOVANCare.Utilities.VCUtilities.FileSecurity;
using PELVOVANCareToolkit;
using PELVOVANCareToolkit.APIs;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.AuditMode;
using PELVOVANCareToolkit.HighPrivilegeCommonFunc;
using PELVOVANCareToolkit.KnownPath;
using PELVOVANCareToolkit.Localization;
using PELVOVANCareToolkit.Logger;
using PELVOVANCareToolkit.Metrics;
using PELVOVANCareToolkit.PubSub;
using PELVOVANCareToolkit.StateManager;
using SolveAPI.Entities;

namespace SolveBL
{
    /// <summary>
    /// MEF export: the class is meant to be created by a composition container, which fills the
    /// [Import] fields below. Only DoExecute and GetTroubleshooterParameter re-resolve a null
    /// browser or common-function agent from AppCore themselves.
    /// </summary>
    [Export]
    public class SolveMgr
    {
        /// <summary>
        /// Element name of the troubleshooter section in Contacts.xml. LoadItemsLandingPage and
        /// IsContactSupport find it as a child through XMLWrapper, while GetLandingPageUrl selects
        /// it with XPath from the document element.
        /// </summary>
        const string LANDINGPAGE_NODE_NAME = "TroubleshooterSection";
        [Import]
        private IDownloadManager _downloadManager;
        [Import]
        private ILocalizationSupport _localizationSupport;
        [Import]
        private ILocalizationService _localization;
        [Import(typeof(IHighPrivilegeCommonFunc))]
        private IHighPrivilegeCommonFunc _commonFuncAgent;
        [Import]
        private ILaunchBrowser _iLaunchBrowser;

        /// <summary>
        /// Progress UI for one download. DownloadFile starts it, OnDownloadPercentChanged and
        /// DoCancel update it, and OnCompletedDownload ends it. Its IsCancel flag turns a failed
        /// download result into the user-cancel code.
        /// </summary>
        private OCAProgressBar _progressBar = new OCAProgressBar();
        /// <summary>
        /// The patch currently being downloaded. DownloadFile sets it before Download starts;
        /// OnCompletedDownload later reads its save path and CRC, and AddToUpdateHistory reads its
        /// title.
        /// </summary>
        private Patch _patchInfo;
        /// <summary>
        /// Handshake between DownloadFile and OnCompletedDownload. A new unsignalled event is made
        /// per download and DownloadFile waits on it. The completion handler sets it in its finally
        /// block, so the waiting thread resumes even when the handling throws.
        /// </summary>
        private AutoResetEvent _finishEvent = null;
        /// <summary>
        /// Result slot shared by the two sides of a download: OnCompletedDownload writes the
        /// outcome here and DownloadFile returns it after the wait. GetTSCategories also resets it
        /// and records a category file load failure in it.
        /// </summary>
        private int _solveResult = SolveEventArgs.SOLVE_SUCESS;

        /// <summary>
        /// Options offered after a run. The same list instance goes into every SolveEventArgs that
        /// DoExecute returns. Script results or the not-listed advisors refill it, and DoExecute
        /// prunes it or adds a fallback entry, so callers holding it see later changes.
        /// </summary>
        private List<TroubleshooterEntity> postRunOptionsList = new List<TroubleshooterEntity>();

        public SolveMgr()
        { }

        /// <summary>
        /// Reads DiagCategory.xml from the DTD folder and returns one category per row, in file
        /// order, named from the row's cat value. A row is skipped only when both cat and id are
        /// empty. A missing or unloadable file gives an empty list and the load-failure code in
        /// _solveResult; otherwise _solveResult is reset to success first.
        /// </summary>
        public List<TroubleshooterCategory> GetTSCategories()
        {
            _solveResult = SolveEventArgs.SOLVE_SUCESS;
            List<TroubleshooterCategory> categoryList = new List<TroubleshooterCategory>();

            string xmlFile = VCPathManager.DtdFolderPath + "DiagCategory.xml";
            XMLWrapper diagCategoryXml = new XMLWrapper();

            if ((File.Exists(xmlFile)) && (diagCategoryXml.LoadXmlFile(xmlFile)))
            {
                // Cursor-style walk: FirstChild2 positions on the first row, and a false return
                // from NextSibling2 ends the loop.
                diagCategoryXml.FirstChild2();
                do
                {
                    string category = diagCategoryXml.GetAttrValue("cat");
                    string catId = diagCategoryXml.GetAttrValue("id");
                    if ((string.IsNullOrEmpty(category)) && (string.IsNullOrEmpty(catId)))
                    {
                        // In a do-while, continue jumps to the NextSibling2 condition, so the
                        // cursor still advances past the skipped row.
                        continue;
                    }

                    categoryList.Add(new TroubleshooterCategory(category));

                } while (diagCategoryXml.NextSibling2());
            }
            else
            {
                _solveResult = SolveEventArgs.SOLVE_LOAD_CATEGORY_FILE_FAILURE;
            }

            return categoryList;
        }

        /// <summary>
        /// Adds downloadable installer items from the OCA index at OCAFilePath, which
        /// GetNewUpdatesForSupport refreshes. A child qualifies only when its Arch equals this OS's
        /// bitness, its Type is Advisor, its OS regex matches the version string, CategoryMatch
        /// finds it for the category and CheckOCAFileName accepts its FileName. Each match becomes
        /// an elevation-required entity with action "OCA|" + FileName, which DoExecute sends to
        /// UpdateInstaller. A missing or unreadable file adds nothing.
        /// </summary>
        public void LoadItemsFromOCAFile(List<TroubleshooterEntity> tsList, TroubleshooterCategory category)
        {
            bool result = false;
            string xmlFilePath = VCPathManager.OCAFilePath;
            if (File.Exists(xmlFilePath))
            {
                XMLWrapper xml = new XMLWrapper();

                result = xml.LoadXmlFile(xmlFilePath);
                if (result)
                {
                    OperatingSystem os = Environment.OSVersion;
                    // Version as Major.Minor.Build; Major 6, Minor 1 and Build 100 give "6.1.100".
                    // Each entry's OS attribute is a regular expression tested against this
                    // string, and IsMatch succeeds on a match anywhere in it unless the pattern is
                    // anchored.
                    String systemVersion = os.Version.Major.ToString() + "." + os.Version.Minor.ToString() + "." + os.Version.Build.ToString();

                    string systemType = string.Empty;
                    // Bitness is compared as text with the Arch attribute, so entries must use
                    // exactly "32" or "64".
                    if (!(Environment.Is64BitOperatingSystem))
                    {
                        systemType = "32";
                    }
                    else
                    {
                        systemType = "64";
                    }

                    int numOfChild = xml.NumChildren;
                    String strTitle = string.Empty;
                    String strDesc = string.Empty;
                    String fileName = string.Empty;
                    bool match = false;
                    XMLWrapper xmlChild;
                    Regex regexOS;

                    for (int i = 0; i < numOfChild; ++i)
                    {
                        match = false;
                        xmlChild = xml.GetChild(i);
                        if (null != xmlChild)
                        {
                            regexOS = new Regex(xmlChild.GetAttrValue("OS").ToString());
                            // The && chain runs left to right, so CategoryMatch, which fills
                            // strTitle and strDesc, runs only after the architecture, type and OS
                            // checks pass.
                            if ((xmlChild.GetAttrValue("Arch").ToString() == systemType)
                                && (xmlChild.GetAttrValue("Type") == "Advisor")
                                && (regexOS.IsMatch(systemVersion))
                                && (CategoryMatch(xmlChild, category.Name, ref strTitle, ref strDesc)))
                            {
                                fileName = xmlChild.GetAttrValue("FileName");
                                match = CheckOCAFileName(fileName);
                                if (match)
                                {
                                    // "OCA|" is the tag DoExecute looks for. The rest is the file
                                    // name or URL that DownloadFile resolves.
                                    tsList.Add(new TroubleshooterEntity(strTitle, strDesc, true, "OCA|" + fileName));
                                }
                            }
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Scans each subfolder of DtdFolderPath + category name and adds a script troubleshooter
        /// for every folder that holds diag.enc. The entity's action is the folder's full path with
        /// no tag, which DoExecute's final branch passes to LaunchScriptDiag. Any exception ends
        /// the scan silently and keeps the items already added.
        /// </summary>
        public void LoadItemsFromDTDFiles(List<TroubleshooterEntity> tsList, TroubleshooterCategory category)
        {
            string dtdFilePath = VCPathManager.DtdFolderPath + category.Name;
            bool result = false;
            if (Directory.Exists(dtdFilePath))
            {
                try
                {
                    DirectoryInfo dirs = new DirectoryInfo(dtdFilePath);
                    string strTitle, strDesc;
                    foreach (System.IO.DirectoryInfo d in dirs.GetDirectories())
                    {
                        strTitle = string.Empty;
                        string dtdResult = d.FullName + "\\diag.enc";
                        if (File.Exists(dtdResult))
                        {
                            string dtdXMLFilePath = d.FullName + "\\Config.xml";
                            string currentRegion = _localizationSupport.GetCurrentRegion();
                            bool isFileExist = File.Exists(dtdXMLFilePath);
                            // Without Config.xml, a folder is offered only in the US region. With
                            // it, the folder must yield a value for the current region or it is
                            // skipped.
                            if (!isFileExist)
                            {
                                if (!currentRegion.Equals("US"))
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                XMLWrapper dtdXML = new XMLWrapper();
                                bool bLoadXml = dtdXML.LoadXmlFile(dtdXMLFilePath);
                                if (!bLoadXml)
                                {
                                    continue;
                                }

                                dtdXML.GetRoot2();
                                // The value read here serves only as a culture name for choosing a
                                // label file below. The displayed title is taken later from the
                                // label XML's Name.
                                strTitle = dtdXML.GetChildAttriValueByDeffAttributes("SupportRegion", "Name", currentRegion, "DefaultLanguage");
                                if (string.IsNullOrEmpty(strTitle))
                                {
                                    continue;
                                }
                            }

                            string currentCulture = _localizationSupport.GetCurrentCultureName();
                            string dtdLabelFilePath = d.FullName + "\\mainUI." + currentCulture + ".xml";
                            // Label file fallback order: mainUI.<current culture>.xml, then
                            // mainUI.<region value>.xml (only when Config.xml exists), then
                            // mainUI.en-US.xml. With fr-FR missing and a region value of de-DE
                            // that exists, mainUI.de-DE.xml is used.
                            if ((isFileExist) && (!File.Exists(dtdLabelFilePath)))
                            {
                                dtdLabelFilePath = d.FullName + "\\mainUI." + strTitle + ".xml";
                            }

                            if (!File.Exists(dtdLabelFilePath))
                            {
                                dtdLabelFilePath = d.FullName + "\\mainUI.en-US.xml";
                            }

                            IConfigurationMgr configManager = AppCore.ApplicationService.GetInstanceOf<IConfigurationMgr>();
                            if (null != configManager)
                            {
                                // An item is added only when the configuration reports this
                                // advisors feature available and a label file exists. The label
                                // XML's Name and Description become the title and description.
                                if (configManager.IsFeatureAvailable("SonyAdvisors") && File.Exists(dtdLabelFilePath))
                                {
                                    XMLWrapper dtdLabelXML = new XMLWrapper();
                                    result = dtdLabelXML.LoadXmlFile(dtdLabelFilePath);
                                    if (result)
                                    {
                                        dtdLabelXML.GetRoot2();
                                        strTitle = dtdLabelXML.GetChildContent("Name");
                                        strDesc = dtdLabelXML.GetChildContent("Description");
                                        tsList.Add(new TroubleshooterEntity(strTitle, strDesc, false, d.FullName));
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Adds Windows troubleshooting packs for the category on OS version 6.1 or later.
        /// GetDiagnostics finds package folders, relative to the Windows folder, through
        /// WinDiag.xml and the system diagnostics index. Each package that WinDiag can open becomes
        /// an entity with action "WD|" + Windows folder + relative folder + \DiagPackage.diagpkg
        /// and the index's elevation flag. Errors, such as a missing index folder, are swallowed
        /// and leave the list as far as it got.
        /// </summary>
        public void LoadItemsFromWindows(List<TroubleshooterEntity> tsList, TroubleshooterCategory category)
        {
            string diagnosticsXML = VCPathManager.DtdFolderPath + "WinDiag.xml";
            OperatingSystem os = Environment.OSVersion;
            String systemVersion = os.Version.Major.ToString() + "." + os.Version.Minor.ToString() + "." + os.Version.Build.ToString();

            Version osVersion = new Version(systemVersion);
            Version win7Version = new Version("6.1");
            // "6.1.100" compares greater than "6.1" because the two-part Version has no build
            // component. "6.0.50" compares lower, and the method then adds nothing.
            if (osVersion >= win7Version)
            {
                try
                {
                    WinDiag diagPkg = new WinDiag();
                    List<FileItem> packageFiles = GetDiagnostics(diagnosticsXML, category);

                    KnownPathManager kpm = AppCore.ApplicationService.GetInstanceOf<KnownPathManager>();
                    foreach (FileItem item in packageFiles)
                    {
                        if (diagPkg.Create(item.FilePath + "\\DiagPackage.diagpkg"))
                        {
                            tsList.Add(new TroubleshooterEntity(diagPkg.GetName(), diagPkg.GetDesc(), item.RequiresElevation, "WD|" + kpm.GetKnownPath(KnownPathManager.PathEnum.WindowsFolderPath) + item.FilePath + "\\DiagPackage.diagpkg"));
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// For the Touch category only, lists each child of TroubleshooterSection/Category in the
        /// current language's Contacts.xml as a landing-page item. The Link attribute is used as
        /// both name and description.
        /// </summary>
        public void LoadItemsLandingPage(List<TroubleshooterEntity> tsList, TroubleshooterCategory category)
        {
            if (category.Name.Equals("Touch"))
            {
                VCCommonFunc func = VCCommonFunc.Instance;
                string contactNodePath = GetContactPath(func.LanguagePath);
                if (!string.IsNullOrEmpty(contactNodePath))
                {
                    XMLWrapper xmlNode = new XMLWrapper();
                    xmlNode.LoadXmlFile(contactNodePath);
                    if (null != xmlNode)
                    {
                        XMLWrapper rootNode = xmlNode.FindChild(LANDINGPAGE_NODE_NAME);
                        if (null != rootNode)
                        {

                            XMLWrapper categoryNode = rootNode.FindChild("Category");
                            if (null != categoryNode)
                            {
                                for (int i = 0; i < categoryNode.NumChildren; ++i)
                                {
                                    XMLWrapper childNode = categoryNode.GetChild(i);
                                    if (null != childNode)
                                    {
                                        // Two action shapes are built. With a Sub attribute:
                                        // "LandingPage|Tag:Sub|" + the URL attribute as stored.
                                        // Without it: "LandingPage|Tag|" + the decrypted URL.
                                        // DoExecute opens the last field directly when it is
                                        // non-empty; otherwise it builds a landing page from the
                                        // Tag or Tag:Sub field.
                                        if (!(string.IsNullOrEmpty(childNode.GetAttrValue("Sub"))))
                                        {
                                            tsList.Add(new TroubleshooterEntity(childNode.GetAttrValue("Link"),
                                                childNode.GetAttrValue("Link"),
                                                false,
                                                "LandingPage|" + childNode.Tag + ":" + childNode.GetAttrValue("Sub") + "|" + childNode.GetAttrValue("URL")));
                                        }
                                        else
                                        {
                                            string temp = string.Empty;
                                            // If decryption leaves temp empty, the action ends
                                            // with an empty URL field, which sends DoExecute to
                                            // the generated local landing page.
                                            Aes.DecryptString(childNode.GetAttrValue("URL"), ref temp);
                                            tsList.Add(new TroubleshooterEntity(childNode.GetAttrValue("Link"),
                                                childNode.GetAttrValue("Link"),
                                                false,
                                                "LandingPage|" + childNode.Tag + "|" + temp));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the touch calibration tool for the Touch category when its executable exists. The
        /// item requires elevation, and its action "ExtraExe|" + full path is handled by
        /// LaunchExtraExe.
        /// </summary>
        public void LoadItemsFromExtraExe(List<TroubleshooterEntity> tsList, TroubleshooterCategory category)
        {
            if (category.Name.Equals("Touch") &&
                File.Exists(Constants.TOUCH_CALIBRATION_FILE_PATH + Constants.TOUCH_CALIBRATION_FILE_NAME))
            {
                tsList.Add(new TroubleshooterEntity((string)_localization.GetLocalizedResource("", "07.00_Section_7"),
                (string)_localization.GetLocalizedResource("", "07.00_Section_7"),
                true,
                "ExtraExe|" + Constants.TOUCH_CALIBRATION_FILE_PATH + Constants.TOUCH_CALIBRATION_FILE_NAME));
            }
        }

        /// <summary>
        /// Returns true when the current language's Contacts.xml loads and has a
        /// TroubleshooterSection child. A failure is logged and returns false.
        /// </summary>
        public bool IsContactSupport()
        {
            bool bResult = false;
            try
            {
                VCCommonFunc func = VCCommonFunc.Instance;
                string contactNodePath = GetContactPath(func.LanguagePath);
                if (!string.IsNullOrEmpty(contactNodePath))
                {
                    XMLWrapper xmlNode = new XMLWrapper();
                    xmlNode.LoadXmlFile(contactNodePath);
                    if (null != xmlNode)
                    {
                        XMLWrapper rootNode = xmlNode.FindChild(LANDINGPAGE_NODE_NAME);
                        if (null != rootNode)
                        {
                            bResult = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ILogger logger = AppCore.ApplicationService.GetInstanceOf<ILogger>();
                logger.Log("Failed to judge whether contact is support: " + ex.Message, Category.Exception, Priority.Medium);
            }
            return bResult;
        }

        /// <summary>
        /// Appends the fixed localized "not listed" entry. Its action "NoListed|" + category name
        /// makes DoExecute replace the post-run options with LoadTSNoListAdvisors for that
        /// category.
        /// </summary>
        public void LoadItemNotListHere(List<TroubleshooterEntity> tsList, TroubleshooterCategory category)
        {
            string strNotList = _localization.GetLocalizedResource<string>(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_9");
            tsList.Add(new TroubleshooterEntity(strNotList, strNotList, false, "NoListed|" + category.Name));
        }

        /// <summary>
        /// Clears entityList and refills it with the generic advisors from LoadCommonAdvisors. The
        /// category name selects a search phrase that is already URL-encoded (spaces as %20) for
        /// the web support item; a name outside the switch leaves it empty. The category name is
        /// also passed on as the help topic. Always returns the success code.
        /// </summary>
        public int LoadTSNoListAdvisors(List<TroubleshooterEntity> entityList, String queryString)
        {
            int result = SolveEventArgs.SOLVE_SUCESS;
            string eSupportParam = string.Empty;

            switch (queryString)
            {
                case "Input":
                    eSupportParam = "Input%20and%20output";
                    break;
                case "Storage":
                    eSupportParam = "Storage%20and%20media";
                    break;
                case "Applications":
                    eSupportParam = "Software%20and%20applications";
                    break;
                case "Network":
                    eSupportParam = "Network%20and%20wireless";
                    break;
                case "System":
                    eSupportParam = "System%20settings";
                    break;
                case "Touch":
                    eSupportParam = "Touch%20and%20pen";
                    break;
            }

            if (null != entityList)
            {
                entityList.Clear();
            }

            LoadCommonAdvisors(entityList, eSupportParam, queryString);

            return result;
        }

        /// <summary>
        /// Removes entries whose Name equals name by ordinal string comparison. A null list is
        /// ignored.
        /// </summary>
        public void RemoveEntityByName(List<TroubleshooterEntity> tsList, string name)
        {
            if (null != tsList)
            {
                for (int i = 0; i < tsList.Count; i++)
                {
                    if (tsList[i].Name == name)
                    {
                        tsList.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Runs MSDT from System32 with -Path and the package path. Without elevation it starts the
        /// tool directly. With elevation it needs the admin service's named pipe, lets the VCAdmin
        /// process take the foreground and asks SolveAdminProxy to launch; it does nothing when the
        /// pipe or the event wait fails. The metric is logged either way, and success is returned
        /// in every case.
        /// </summary>
        public int LaunchWin7Diagnostic(string queryString, bool RequiresElevation)
        {
            int result = SolveEventArgs.SOLVE_SUCESS;
            KnownPathManager kpm = AppCore.ApplicationService.GetInstanceOf<KnownPathManager>();

            String msdtPath = kpm.GetKnownPath(KnownPathManager.PathEnum.System32FolderPath) + "\\MSDT";

            if (!RequiresElevation)
            {
                SolveCommonFunc.LaunchProgram(msdtPath, "-Path " + queryString, string.Empty, true);
            }
            else
            {
                bool isNamedPipeExist = VCCommonFunc.Instance.OpenVCAdminServic();
                if (isNamedPipeExist)
                {
                    AllowSetForegroundWindow();
                    SolveWCF.SolveAdminProxy clientProxy = new SolveWCF.SolveAdminProxy();
                    if (SolveWCF.SolveAdminProxy.WaitForEvent(ref clientProxy))
                    {
                        clientProxy.LaunchProgram(msdtPath, "-Path " + queryString, string.Empty, true);
                    }
                }
            }
            // The metric value is the package's folder name. For a path ending in
            // \Networking\DiagPackage.diagpkg, GetParent gives ...\Networking, and the text after
            // the last backslash is Networking.
            string strArgs = Directory.GetParent(queryString).ToString();
            MetricsController.LogItem("Troubleshooter", "WindowsTroubleshooter", strArgs.Substring(strArgs.LastIndexOf(@"\") + 1));

            return result;
        }

        /// <summary>
        /// Acts only when queryString contains the calibration tool's file name, compared
        /// case-insensitively; any other input returns success without doing anything. The tool
        /// starts from its own folder, and this method blocks until the tool exits.
        /// </summary>
        public int LaunchExtraExe(string queryString, bool RequiresElevation)
        {
            int result = SolveEventArgs.SOLVE_SUCESS;

            if (queryString.ToLowerInvariant().IndexOf(Constants.TOUCH_CALIBRATION_FILE_NAME.ToLowerInvariant()) > -1)
            {
                // Checked again at launch, separately from LoadItemsFromExtraExe's check. When the
                // file is missing, the localized message box is shown synchronously on the UI
                // dispatcher and the method still returns success.
                if (!File.Exists(Constants.TOUCH_CALIBRATION_FILE_PATH + Constants.TOUCH_CALIBRATION_FILE_NAME))
                {
                    AppCore.UIDispatcher.Invoke((Action)(() =>
                   {
                       string message = _localization.GetLocalizedResource<string>(null, "05.00_Message_12");
                       string caption = _localization.GetLocalizedResource<string>(null, "02.00_Logo_A");
                       MessageBox.Show(message, caption);
                   }), DispatcherPriority.Normal, null);
                    return result;
                }

                Process process = new Process();

                ProcessStartInfo startInfo = new ProcessStartInfo(Constants.TOUCH_CALIBRATION_FILE_NAME);

                if (RequiresElevation)
                {
                    // "runas" asks Windows for elevation. It is set only when elevation is
                    // required and the user is not in the Administrators group; admin users start
                    // the tool with the normal verb.
                    if (!VCCommonFunc.Instance.IsUserInAdminGroup())
                    {
                        startInfo.Verb = "runas";
                    }
                }
                startInfo.Arguments = string.Empty;
                startInfo.WorkingDirectory = Constants.TOUCH_CALIBRATION_FILE_PATH;
                startInfo.CreateNoWindow = false;
                process.StartInfo = startInfo;
                try
                {
                    process.Start();
                    process.WaitForExit();
                }
                catch (System.Exception ex)
                {
                    ILogger logger = AppCore.ApplicationService.GetInstanceOf<ILogger>();
                    logger.Log("Failed to launch extra exe: " + ex.Message, Category.Exception, Priority.Medium);
                }
                // Logged after the attempt, even when Start threw and the error was only logged.
                MetricsController.LogItem("Troubleshooter", "ExtraTroubleshooter", "TouchCalibration");
            }

            return result;
        }

        /// <summary>
        /// Entry point for "OCA|" items. It requires that the browser service allow a connection,
        /// that UAC not be disabled for a guest user (otherwise SOLVE_NEED_UAC_OPENNED), and that
        /// the admin service pipe open; DownloadFile then downloads and installs. If the connection
        /// is refused or the pipe doesn't open, success is returned and nothing happens.
        /// </summary>
        public int UpdateInstaller(string filePath, string title)
        {
            int result = SolveEventArgs.SOLVE_SUCESS;

            if (_iLaunchBrowser.IsConnectionAllowed(true, true))
            {
                if (!SolveCommonFunc.IsUACDisableUnderGuestUser())
                {
                    bool isNamedPipeExist = VCCommonFunc.Instance.OpenVCAdminServic();
                    if (isNamedPipeExist)
                    {
                        AllowSetForegroundWindow();
                        result = DownloadFile(filePath, title);
                    }
                }
                else
                {
                    result = SolveEventArgs.SOLVE_NEED_UAC_OPENNED;
                }
            }

            return result;
        }

        /// <summary>
        /// Runs a "prog|fullPath|args|startIn" action built by LoadResultItems. After Split('|'),
        /// index 1 is the program, 2 the arguments and 3 the start folder, so the action needs all
        /// four fields. RunDll32 commands (case-sensitive match) and unrecognized programs go to
        /// SolveCommonFunc.LaunchProgram. Programs whose path contains rstrui.exe, vhd.exe or
        /// msconfig run through the decrypted launcher batch file via
        /// CreateProcessInConsoleSession.
        /// </summary>
        public int LaunchDiagInCurrentSession(string scriptPath)
        {
            int result = SolveEventArgs.SOLVE_SUCESS;

            string[] strPathArray = scriptPath.Split('|');

            string strStartPath = string.Empty;
            string strProgramPath = string.Empty;
            string strArguments = string.Empty;

            if (strPathArray[1].IndexOf("RunDll32") != -1)
            {
                SolveCommonFunc.LaunchProgram(strPathArray[1], strPathArray[2], strPathArray[3], true);
            }
            else
            {
                FileSecurityManager fsManager = new FileSecurityManager();
                // The launcher batch file is decrypted to a temporary path for this call. It is
                // deleted at the end of the else block, after whichever branch ran.
                string tempFilePath = fsManager.GetDecryptFilePath(VCPathManager.LaunchProcessBatPath);

                if (strPathArray[1].ToLowerInvariant().IndexOf("rstrui.exe") != -1)
                {
                    strProgramPath = strPathArray[1].Replace("\"", "");
                    if (!(string.IsNullOrEmpty(strProgramPath)))
                    {
                        try
                        {
                            // The start folder is the program's folder. If no parent can be taken
                            // from the path, System32 is used.
                            strStartPath = Directory.GetParent(strProgramPath).ToString();
                        }
                        catch (System.Exception)
                        {
                            strStartPath = @"c:\windows\System32";
                        }

                        strArguments = strProgramPath + " " + strPathArray[2];

                        _commonFuncAgent.CreateProcessInConsoleSession(tempFilePath, strArguments, strStartPath,true);
                    }
                }
                else if (strPathArray[1].ToLowerInvariant().IndexOf("vhd.exe") != -1)
                {
                    strProgramPath = strPathArray[1].Replace("\"", "");
                    strArguments = strPathArray[2].Replace("\"", "");

                    if (!(string.IsNullOrEmpty(strProgramPath)))
                    {
                        if (!File.Exists(strProgramPath))
                        {
                            // If the listed vhd.exe path doesn't exist, the registered VHDPath is
                            // tried. The start folder stays empty when that file is missing too.
                            strProgramPath = ExternalAPPpathManager.Instance.VHDPath;
                        }

                        if (File.Exists(strProgramPath))
                        {
                            strStartPath = Directory.GetParent(strProgramPath).ToString();
                        }

                        strArguments = "\"" + strProgramPath + "\"" + " " + strArguments;

                        _commonFuncAgent.CreateProcessInConsoleSession(tempFilePath, strArguments, strStartPath, true);
                    }
                }
                else if (strPathArray[1].ToLowerInvariant().IndexOf("msconfig") != -1)
                {
                    strProgramPath = strPathArray[1].Replace("\"", "");
                    strStartPath = @"c:\windows\System32";
                    // The program field is treated as a bare name: "msconfig" becomes
                    // c:\windows\System32\msconfig.exe, which is quoted and followed by the
                    // arguments.
                    strProgramPath = strStartPath + "\\" + strProgramPath + ".exe";
                    strArguments = "\"" + strProgramPath + "\" " + strPathArray[2];

                    _commonFuncAgent.CreateProcessInConsoleSession(tempFilePath, strArguments, strStartPath, true);
                }
                else
                {
                    SolveCommonFunc.LaunchProgram(strPathArray[1], strPathArray[2], strPathArray[3], true);
                }
                fsManager.DeleteDecryptFile(tempFilePath);
            }

            return result;
        }

        /// <summary>
        /// Runs the encrypted VBScript troubleshooter in folder scriptPath and loads its follow-up
        /// options. It deletes a stale diag.vbs, decrypts diag.enc to diag.vbs, logs the folder
        /// name and decrypts the culture's result strings. It then runs cscript through the
        /// launcher batch in the console session with scriptPath as working folder, deletes the
        /// decrypted files and fills otherOptions from DTDResult.xml. A missing diag.enc or failed
        /// decryption returns early with otherOptions unchanged. Every path returns the success
        /// code.
        /// </summary>
        public int LaunchScriptDiag(string scriptPath, List<TroubleshooterEntity> otherOptions)
        {
            String strcmd1 = string.Empty;
            bool IsEngLoadFailure = false;
            string dtdEncFile = scriptPath + "\\diag.enc";
            string dtdDecFile = scriptPath + "\\diag.vbs";
            int result = SolveEventArgs.SOLVE_SUCESS;

            try
            {
                // A plain diag.vbs left from earlier is removed before decrypting, so the script
                // is written fresh. Deletion errors are ignored.
                if (File.Exists(dtdDecFile))
                {
                    File.Delete(dtdDecFile);
                }
            }
            catch (System.Exception)
            {
            }

            if (!(File.Exists(dtdEncFile)))
            {
                return result;
            }

            bool decryptDTDResult = Aes.DecryptFile(dtdEncFile, dtdDecFile);
            if (!(decryptDTDResult))
            {
                return result;
            }

            MetricsController.LogItem("Troubleshooter", "DTDScript", scriptPath.Substring(scriptPath.LastIndexOf(@"\") + 1));

            String decryptedResultPath = string.Empty;
            // Prepares Result.<culture>.xml beside the script (see DecryptResultXML).
            // decryptedResultPath is set only when a culture-specific encrypted file existed, and
            // that is the file deleted after the run.
            DecryptResultXML(scriptPath, VCCommonFunc.Instance.CultureFolder, ref decryptedResultPath);

            if (IsEngLoadFailure)
            {
                strcmd1 = "cscript.exe " + "\"" + dtdDecFile + "\" 0 " + "en-US";
            }
            else
            {
                // The script receives its own path, 0 and the culture folder name, e.g.
                // cscript.exe "<folder>\diag.vbs" 0 fr-FR.
                strcmd1 = "cscript.exe " + "\"" + dtdDecFile + "\" 0 " + VCCommonFunc.Instance.CultureFolder;
            }

            FileSecurityManager fsManager = new FileSecurityManager();
            string tempFilePath = fsManager.GetDecryptFilePath(VCPathManager.LaunchProcessBatPath);

            // Runs through the decrypted launcher batch file. The batch copy is deleted as soon as
            // this call returns.
            _commonFuncAgent.CreateProcessInConsoleSession(tempFilePath, strcmd1, scriptPath, true);
            fsManager.DeleteDecryptFile(tempFilePath);
            try
            {
                DeleteFile(decryptedResultPath);
                if (File.Exists(dtdDecFile))
                {
                    File.Delete(dtdDecFile);
                }
            }
            catch (System.Exception)
            {
            }

            if (null != otherOptions)
            {
                otherOptions.Clear();
            }
            // The DTDResult.xml written by the script becomes the new post-run options.
            // LoadResultItems' own return code, including its no-items code, is not passed back
            // from here.
            LoadResultItems(otherOptions, scriptPath);

            return result;
        }

        /// <summary>
        /// Refreshes the OCA index read by LoadItemsFromOCAFile by downloading &lt;model
        /// name&gt;.xml from urlOfSelfHealInVOU into OCAFilePath. It runs only when the internet is
        /// connected and a download manager was imported. The existing index is deleted first
        /// (errors ignored), so the old copy is not kept during the download.
        /// </summary>
        public void GetNewUpdatesForSupport()
        {
            string strModel = string.Empty;
            _commonFuncAgent.GetModelName(ref strModel);
            string fileName = strModel + ".xml";

            if (_commonFuncAgent.IsInternertConnected())
            {
                if (_downloadManager != null)
                {
                    if (File.Exists(VCPathManager.OCAFilePath))
                    {
                        try
                        {
                            File.Delete(VCPathManager.OCAFilePath);
                        }
                        catch
                        { }
                    }
                    _downloadManager.DownLoadXmlFile(VCPathManager.urlOfSelfHealInVOU + "/" + fileName, VCPathManager.OCAFilePath);
                }
            }

            return;
        }

        /// <summary>
        /// Runs one troubleshooter according to the tag in its Action string and reports the
        /// outcome. The first branch whose tag appears anywhere in the action wins, and Replace
        /// strips every occurrence of that tag; an action with no known tag is treated as a script
        /// folder path. bReleaseLock is set false in the NoListed and script branches, which refill
        /// postRunOptionsList. bHasLock is set false when this method releases the UI lock itself
        /// before opening a web page. Exceptions are swallowed and the result so far is returned.
        /// </summary>
        public SolveEventArgs DoExecute(TroubleshooterEntity troubleshooter, bool bRemove, ref bool bReleaseLock, ref bool bHasLock)
        {
            string queryString = string.Empty;
            string action = string.Empty;
            string msg = string.Empty;
            int result = SolveEventArgs.SOLVE_SUCESS;
            SolveEventArgs eventArgs = new SolveEventArgs();

            try
            {
                // The action is taken with ToString. An empty action skips all dispatch, the
                // bRemove handling, the fallback entry and the registry step, and returns success
                // with the current options.
                action = troubleshooter.Action.ToString();

                if (!(string.IsNullOrEmpty(action)))
                {
                    if (action.IndexOf("OCA|") >= 0)
                    {
                        queryString = action.Replace("OCA|", "");
                        result = UpdateInstaller(queryString, troubleshooter.Name);
                    }
                    else if (action.IndexOf("WD|") >= 0)
                    {
                        string diagPkg = action.Replace("WD|", "");
                        result = LaunchWin7Diagnostic(diagPkg, troubleshooter.RequiresElevation);
                    }
                    else if (action.IndexOf("LandingPage|") >= 0)
                    {
                        string page = string.Empty;

                        string[] arr = action.Replace("LandingPage|", "").Split('|');
                        // After the tag is stripped, arr[0] is "Tag" or "Tag:Sub" and arr[1] is
                        // the URL field from LoadItemsLandingPage. Without a second field nothing
                        // happens.
                        if (arr.Length > 1)
                        {
                            if (null == _iLaunchBrowser)
                            {
                                _iLaunchBrowser = AppCore.ApplicationService.GetInstanceOf<ILaunchBrowser>();
                            }

                            if (_iLaunchBrowser.IsConnectionAllowed(true, true))
                            {
                                // A non-empty URL field is opened as is. An empty one means the
                                // page is generated locally from the Contacts.xml landing-page URL
                                // plus query parameters for the tag.
                                page = arr[1];

                                if (!string.IsNullOrEmpty(page))
                                {
                                    _iLaunchBrowser.LaunchBrowser(page);
                                    MetricsController.LogItem("Troubleshooter", "ConstantURLTroubleshooter", page);
                                }
                                else
                                {
                                    string URL = GetLandingPageUrl(arr[0]);

                                    if (!string.IsNullOrEmpty(URL))
                                    {
                                        ILogger logger = AppCore.ApplicationService.GetInstanceOf<ILogger>();
                                        logger.Log("Performance Troubleshooter:" + URL, Category.Information, Priority.Medium);
                                        // ReplaceURLInLocalPage writes the filled template to
                                        // LocalPageTemp, and Process.Start then opens that file
                                        // with its associated program.
                                        ReplaceURLInLocalPage(URL);
                                        Process.Start(VCPathManager.LocalPageTemp);
                                        MetricsController.LogItem("Troubleshooter", "LandingPageTroubleshooter", URL);
                                    }
                                }
                            }
                        }
                    }
                    else if (action.IndexOf("ExtraExe|") >= 0)
                    {
                        queryString = action.Replace("ExtraExe|", "");
                        result = LaunchExtraExe(queryString, troubleshooter.RequiresElevation);
                    }
                    else if (action.IndexOf("NoListed|") >= 0)
                    {
                        string category = action.Replace("NoListed|", "");
                        // The not-listed entry replaces the post-run options with the generic
                        // advisors for its category, and bReleaseLock is set false, as in the
                        // script branch.
                        result = LoadTSNoListAdvisors(postRunOptionsList, category);
                        bReleaseLock = false;
                    }
                    else if (action.IndexOf("web|") >= 0)
                    {
                        queryString = action.Replace("web|", "");
                        if (!string.IsNullOrEmpty(queryString))
                        {
                            if (null != _iLaunchBrowser)
                            {
                                // The UI lock is released before the browser opens, and bHasLock
                                // reports this to the caller. No page opens when no browser
                                // service is available, though the backstage metric below is still
                                // logged for a matching URL (case-insensitive via ToLower).
                                if (AppCore.StateManager.IsLocked(LockType.UI))
                                {
                                    AppCore.StateManager.ReleaseLock(LockType.UI);
                                    bHasLock = false;
                                }
                                _iLaunchBrowser.LaunchBrowser(queryString);
                            }
                            if (queryString.ToLower().Contains("backstage"))
                            {
                                MetricsController.LogItem("Troubleshooter", "Backstage", "Click");
                            }
                        }
                    }
                    else if (action.IndexOf("prog|") >= 0)
                    {
                        result = LaunchDiagInCurrentSession(action);
                    }
                    else if (action.IndexOf("text|") >= 0)
                    {
                        result = SolveEventArgs.SOLVE_SUCESS_SHOW_MESSAGE;
                        // The text is shown as a message, with '*' marking line breaks:
                        // "text|Close apps*Restart" shows "Close apps" and "Restart" on two lines.
                        msg = action.Replace("text|", "").Replace("*", "\n");
                    }
                    else if (action.IndexOf("help|") >= 0)
                    {
                        // "help|" is replaced with a space, so "help|Touch" yields " Touch" with a
                        // leading space. Mode 1 is used for help topics and mode 2 for help paths,
                        // and both then call WaitForProgramExist for HelpPane.
                        queryString = action.Replace("help|", " ");
                        VCCommonFunc func = VCCommonFunc.Instance;
                        func.LaunchWindowsHelp(queryString, 1);

                        SolveCommonFunc.WaitForProgramExist("HelpPane");
                    }
                    else if (action.IndexOf("helpPath|") >= 0)
                    {
                        queryString = action.Replace("helpPath|", "");
                        VCCommonFunc func = VCCommonFunc.Instance;
                        func.LaunchWindowsHelp(queryString, 2);

                        SolveCommonFunc.WaitForProgramExist("HelpPane");
                    }
                    else
                    {
                        result = LaunchScriptDiag(action, postRunOptionsList);
                        bReleaseLock = false;
                    }

                    // Removal by name happens after dispatch. When a script run has just refilled
                    // the list, the item is removed from the new options.
                    if (bRemove)
                    {
                        RemoveEntityByName(postRunOptionsList, troubleshooter.Name);
                    }

                    // An empty options list gets one localized fallback entry with an empty
                    // action, except after landing-page actions. The entry needs _localization, so
                    // nothing is added when that import is missing.
                    if ((postRunOptionsList.Count == 0) && (null != _localization) && (!action.StartsWith("LandingPage")))
                    {
                        postRunOptionsList.Add(new TroubleshooterEntity(
                            _localization.GetLocalizedResource<string>(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_10"),
                            _localization.GetLocalizedResource<string>(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_11"),
                            false,
                            ""));
                    }

                    // Outside audit mode, the UploadNow registry value is set to "1" after every
                    // non-empty action, whatever the result.
                    IAuditMode mode = AppCore.ApplicationService.GetInstanceOf<IAuditMode>();
                    if ((null != _commonFuncAgent) && (null != mode) && (!mode.IsInAuditMode()))
                    {
                        _commonFuncAgent.SetRegistryValue("UploadNow", "1");
                    }
                }
            }
            catch
            { }

            eventArgs.SolveResult = result;
            eventArgs.MessageToShow = msg;
            eventArgs.PostRunOptions = postRunOptionsList;

            return eventArgs;
        }

        /// <summary>
        /// Loads the current language's Contacts.xml into an XmlDocument and returns the first node
        /// matching nodeName as an XPath relative to the document element. It returns null when the
        /// path is empty, the file fails to load or nothing matches. XmlResolver is null, so
        /// external resources referenced by the file are not fetched.
        /// </summary>
        private XmlNode LoadContactNode(string nodeName)
        {
            XmlNode node = null;
            try
            {
                VCCommonFunc func = VCCommonFunc.Instance;
                string contactNodePath = GetContactPath(func.LanguagePath);
                if (!string.IsNullOrEmpty(contactNodePath))
                {
                    XmlDocument xmlNode = new XmlDocument();
                    xmlNode.XmlResolver = null;
                    xmlNode.Load(contactNodePath);
                    node = xmlNode.DocumentElement.SelectSingleNode(nodeName);
                }
            }
            catch
            { }

            return node;
        }

        /// <summary>
        /// Fills a local HTML template with a landing-page URL and its query values and writes the
        /// result to LocalPageTemp. The template is LocalSubPage when the URL contains
        /// "Subcategory" anywhere, otherwise LocalPage. The URL must contain '?', which
        /// GetLandingPageUrl always adds. Any exception is logged and the page is not written.
        /// </summary>
        private void ReplaceURLInLocalPage(string URLPath)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (URLPath.Contains("Subcategory"))
                {
                    using (StreamReader reader = new StreamReader(VCPathManager.LocalSubPage))
                    {
                        sb.Append(reader.ReadToEnd());
                        reader.Close();
                    }
                }
                else
                {
                    using (StreamReader reader = new StreamReader(VCPathManager.LocalPage))
                    {
                        sb.Append(reader.ReadToEnd());
                        reader.Close();
                    }
                }

                // The text before '?' replaces $URLVlu$. "base?Redirect=a&Region=R1" puts base
                // there and then sets the redirect value to a and the region value to R1.
                string[] arr = URLPath.Split('?');
                sb.Replace("$URLVlu$", arr[0]);

                string[] arr1 = arr[1].Split('&');
                // Each placeholder defaults to the literal text "null". The default stays when the
                // key is absent or its value is empty.
                string redirectVlu = "null";
                string regionVlu = "null";
                string languageVlu = "null";
                string language1Vlu = "null";
                string modelVlu = "null";
                string subVlu = "null";
                string categoryVlu = "null";
                string productCodeVlu = "null";
                string serialVlu = "null";

                for (int i = 0; i < arr1.Length; i++)
                {
                    // Each pair is split at '='. Inside the switch, continue moves the for loop on
                    // to the next pair, and unknown keys fall to default and are ignored.
                    string[] arr2 = arr1[i].Split('=');
                    switch (arr2[0])
                    {
                        case "Redirect":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            redirectVlu = arr2[1];
                            break;
                        case "Region":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            regionVlu = arr2[1];
                            break;
                        case "OSLanguage":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            languageVlu = arr2[1];
                            break;
                        case "OSLanguage1":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            language1Vlu = arr2[1];
                            break;
                        case "ModelName":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            modelVlu = arr2[1];
                            break;
                        case "Category":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            categoryVlu = arr2[1];
                            break;
                        case "Subcategory":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            subVlu = arr2[1];
                            break;
                        case "ProductCode":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            productCodeVlu = arr2[1];
                            break;
                        case "Serial":
                            if (string.IsNullOrEmpty(arr2[1]))
                            {
                                continue;
                            }
                            serialVlu = arr2[1];
                            break;
                        default:
                            break;
                    }
                }

                sb.Replace("$redirectVlu$", redirectVlu);
                sb.Replace("$regionVlu$", regionVlu);
                sb.Replace("$languageVlu$", languageVlu);
                sb.Replace("$language1Vlu$", language1Vlu);
                sb.Replace("$modelNameVlu$", modelVlu);
                sb.Replace("$SubcategoryVlu$", subVlu);
                sb.Replace("$categoryVlu$", categoryVlu);
                sb.Replace("$productCodeVlu$", productCodeVlu);
                sb.Replace("$serialVlu$", serialVlu);

                // The old temp page is deleted and a new one written with WriteLine, so the file
                // ends with an extra line break. The using block disposes the writer after its
                // explicit Close.
                string tempPageFile = VCPathManager.LocalPageTemp;
                if (File.Exists(tempPageFile))
                {
                    File.Delete(tempPageFile);
                }

                StreamWriter sw = new StreamWriter(tempPageFile);
                using (sw)
                {
                    sw.WriteLine(sb);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (System.Exception ex)
            {
                ILogger logger = AppCore.ApplicationService.GetInstanceOf<ILogger>();
                logger.Log("Failed to Replace URL In Local Page : " + ex.Message, Category.Exception, Priority.Medium);
            }
        }

        /// <summary>
        /// Builds VCProgramDataPath + Contact\ + the part of path from its last "langregion" (any
        /// case) + \Contacts.xml. For X\LangRegion\R1 this is Contact\LangRegion\R1\Contacts.xml
        /// under the data folder. Without the marker the middle part is empty, giving Contact\
        /// followed by \Contacts.xml.
        /// </summary>
        private string GetContactPath(string path)
        {
            String contactNodePath = string.Empty;

            string sonyPortalPath = string.Empty;

            int pos = path.LastIndexOf("langregion", StringComparison.CurrentCultureIgnoreCase);

            if (pos != -1)
            {
                sonyPortalPath = path.Substring(pos);
            }

            StringBuilder sbPath = new StringBuilder(VCPathManager.VCProgramDataPath);
            sbPath.Append("Contact\\");
            sbPath.Append(sonyPortalPath);
            sbPath.Append("\\Contacts.xml");
            contactNodePath = sbPath.ToString();

            return contactNodePath;
        }

        /// <summary>
        /// Returns the inner text of the first direct child of node whose Name equals childName. It
        /// returns empty when node is null or no child matches. Every child is cast to XmlElement,
        /// so the node's children are expected to be elements only.
        /// </summary>
        public string GetChildContent(XmlNode node, string childName)
        {
            string result = string.Empty;
            XmlNodeList nodes = null;

            if (null != node)
            {
                nodes = node.ChildNodes;
                if (null != nodes)
                {
                    XmlElement element = null;
                    foreach (XmlNode n in nodes)
                    {
                        element = (XmlElement)n;
                        if (element.Name == childName)
                        {
                            result = element.InnerText;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the landing-page address for a Tag or Tag:Sub value. It reads the
        /// TroubleshooterSection node, has AnalyzeLandingPageNode decrypt it in place and read its
        /// UrlValue, then appends "?" and GetTroubleshooterParameter's query string. It returns
        /// empty when the node is missing, decryption fails or any step throws (logged).
        /// </summary>
        private string GetLandingPageUrl(string troubleshooter)
        {
            string URL = string.Empty;
            try
            {
                XmlNode node = LoadContactNode(LANDINGPAGE_NODE_NAME);
                if (null != node)
                {
                    AnalyzeLandingPageNode analyzeLPNode = new AnalyzeLandingPageNode();
                    if (analyzeLPNode.DecryptLandingPageNode(ref node))
                    {
                        URL = analyzeLPNode.GetLandingPageURL(node, "UrlValue");
                    }

                    if (!string.IsNullOrEmpty(URL))
                    {
                        URL = URL + "?" + GetTroubleshooterParameter(node, troubleshooter);
                    }
                }
            }
            catch (System.Exception ex)
            {
                ILogger logger = AppCore.ApplicationService.GetInstanceOf<ILogger>();
                logger.Log("Failed to Get Landing Page Url : " + ex.Message, Category.Exception, Priority.Medium);
            }

            return URL;
        }

        /// <summary>
        /// Builds the landing-page query string. It contains Redirect from the node, Region, OS
        /// language, full culture and model name, then Category and an optional Subcategory from
        /// the tag, then ProductCode and Serial when the node's properties ask for them. It returns
        /// empty when node is null. Values are appended without URL encoding.
        /// </summary>
        private string GetTroubleshooterParameter(XmlNode node, string troubleshooter)
        {
            string queryString = string.Empty;

            string destination = string.Empty;
            string model = string.Empty;
            string language = string.Empty;
            string language1 = string.Empty;
            string region = string.Empty;
            string productCode = string.Empty;
            string serialNo = string.Empty;

            if (null == _commonFuncAgent)
            {
                _commonFuncAgent = AppCore.ApplicationService.GetInstanceOf<IHighPrivilegeCommonFunc>();
            }

            _commonFuncAgent.GetModelName(ref model);

            LocalizationSupport localSupport = new LocalizationSupport();
            region = localSupport.GetCurrentRegion();
            String strCurrentCulture = System.Globalization.CultureInfo.CurrentUICulture.ToString();
            // The language is the culture name before its first '-': en-US gives en, while
            // language1 keeps en-US.
            language = strCurrentCulture.Substring(0, strCurrentCulture.IndexOf("-"));
            language1 = strCurrentCulture;

            _commonFuncAgent.GetSerialNumber(ref serialNo);

            XmlElement landingPage = null;
            XmlNodeList childNodes = null;

            if (null != node)
            {
                AnalyzeLandingPageNode analyzeLPNode = new AnalyzeLandingPageNode();

                landingPage = (XmlElement)node;
                childNodes = node.ChildNodes;

                if ((null != landingPage) && (null != childNodes))
                {
                    destination = analyzeLPNode.GetChildContent(node, "Redirect");

                    queryString = "Redirect" + "=" + destination +
                        "&" + "Region" + "=" + region +
                        "&" + "OSLanguage" + "=" + language +
                        "&" + "OSLanguage1" + "=" + language1 +
                        "&" + "ModelName" + "=" + model;

                    // The tag is split at ':'. "Touch:Pen" adds Category=Touch&Subcategory=Pen,
                    // and plain "Touch" adds only Category=Touch. Split always returns at least
                    // one element, so one of the two branches runs.
                    string[] category = troubleshooter.Split(':');
                    if (category.Length > 1)
                    {
                        queryString += "&" + "Category" + "=" + category[0] + "&" + "Subcategory" + "=" + category[1];
                    }
                    else if (category.Length == 1)
                    {
                        queryString += "&" + "Category" + "=" + category[0];
                    }

                    if (analyzeLPNode.IsPostArgbyProperty(landingPage, "ProductCode"))
                    {
                        if (!string.IsNullOrEmpty(serialNo))
                        {
                            // ProductCode is the first 8 characters of the serial number, or empty
                            // when no serial was read; the key is added even with an empty value.
                            productCode = serialNo.Substring(0, 8);
                        }
                        queryString += "&" + "ProductCode" + "=" + productCode;
                    }

                    if (analyzeLPNode.IsPostArgbyProperty(landingPage, "Serial"))
                    {
                        queryString += "&" + "Serial" + "=" + serialNo;
                    }
                }


            }

            return queryString;
        }

        /// <summary>
        /// Looks up an application's registered path by key. appPath always receives the lookup
        /// result, and true is returned only when that path is non-empty and the file exists.
        /// </summary>
        public bool GetOldAppPath(string key, ref string appPath)
        {
            bool retValue = false;

            appPath = ExternalAPPpathManager.Instance.GetPathOfAPP(key);
            if ((string.Empty != appPath) && (File.Exists(appPath)))
            {
                retValue = true;
            }

            return retValue;
        }

        /// <summary>
        /// Resolves partialPath against Program Files, the 64-bit Program Files and the system
        /// folder, in that order, and returns the first file that exists. If a known path can't be
        /// read, its prefix stays empty and partialPath is tested as given, relative to the current
        /// directory. With no match, fullPath is empty and false is returned. App\Tool.exe found
        /// only under the 64-bit folder yields that full path.
        /// </summary>
        public bool IsNewPathValid(string partialPath, ref string fullPath)
        {
            bool retValue = true;

            string x86Path = String.Empty;
            string x64Path = String.Empty;
            string systemPath = String.Empty;

            KnownPathManager findPath = new KnownPathManager();
            try
            {
                x86Path = findPath.GetKnownPath(KnownPathManager.PathEnum.ProgramFiles) + "\\";
            }
            catch
            { }
            try
            {
                x64Path = findPath.GetKnownPath(KnownPathManager.PathEnum.X64ProgramFiles) + "\\";
            }
            catch
            { }
            try
            {
                systemPath = findPath.GetKnownPath(KnownPathManager.PathEnum.SystemFolderPath) + "\\";
            }
            catch
            { }

            x86Path += partialPath;
            x64Path += partialPath;
            systemPath += partialPath;

            if (File.Exists(x86Path))
            {
                fullPath = x86Path;
            }
            else if (File.Exists(x64Path))
            {
                fullPath = x64Path;
            }
            else if (File.Exists(systemPath))
            {
                fullPath = systemPath;
            }
            else
            {
                fullPath = string.Empty;
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Finds the manual link in the validated Contacts.xml. For each root child whose Key
        /// matches the expected key (ignoring case), it scans that child's groups for Id Manual and
        /// decrypts the Url child's Value. The outer loop keeps going after a match, so a later
        /// matching child overwrites the URL. Any failure returns whatever was found so far, or
        /// empty.
        /// </summary>
        public string GetPELVOVANManualUrl()
        {
            string xmlFilePath = GetContactXMLFilePath();
            string key = string.Empty;
            string manualUrl = string.Empty;

            try
            {
                if ((!string.IsNullOrEmpty(xmlFilePath)) && File.Exists(xmlFilePath))
                {
                    XMLWrapper xml = new XMLWrapper();
                    XMLWrapper group = null;
                    XMLWrapper linkNode = null;
                    String id = string.Empty;

                    xml.LoadXmlFile(xmlFilePath);
                    xml.GetRoot2();

                    for (int i = 0; i < xml.NumChildren; ++i)
                    {
                        // The wrapper is used as a cursor: GetChild2 moves onto child i, and each
                        // path through the loop returns to the root with GetRoot2, so the next
                        // index is taken from the root again.
                        if (!(xml.GetChild2(i)))
                        {
                            xml.GetRoot2();
                            continue;
                        }

                        key = xml.GetAttrValue("Key");
                        if (string.Equals(key, "MyPELVOVAN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Here NumChildren and GetChild refer to the matched child, because
                            // the cursor sits on it.
                            for (int j = 0; j < xml.NumChildren; ++j)
                            {
                                group = xml.GetChild(j);
                                id = group.GetAttrValue("Id");
                                if (string.Equals(id, "Manual", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    linkNode = group.GetChildWithTag("Url");
                                    Aes.DecryptString(linkNode.GetAttrValue("Value"), ref manualUrl);
                                    break;
                                }
                            }
                        }
                        xml.GetRoot2();
                    }
                }
            }
            catch
            { }

            return manualUrl;
        }

        /// <summary>
        /// Finds the web support link. In the first root child whose Key is "OnTheWeb"
        /// (case-sensitive), the first group whose Image value is one of three support icon names
        /// has its Url Value decrypted. The outer loop stops after that child whether or not a
        /// group matched. The result is empty when Contacts.xml can't be validated or nothing
        /// matches.
        /// </summary>
        public string GetSupportUrl()
        {
            string xmlFilePath = GetContactXMLFilePath();
            string key = string.Empty;
            string supportUrl = string.Empty;

            try
            {
                if ((!string.IsNullOrEmpty(xmlFilePath)) && File.Exists(xmlFilePath))
                {
                    XMLWrapper xml = new XMLWrapper();
                    XMLWrapper group = null;
                    XMLWrapper linkNode = null;
                    string supportIconPath = string.Empty;

                    xml.LoadXmlFile(xmlFilePath);
                    xml.GetRoot2();

                    for (int i = 0; i < xml.NumChildren; ++i)
                    {
                        if (!(xml.GetChild2(i)))
                        {
                            xml.GetRoot2();
                            continue;
                        }

                        key = xml.GetAttrValue("Key");
                        if ("OnTheWeb" == key)
                        {
                            for (int j = 0; j < xml.NumChildren; ++j)
                            {
                                group = xml.GetChild(j);
                                linkNode = group.GetChildWithTag("Image");
                                supportIconPath = linkNode.GetAttrValue("Value");
                                if (("support_icon.png" == supportIconPath)
                                    || ("eSupport.png" == supportIconPath)
                                    || ("eSupport_cn.png" == supportIconPath))
                                {
                                    linkNode = group.GetChildWithTag("Url");
                                    Aes.DecryptString(linkNode.GetAttrValue("Value"), ref supportUrl);
                                    break;
                                }
                            }
                            break;
                        }
                        xml.GetRoot2();
                    }
                }
            }
            catch
            { }

            return supportUrl;
        }

        /// <summary>
        /// Decides whether an OCA entry belongs to categoryName and supplies its title and
        /// description. With a Categories child, it picks the first culture block whose Code equals
        /// the current culture with '-' turned into '_', ignoring case (fr-FR matches FR_fr). It
        /// then looks only inside that block for an item whose Type is the category. Without
        /// Categories, the entry's own Category, Title and Desc are used. strTitle and strDesc
        /// change only on a match.
        /// </summary>
        private bool CategoryMatch(XMLWrapper Node, string categoryName, ref string strTitle, ref string strDesc)
        {
            bool result = false;
            XMLWrapper xmlCategories = null;
            XMLWrapper xmlChild = null;
            XMLWrapper xmlCategory = null;

            xmlCategories = Node.GetChildWithTag("Categories");
            if (null != xmlCategories)
            {
                int categories = xmlCategories.NumChildren;

                string strCulture = string.Empty;
                string strCultureCode = string.Empty;
                for (int i = 0; i < categories; i++)
                {
                    xmlChild = xmlCategories.GetChild(i);
                    // With no _localizationSupport, no culture block can match and the entry is
                    // rejected.
                    if ((null != xmlChild) && (null != _localizationSupport))
                    {
                        strCulture = _localizationSupport.GetCurrentCultureName();
                        strCultureCode = xmlChild.GetAttrValue("Code").ToLowerInvariant();
                        if (!String.IsNullOrEmpty(strCulture) && !String.IsNullOrEmpty(strCultureCode)
                            && (strCulture.Replace('-', '_').ToLowerInvariant() == strCultureCode.ToLowerInvariant()))
                        {
                            for (int j = 0; j < xmlChild.NumChildren; j++)
                            {
                                xmlCategory = xmlChild.GetChild(j);
                                if ((null != xmlCategory) && (xmlCategory.GetChildContent("Type") == categoryName))
                                {
                                    result = true;
                                    strTitle = xmlCategory.GetChildContent("Title");
                                    strDesc = xmlCategory.GetChildContent("Desc");
                                    break;
                                }
                            }
                            break;
                        }
                    }
                }
            }
            else
            {
                if (Node.GetChildContent("Category") == categoryName)
                {
                    result = true;
                    strTitle = Node.GetChildContent("Title");
                    strDesc = Node.GetChildContent("Desc");
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first Contacts.xml that validates against the contacts XSD, trying the
        /// current language path, then the region's default-language path, then the global default.
        /// It returns empty when none validates. GetRegionAndLanguage builds each candidate path.
        /// </summary>
        private string GetContactXMLFilePath()
        {
            string xmlFilePath = string.Empty;

            string path = VCCommonFunc.Instance.LanguagePath;
            xmlFilePath = GetRegionAndLanguage(path);
            XsdValidation xsd = new XsdValidation(xmlFilePath, VCPathManager.ContactsXSDFilePath);

            if (!xsd.Result)
            {
                path = VCCommonFunc.Instance.CurRegionDefLangPath;
                xmlFilePath = GetRegionAndLanguage(path);

                xsd = new XsdValidation(xmlFilePath, VCPathManager.ContactsXSDFilePath);
                if (!xsd.Result)
                {
                    path = VCCommonFunc.Instance.DefaultLangPath;
                    xmlFilePath = GetRegionAndLanguage(path);
                    xsd = new XsdValidation(xmlFilePath, VCPathManager.ContactsXSDFilePath);
                }
            }

            if (!xsd.Result)
            {
                xmlFilePath = string.Empty;
            }

            return xmlFilePath;
        }

        /// <summary>
        /// Same path rule as GetContactPath, but rooted at ContactXmlFilePath: the tail of path
        /// from its last "langregion" becomes the folder under Contact\ that holds Contacts.xml.
        /// </summary>
        private string GetRegionAndLanguage(string path)
        {
            string contactFilePath = string.Empty;

            string _path = string.Empty;

            int pos = path.LastIndexOf("langregion", StringComparison.CurrentCultureIgnoreCase);

            if (pos != -1)
            {
                _path = path.Substring(pos);
            }

            StringBuilder sbPath = new StringBuilder(VCPathManager.ContactXmlFilePath);
            sbPath.Append("Contact\\");
            sbPath.Append(_path);
            sbPath.Append("\\Contacts.xml");
            contactFilePath = sbPath.ToString();

            return contactFilePath;
        }

        /// <summary>
        /// Decrypts the result strings the script uses. By default Result.en-US.Enc.xml is
        /// decrypted to Result.en-US.xml. When Result.&lt;culture&gt;.Enc.xml exists, that file is
        /// decrypted to Result.&lt;culture&gt;.xml instead, and its path is returned in
        /// decryptResultFile. For fr-FR with no fr-FR encrypted file, the en-US pair is used and
        /// decryptResultFile keeps its passed value. Decryption uses UTF-16, and any exception
        /// returns false.
        /// </summary>
        private bool DecryptResultXML(string scriptPath, string cultureFolder, ref string decryptResultFile)
        {
            bool retValue = false;

            try
            {
                String enResultSrc = System.IO.Path.Combine(scriptPath, "Result.en-US.Enc.xml");
                String enResultDec = System.IO.Path.Combine(scriptPath, "Result.en-US.xml");

                string strResultFile = "Result." + cultureFolder + ".xml";
                string resultSrc = System.IO.Path.Combine(scriptPath, strResultFile);

                string strResultEncFile = "Result." + cultureFolder + ".Enc.xml";
                string resultEncSrc = System.IO.Path.Combine(scriptPath, strResultEncFile);

                // delete result file
                if (File.Exists(resultSrc))
                {
                    File.Delete(resultSrc);
                }

                if (File.Exists(resultEncSrc))
                {
                    enResultSrc = resultEncSrc;
                    enResultDec = resultSrc;
                    decryptResultFile = enResultDec;
                }

                retValue = Aes.DecryptFile(enResultSrc, enResultDec, Encoding.Unicode);
            }
            catch
            {
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Deletes filePath when it is non-empty and exists. Errors are ignored, so cleanup never
        /// fails the caller.
        /// </summary>
        private void DeleteFile(string filePath)
        {
            if ((!string.IsNullOrEmpty(filePath)) && (File.Exists(filePath)))
            {
                try
                {
                    FileInfo fInfo = new FileInfo(filePath);
                    fInfo.Delete();

                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// A Windows diagnostic package folder relative to the Windows folder (as GetDiagnostics
        /// finds it, with %windir% removed), plus whether its index says it needs admin rights.
        /// </summary>
        private class FileItem
        {
            public string FilePath
            {
                get;
                set;
            }

            public bool RequiresElevation
            {
                get;
                set;
            }

            public FileItem(string path, bool resElevation)
            {
                FilePath = path;
                RequiresElevation = resElevation;
            }
        }

        /// <summary>
        /// Reads DTDResult.xml from the script folder into resList, then deletes it so a later run
        /// can't read it again. Only children whose visible content is "Visible" and that have an
        /// action child are added. The action type becomes a tagged string DoExecute understands,
        /// and an unknown type gives an empty action. Returns the no-advisors code when nothing was
        /// added, including when the file is missing or reading throws.
        /// </summary>
        private int LoadResultItems(List<TroubleshooterEntity> resList, string scriptPath)
        {
            int retValue = SolveEventArgs.SOLVE_SUCESS;

            int flag = 0;

            string resultXML = scriptPath + "\\" + "DTDResult.xml";
            try
            {
                XMLWrapper resCategory = new XMLWrapper();
                if (File.Exists(resultXML))
                {
                    resCategory.LoadXmlFile(resultXML);
                    int childCount = resCategory.NumChildren;

                    if (null != resList)
                    {
                        resList.Clear();
                    }

                    for (int i = 0; i < childCount; i++)
                    {
                        XMLWrapper res = resCategory.GetChild(i);
                        if (res.GetChildContent("visible") == "Visible")
                        {
                            string strName = res.GetChildContent("name");
                            string strDesc = res.GetChildContent("desc");

                            XMLWrapper action = res.GetChildWithTag("action");
                            string strAction = "";

                            if (null != action)
                            {
                                string actionType = action.GetAttrValue("type");

                                if (actionType == "web")
                                {
                                    strAction = "web|" + action.GetChildContent("page");
                                }
                                else if (actionType == "prog")
                                {
                                    // prog actions carry fullPath|args|startIn, the layout
                                    // LaunchDiagInCurrentSession reads as fields 1 to 3.
                                    strAction = "prog|" + action.GetChildContent("fullPath") + "|" + action.GetChildContent("args") + "|" + action.GetChildContent("startIn");
                                }
                                else if (actionType == "text")
                                {
                                    strAction = "text|" + action.GetChildContent("text");
                                }
                                else if (actionType == "help")
                                {
                                    strAction = "help|" + action.GetChildContent("help");
                                }
                                else if (actionType == "helpPath")
                                {
                                    strAction = "helpPath|" + action.GetChildContent("help");
                                }
                                resList.Add(new TroubleshooterEntity(strName, strDesc, false, strAction));

                                flag++;
                            }
                        }
                    }
                    DeleteFile(resultXML);
                }
            }
            catch (System.Exception)
            {
            }

            if (0 == flag)
            {
                retValue = SolveEventArgs.SOLVE_SD_NO_SONY_ADVISORS;
            }

            return retValue;
        }

        private int DownloadFile(string urlPath, string title)
        {
            int result = SolveEventArgs.SOLVE_SUCESS;

            int pos = 0;
            string targetFolder = VCPathManager.VCProgramDataPath + "Update\\";
            string saveDir = string.Empty;
            string crc = string.Empty;
            string url = urlPath;
            string strFileName = string.Empty;
            string fileTitle = string.Empty;
            bool bDownload = true;
            try
            {
                if (urlPath != null)
                {
                    pos = urlPath.LastIndexOf('/');
                    // The file name is the text after the last '/'. With no '/', pos is -1 and the
                    // whole string is kept.
                    strFileName = urlPath.Substring(pos + 1, (urlPath.Length - pos - 1));
                }

                if (strFileName != null)
                {
                    pos = strFileName.LastIndexOf('.');
                    // The file title drops the last extension: Setup.exe gives Setup, which names
                    // the per-download folder.
                    fileTitle = (pos != -1 ? strFileName.Substring(0, pos) : strFileName);
                }

                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                StringBuilder sbPath = new StringBuilder(targetFolder);
                targetFolder = sbPath.Append(fileTitle).ToString();
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }

                saveDir = targetFolder + "\\" + strFileName;

                if (File.Exists(saveDir))
                {
                    if ((!string.IsNullOrEmpty(crc)) && (SolveCommonFunc.IsCRCSame(saveDir, crc)))
                    {
                        result = SolveEventArgs.SOLVE_WEB_HASE_DOWNLOADED;
                        bDownload = false;
                    }
                    else
                    {
                        File.Delete(saveDir);
                    }
                }
            }
            catch
            {
                bDownload = false;
            }



            if (bDownload)
            {
                List<Patch> patches = new List<Patch>();
                bool isValidUrl = false;

                try
                {
                    // A relative name fails to parse as an absolute URI and gets the base download
                    // URL prepended. Absolute http or https URLs are used as given; other schemes
                    // are also prefixed.
                    Uri uriResult = new Uri(urlPath);
                    if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                    {
                        isValidUrl = true;
                    }
                }
                catch
                {
                    isValidUrl = false;
                }

                if (!(isValidUrl))
                {
                    url = VCPathManager.UrlPathOfHTTPInUS + url;
                }

                if (null != _downloadManager)
                {
                    // Free space is checked in whole megabytes rounded up: 5,500,000 bytes is
                    // about 5.245 MB, so 6 is requested.
                    if (SolveCommonFunc.IsHDDSpaceEnough(Math.Ceiling(_downloadManager.GetTotalSize(new Uri(url)) / (1024.0 * 1024.0))))
                    {
                        if (SolveCommonFunc.IsPlugInPowerCord())
                        {
                            if (null != _progressBar)
                            {
                                _progressBar.StartProgressBar(string.Empty, _localization.GetLocalizedResource<string>(Constants.PLUGIN_BL_NAME, "_07.20_Text_1"), this);
                            }

                            title = string.IsNullOrEmpty(title) ? fileTitle : title;
                            _patchInfo = new Patch()
                            {
                                Title = title,     // 补丁标题
                                FileName = strFileName,     // 补丁名称
                                UrlPath = url,              // 补丁下载地址
                                FileCrc = crc,      // 补丁的CRC校验码
                                PatchPriority = "",         // 补丁优先级
                                DownLoadPath = saveDir      // 保存路径
                            };
                            patches.Add(_patchInfo);

                            // The handlers are removed before being added, so repeated downloads
                            // don't attach them twice and each callback fires once.
                            _downloadManager.DownLoadCompleted -= OnCompletedDownload;
                            _downloadManager.DownloadPercentChanged -= OnDownloadPercentChanged;

                            _downloadManager.DownLoadCompleted += OnCompletedDownload;
                            _downloadManager.DownloadPercentChanged += OnDownloadPercentChanged;

                            // A fresh event is made for each download. WaitOne blocks this thread
                            // until OnCompletedDownload's finally block sets the event, after
                            // which _solveResult holds the outcome.
                            _finishEvent = new AutoResetEvent(false);
                            _downloadManager.Download(patches);
                            _finishEvent.WaitOne();
                            result = _solveResult;
                        }
                        else
                        {
                            result = SolveEventArgs.SOLVE_WEB_POWER_NOT_PLUGIN;
                        }
                    }
                    else
                    {
                        result = SolveEventArgs.SOLVE_WEB_SPACE_NOT_ENOUGH;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Maps a category to Windows diagnostic package folders. WinDiag.xml rows whose cat equals
        /// the category supply ids. Each index file under Windows\diagnostics\index that has Index
        /// and Category is then checked. When its Category text contains one of those ids, its
        /// Execution/Package Path (with %windir% removed) is added once, flagged as needing
        /// elevation when RequiresAdminPrivileges is "true". With no ids or no index files, the
        /// list is empty.
        /// </summary>
        private List<FileItem> GetDiagnostics(String DiagXML, TroubleshooterCategory category)
        {
            List<string> matchIDs = new List<string>();
            List<FileItem> filePathList = new List<FileItem>();
            List<string> tempPathList = new List<string>();

            XMLWrapper DiagCategoryXml = new XMLWrapper();
            if ((System.IO.File.Exists(DiagXML)) && (DiagCategoryXml.LoadXmlFile(DiagXML)))
            {
                DiagCategoryXml.FirstChild2();
                do
                {
                    if (category.Name == DiagCategoryXml.GetAttrValue("cat"))
                    {
                        matchIDs.Add(DiagCategoryXml.GetAttrValue("id"));
                    }
                } while (DiagCategoryXml.NextSibling2());
            }

            KnownPathManager kpm = AppCore.ApplicationService.GetInstanceOf<KnownPathManager>();
            string[] files = System.IO.Directory.GetFiles(kpm.GetKnownPath(KnownPathManager.PathEnum.WindowsFolderPath) + "\\diagnostics\\index");

            if ((files.Length > 0) && (matchIDs.Count > 0))
            {
                foreach (String file in files)
                {
                    // Files that don't load or lack Index/Category are skipped. For the others,
                    // the same wrapper returns to the root before each lookup below.
                    if ((!DiagCategoryXml.LoadXmlFile(file)) || (!DiagCategoryXml.FindChild2("Index")) || (!DiagCategoryXml.FindChild2("Category")))
                    {
                        continue;
                    }

                    DiagCategoryXml.GetRoot2();

                    bool requiresElevation = false;
                    XMLWrapper diagCategoryIndexChild = DiagCategoryXml.FindChild("Index");
                    string strrequiresElevation = diagCategoryIndexChild.GetChildContent("RequiresAdminPrivileges");

                    if (strrequiresElevation.Equals("true"))
                    {
                        requiresElevation = true;
                    }

                    DiagCategoryXml.FindChild2("Index");
                    DiagCategoryXml.FindChild2("Category");
                    string index = DiagCategoryXml.Content;
                    DiagCategoryXml.GetRoot2();
                    foreach (String id in matchIDs)
                    {
                        // The id check uses substring containment, so an id also matches inside a
                        // longer category value.
                        if (index.Contains(id)
                            && DiagCategoryXml.FindChild2("Execution")
                            && DiagCategoryXml.FindChild2("Package"))
                        {
                            string strTempPath = DiagCategoryXml.GetAttrValue("Path").Replace("%windir%", "");
                            // tempPathList keeps each package path once, even when several ids or
                            // index files point to it.
                            if (!(tempPathList.Contains(strTempPath)))
                            {
                                FileItem fileItem = new FileItem(strTempPath, requiresElevation);
                                tempPathList.Add(strTempPath);
                                filePathList.Add(fileItem);
                            }
                        }
                    }
                }
            }

            return filePathList;
        }

        /// <summary>
        /// Adds the generic advisors: a Backstage web item when that feature is available, a web
        /// support item and a help item. Both web URLs come from configuration with *model*
        /// replaced by the model name. In the support URL, *searchString* is also replaced by
        /// eSupportParam. The help item's action is "help|" + helpParam. An exception stops adding
        /// at that point.
        /// </summary>
        private void LoadCommonAdvisors(List<TroubleshooterEntity> commAdvisors, string eSupportParam, string helpParam)
        {
            string category = string.Empty;
            string description = string.Empty;
            string url = string.Empty;
            string model = string.Empty;

            string modelAgent = string.Empty;

            _commonFuncAgent.GetModelName(ref model);

            // Hyphens are removed from the model name before substitution: AB-12 becomes AB12.
            modelAgent = model.Replace("-", string.Empty);

            IConfigurationMgr configMgr = AppCore.ApplicationService.GetInstanceOf<IConfigurationMgr>();
            IConfigManager configManager = AppCore.ApplicationService.GetInstanceOf<IConfigManager>();

            try
            {
                if (configMgr.IsFeatureAvailable("Backstage"))
                {
                    category = _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_1").ToString();
                    description = _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_2").ToString();
                    url = configManager.GetConfig(Constants.PLUGIN_NAME, Constants.KEY_NAME_BACKSTAGE_WEBSITE, null);
                    url = "web|" + url.Replace("*model*", modelAgent);

                    commAdvisors.Add(new TroubleshooterEntity(category, description, false, url));
                }

                category = _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_5").ToString();
                description = _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_6").ToString();
                url = configManager.GetConfig(Constants.PLUGIN_NAME, Constants.KEY_NAME_ESUPPORT, null);
                url = "web|" + url.Replace("*model*", modelAgent).Replace("*searchString*", eSupportParam);

                commAdvisors.Add(new TroubleshooterEntity(category, description, false, url));

                category = _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_3").ToString();
                description = _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.01_Troubleshooters_4").ToString();
                url = "help|" + helpParam;

                commAdvisors.Add(new TroubleshooterEntity(category, description, false, url));
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Publishes a history record for the installed patch to other modules through
        /// CrossModuleCommunication. The record is titled with _patchInfo.Title and stamped with
        /// the current local time.
        /// </summary>
        private void AddToUpdateHistory()
        {
            SoftwareDataXME remind = new SoftwareDataXME
            {
                Category = HistoryCategory.None,
                Group = SoftwareDataGroup.OSandDrivers,
                InstalledMethod = SoftwareDataMethod.OCA,
                Name = _patchInfo.Title,
                Description = string.Empty,
                LinkText = string.Empty,
                Installed = DateTime.Now,
                Status = string.Empty
            };
            CrossModuleCommunication<SoftwareDataXME>.Publish(remind);
        }

        /// <summary>
        /// Runs the downloaded patch through the admin service, with the patch folder as working
        /// folder. A path containing ".msi" (case-insensitive) goes to System32\MsiExec.exe /i
        /// "path"; any other file runs directly. Returns true only when the proxy reports a
        /// successful launch. If UAC is disabled for a guest user, solveResult is set to
        /// SOLVE_NEED_UAC_OPENNED and false is returned.
        /// </summary>
        private bool InstallOCAPatch(string patchFilePath, ref int solveResult)
        {
            bool retValue = false;

            solveResult = SolveEventArgs.SOLVE_SUCESS;

            if (!SolveCommonFunc.IsUACDisableUnderGuestUser())
            {
                string execProgramFile = patchFilePath;
                string execArguments = string.Empty;

                // The working folder is everything before the last backslash:
                // ...\Update\Setup\Setup.exe gives ...\Update\Setup.
                int pos = patchFilePath == null ? 0 : patchFilePath.LastIndexOf('\\');
                String strPath = patchFilePath.Substring(0, pos);

                if (patchFilePath.ToLowerInvariant().Contains(".msi"))
                {
                    KnownPathManager kpm = AppCore.ApplicationService.GetInstanceOf<KnownPathManager>();
                    String msiexec = kpm.GetKnownPath(KnownPathManager.PathEnum.System32FolderPath);

                    execProgramFile = msiexec + "\\MsiExec.exe";
                    execArguments = " /i \"" + patchFilePath + "\"";
                }

                bool isNamedPipeExist = VCCommonFunc.Instance.OpenVCAdminServic();
                if (isNamedPipeExist)
                {
                    AllowSetForegroundWindow();
                    SolveWCF.SolveAdminProxy clientProxy = new SolveWCF.SolveAdminProxy();
                    if (SolveWCF.SolveAdminProxy.WaitForEvent(ref clientProxy))
                    {
                        if (clientProxy.LaunchProgram(execProgramFile, execArguments, strPath, true))
                        {
                            retValue = true;
                        }
                        clientProxy.Close();
                    }
                }
            }
            else
            {
                solveResult = SolveEventArgs.SOLVE_NEED_UAC_OPENNED;
            }


            return retValue;
        }

        /// <summary>
        /// Accepts a FileName that is a well-formed relative URI or an absolute http/https URI, and
        /// whose text after the last '.' is exe or msi in any case. Setup.MSI passes, tool.zip
        /// fails, and an ftp URL ending in .exe fails on its scheme.
        /// </summary>
        private bool CheckOCAFileName(string FileName)
        {
            bool result = false;

            if ((!(string.IsNullOrEmpty(FileName))) && System.Uri.IsWellFormedUriString(FileName, UriKind.RelativeOrAbsolute))
            {
                if (System.Uri.IsWellFormedUriString(FileName, UriKind.Relative))
                {
                    result = true;
                }
                else
                {
                    System.Uri uriResult = new System.Uri(FileName);
                    if (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps)
                    {
                        result = true;
                    }
                }
            }

            if (result)
            {
                int pos = FileName.LastIndexOf('.');
                string ext = (pos != -1 ? FileName.Substring(pos + 1, (FileName.Length - pos - 1)) : FileName);
                if ((!(ext.ToLowerInvariant().Equals("exe"))) && (!(ext.ToLowerInvariant().Equals("msi"))))
                {
                    result = false;
                }
            }

            return result;

        }

        /// <summary>
        /// user32's AllowSetForegroundWindow lets the process with the given id bring its windows
        /// to the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Grants foreground rights to the first VCAdmin process in this session, so windows
        /// started through the admin service can come to the front. Returns false when no such
        /// process is found or the call fails.
        /// </summary>
        private bool AllowSetForegroundWindow()
        {
            bool bResult = false;

            int sessionID = Process.GetCurrentProcess().SessionId;
            Process[] processArr = Process.GetProcessesByName("VCAdmin");
            foreach (Process item in processArr)
            {
                try
                {
                    if (item.SessionId.Equals(sessionID))
                    {
                        bResult = AllowSetForegroundWindow(item.Id);
                        break;
                    }
                }
                catch
                {
                    bResult = false;
                }
            }

            return bResult;
        }

        /// <summary>
        /// Converts bytes to a whole percentage for the progress bar: 250 of 1000 bytes gives 25.
        /// </summary>
        private void OnDownloadPercentChanged(object sender, DownloadPercentChangedEventArgs e)
        {
            string title = string.Empty;
            DownloadingInfo info = e.DownloadingInfo;
            title = (null != _localization) ? _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.20_Text_1").ToString() : string.Empty;
            _progressBar.IncreaseProgress(Convert.ToInt32(info.DownloadedBytes * 1.0 / info.TotalBytes * 100), string.Empty, title);

        }

        /// <summary>
        /// Shows the localized cancel text on the progress bar and asks the download manager to
        /// stop. In OnCompletedDownload, a cancelled progress bar turns a failed download into the
        /// user-cancel code.
        /// </summary>
        public void DoCancel()
        {
            string cancel = (null != _localization) ? _localization.GetLocalizedResource(Constants.PLUGIN_BL_NAME, "_07.20_Text_2").ToString() : string.Empty;
            _progressBar.IncreaseProgress(string.Empty, cancel);
            if (null != _downloadManager)
            {
                _downloadManager.CancelDownloading();
            }
        }

        /// <summary>
        /// Completion callback for the download started by DownloadFile. On success, the file must
        /// pass the digital signature check and, when a CRC was given, the CRC check; it is then
        /// installed and added to update history, and any other outcome sets a failure code.
        /// Download errors map to the space, no-internet, paid-connection or retry codes, with user
        /// cancel taking precedence, and the partial file is deleted. The finally block always
        /// releases DownloadFile.
        /// </summary>
        private void OnCompletedDownload(object sender, DownloadCompleteEventArgs e)
        {
            try
            {
                _progressBar.EndProgressBar();

                int result = e.DownloadResult;
                List<Patch> patches = e.InstalledPatchList;
                string patchFile = (null != _patchInfo) ? _patchInfo.DownLoadPath : "";

                int pos = patchFile == null ? 0 : patchFile.LastIndexOf('\\');
                String strPath = patchFile.Substring(0, pos);

                // Reset before evaluation, so an earlier download's result is not reported.
                _solveResult = SolveEventArgs.SOLVE_SUCESS;

                if (result == (int)DownLoadResult.NoError)
                {
                    if (VCCommonFunc.Instance.VerifyDigitalSignature(patchFile)
                        && ((string.IsNullOrEmpty(_patchInfo.FileCrc))
                        || ((!string.IsNullOrEmpty(_patchInfo.FileCrc))
                        && (SolveCommonFunc.IsCRCSame(patchFile, _patchInfo.FileCrc)))))
                    {
                        // _solveResult is passed by ref so InstallOCAPatch can set it directly. On
                        // a true return, that value stands.
                        if (InstallOCAPatch(patchFile, ref _solveResult))
                        {
                            AddToUpdateHistory();
                        }
                        else
                        {
                            _solveResult = SolveEventArgs.SOLVE_WEB_FAILURE_TRY_LATER;
                        }
                    }
                    else
                    {
                        _solveResult = SolveEventArgs.SOLVE_WEB_FAILURE_TRY_LATER;
                    }
                }
                else
                {
                    if (result == (int)DownLoadResult.LessThanSpace)
                    {
                        _solveResult = SolveEventArgs.SOLVE_WEB_SPACE_NOT_ENOUGH;
                    }
                    else if (result == (int)DownLoadResult.NoInternetConnection)
                    {
                        _solveResult = SolveEventArgs.SOLVE_WEB_NO_INTERNET;
                    }
                    else if (result == (int)DownLoadResult.StopBecausePayInternet)
                    {
                        _solveResult = SolveEventArgs.SOLVE_WEB_ON_A_PAY_CONNECTION;
                    }
                    else
                    {
                        _solveResult = SolveEventArgs.SOLVE_WEB_FAILURE_TRY_LATER;
                    }

                    if (_progressBar.IsCancel)
                    {
                        _solveResult = SolveEventArgs.SOLVE_WEB_USER_CANCEL;
                    }

                    if (File.Exists(patchFile))
                    {
                        File.Delete(patchFile);

                        // The per-download folder is removed only when deleting the file has left
                        // it empty.
                        string[] files = Directory.GetFiles(strPath);
                        if ((null == files) || (files.Length == 0))
                        {
                            Directory.Delete(strPath);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                _finishEvent.Set();
            }
        }

    }
}
