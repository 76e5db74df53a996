/*
 * Implements the troubleshooting service that the application imports, and also hosts the
 * service's admin endpoint. Category and entity lists are built once through SolveMgr and cached
 * in two lists that stay in step. A troubleshooter runs on one shared background thread, guarded
 * by the application's external lock; the lock can be kept after a run and freed later by
 * ReleaseMyLock. The external-program launchers check the program's signature first, then raise
 * their finish event on the UI dispatcher. IsSupportVisible must run before LaunchSupport, because
 * it loads the URL that LaunchSupport opens.
 */
using System;
using System.Collections.Generic;
using PELVOVANCareToolkit.HighPrivilegeCommonFunc;
using System.ComponentModel.Composition;
using SolveAPI;
using System.Threading;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.APIs;
using PELVOVANCare.Utilities.VCUtilities;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using PELVOVANCareToolkit.StateManager;
using SolveAPI.Entities;

namespace SolveBL
{
    /// <summary>
    /// Shared creation means one instance per container, so every importer sees the same caches,
    /// lock flags and last result.
    /// </summary>
    [Export(typeof(ISolve))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SolveBL : ISolve
    {
        public SolveBL()
        {
        }

        /// <summary>
        /// MEF fills these imports after construction; several methods fall back to an AppCore
        /// service lookup when an import is still null.
        /// </summary>
        [Import]
        private IHighPrivilegeCommonFunc _commonFuncAgent;

        [Import]
        private SolveMgr _solveMgr;
        [Import]
        private ILaunchBrowser _launchBrowser;
        [Import]
        private PELVOVANCareToolkit.LanguageMappingMgr.ILanguageMapping _languageMapping;

        #region ISolve Members
        public event VCCFinishEventHandler VCCFinishEvent;
        public event VECFinishEventHandler VECFinishEvent;
        Constants _constants;
        /// <summary>
        /// Set by IsSupportVisible and read by LaunchSupport; once LaunchSupport has filled in the
        /// placeholder, the stored URL keeps the filled-in value until IsSupportVisible reloads it.
        /// </summary>
        string _urlValue = string.Empty;
        /// <summary>
        /// Holds the result of the last troubleshooter run; ClearPostList empties its post-run
        /// options.
        /// </summary>
        SolveAPI.Entities.SolveEventArgs solveResult = new SolveAPI.Entities.SolveEventArgs();
        /// <summary>
        /// Kept in step with _categoryList: the two lists gain their entries together, and only for
        /// categories that have at least one entity.
        /// </summary>
        public List<CEntityList> _tsList = new List<CEntityList>();
        public List<TroubleshooterCategory> _categoryList = new List<TroubleshooterCategory>();
        /// <summary>
        /// Holds the last update-check time while in audit mode, when the registry is not written.
        /// </summary>
        private string _LastCheckForSonyAdvisorsUpdate = String.Empty;
        /// <summary>
        /// hasLock is true while this instance holds the external lock; DoExecute can set
        /// releaseLock to false to keep the lock after a run, until ReleaseMyLock frees it.
        /// </summary>
        private bool hasLock = false;
        private bool releaseLock = true;

        /// <summary>
        /// Loads on the first call and returns the cache afterwards; if every category comes back
        /// empty, the cache stays empty and each call loads again.
        /// </summary>
        public TroubleshooterCategory[] GetCategories()
        {
            if (_categoryList.Count == 0)
            {
                List<TroubleshooterCategory> categories = _solveMgr.GetTSCategories();
                foreach (TroubleshooterCategory category in categories)
                {                    
                    // The loaders append to the same list in this order, which sets the order of
                    // entities within a category.
                    CEntityList categoryList = new CEntityList(category.Name, new List<TroubleshooterEntity>());
                    _solveMgr.LoadItemsFromOCAFile(categoryList.EntityList, category);
                    _solveMgr.LoadItemsFromDTDFiles(categoryList.EntityList, category);
                    _solveMgr.LoadItemsFromWindows(categoryList.EntityList, category);
                    _solveMgr.LoadItemsLandingPage(categoryList.EntityList, category);
                    _solveMgr.LoadItemsFromExtraExe(categoryList.EntityList, category);
                    _solveMgr.LoadItemNotListHere(categoryList.EntityList, category);
                    if (categoryList.EntityList.Count > 0)
                    {
                        _categoryList.Add(category);
                        _tsList.Add(categoryList);
                    }
                }
            }  
          
            return _categoryList.ToArray();
        }

        /// <summary>
        /// A category found in the cache returns its cached entities; a category missing from the
        /// cache is loaded into a fresh list that is not stored, so it is loaded again on every
        /// call.
        /// </summary>
        public TroubleshooterEntity[] GetEntitiesForCategory(TroubleshooterCategory category)
        {
            List<TroubleshooterEntity> entityList = new List<TroubleshooterEntity>();
            foreach (CEntityList entityCategory in _tsList)
            {
                if (entityCategory.CategoryName == category.Name)
                {
                    entityList = entityCategory.EntityList;
                    break;
                }
            }
            if (entityList.Count == 0)
            {
                _solveMgr.LoadItemsFromOCAFile(entityList, category);
                _solveMgr.LoadItemsFromDTDFiles(entityList, category);
                _solveMgr.LoadItemsFromWindows(entityList, category);
                _solveMgr.LoadItemsLandingPage(entityList, category);
                _solveMgr.LoadItemsFromExtraExe(entityList, category);
                _solveMgr.LoadItemNotListHere(entityList, category);
            }
            return entityList.ToArray();
        }

        /// <summary>
        /// The thread handle is static, so only one troubleshooter runs at a time across all
        /// instances; a request made while one is running is dropped without notice.
        /// </summary>
        static Thread _ExecuteThread = null;
        static object _SyncRoot = new object();
        public void ExecuteTroubleshooterAsync(TroubleshooterEntity troubleshooter, ExecuteTroubleshooterCompletedEventHandler onComplete, bool bRemove)
        {
            lock (_SyncRoot)
            {
                if (_ExecuteThread == null)
                {
                    lock (_SyncRoot)
                    {
                        _ExecuteThread = new Thread(new ThreadStart(() =>
                        {
                            try
                            {
                                // The run also goes ahead when a previous run kept the lock
                                // (releaseLock false), even though RequestLock fails.
                                if (AppCore.StateManager.RequestLock(this, LockType.External) || !releaseLock)
                                {
                                    hasLock = true;
                                    PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(true);
                                    // DoExecute may change releaseLock and hasLock through ref,
                                    // which decides whether the finally block frees the lock.
                                    solveResult = _solveMgr.DoExecute(troubleshooter, bRemove, ref releaseLock, ref hasLock);
                                    // The handle is cleared before onComplete, so the callback can
                                    // start the next run; onComplete runs on this worker thread,
                                    // not the UI thread.
                                    _ExecuteThread = null;
                                    if (onComplete != null)
                                    {
                                        onComplete(this, solveResult);
                                    }
                                }
                                else
                                {
                                    _ExecuteThread = null;
                                }
                                
                            }
                            catch
                            {
                                // The exception is swallowed and onComplete is not called.
                                _ExecuteThread = null;
                            }
                            finally
                            {
                                // The external flag is cleared even when the lock was never
                                // obtained; the lock is freed only if it is held and was not kept
                                // by DoExecute.
                                PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(false);
                                if (hasLock && releaseLock && AppCore.StateManager.IsLocked(LockType.External))
                                {
                                    AppCore.StateManager.ReleaseLock(LockType.External);
                                    hasLock = false;
                                    releaseLock = true;
                                }
                            }
                        }));
                        // As a background thread, a running troubleshooter does not keep the
                        // process alive at exit.
                        _ExecuteThread.IsBackground = true;
                        _ExecuteThread.Priority = ThreadPriority.Normal;
                        _ExecuteThread.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Frees the external lock whatever releaseLock says, and resets both flags so the next run
        /// starts from a clean state.
        /// </summary>
        public void ReleaseMyLock() 
        {
            if (hasLock && AppCore.StateManager.IsLocked(LockType.External))
            {
                AppCore.StateManager.ReleaseLock(LockType.External);
                hasLock = false;
                releaseLock = true;
            }
        }

        /// <summary>
        /// Runs the support-content update on a low-priority background thread, at most once per
        /// seven days, and only when the configuration enables the feature.
        /// </summary>
        public void UpdateOCAFiles()
        {
            IConfigurationMgr configAgent = AppCore.ApplicationService.GetInstanceOf<IConfigurationMgr>();
            if (configAgent.IsFeatureAvailable("SonyAdvisors"))
            {
                new Thread(new ThreadStart(() =>
                {
                    try
                    {
                        // The default of seven days ago makes a missing timestamp trigger the
                        // update at once.
                        DateTime _LastCheckForSonyAdvisorsUpdateTime = DateTime.Now.AddDays(-7);
                        string _LastCheckForSonyAdvisorsUpdate = string.Empty;
                        PELVOVANCareToolkit.AuditMode.IAuditMode auditModeMgr = AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.AuditMode.IAuditMode>();
                        if (auditModeMgr != null && auditModeMgr.IsInAuditMode())
                        {
                            _LastCheckForSonyAdvisorsUpdate = this._LastCheckForSonyAdvisorsUpdate;
                        }
                        else
                        {
                            _LastCheckForSonyAdvisorsUpdate = VCCommonFunc.GetRegistryValue("LastCheckForSonyAdvisorsUpdate");
                        }

                        if (!String.IsNullOrEmpty(_LastCheckForSonyAdvisorsUpdate))
                        {
                            // Parsing uses the current culture; a parse failure falls into the
                            // empty catch, so no update runs and no timestamp is written.
                            _LastCheckForSonyAdvisorsUpdateTime = System.DateTime.Parse(_LastCheckForSonyAdvisorsUpdate);
                        }
                        TimeSpan ts = DateTime.Now - _LastCheckForSonyAdvisorsUpdateTime;
                        // Days counts whole days only: a gap of 6 days and 23 hours gives 6, so no
                        // update runs yet.
                        if (ts.Days >= 7)
                        {
                            _solveMgr.GetNewUpdatesForSupport();
                            DateTime t = DateTime.Now;
                            // The timestamp is written as year/month/day hour:minute:second, with
                            // two digits for each field after the year.
                            string newVal = String.Format("{0}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", new object[] { t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second });
                            if (auditModeMgr != null && auditModeMgr.IsInAuditMode())
                            {
                                // In audit mode the time is kept only in memory, so it is lost
                                // when the process restarts.
                                this._LastCheckForSonyAdvisorsUpdate = newVal;
                            }
                            else
                            {
                                _commonFuncAgent.SetRegistryValue("LastCheckForSonyAdvisorsUpdate", newVal);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                ))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal
                }.Start();
            }
        }


        /// <summary>
        /// The thread is not marked as background; a failed signature check returns without raising
        /// VCCFinishEvent.
        /// </summary>
        public void LaunchVCC()
        {
            Thread exeThread = new Thread(new ThreadStart(() =>
            {
                if (!VCCommonFunc.Instance.VerifyDigitalSignature(ExternalAPPpathManager.Instance.PELVOVANControlCenterPath))
                {
                    return;
                }

                if (IsVCCInstalled())
                {
                    PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(true);
                    // Passing true waits for the program to exit, so the external flag stays set
                    // for the program's whole lifetime.
                    SolveCommonFunc.LaunchProgram(ExternalAPPpathManager.Instance.PELVOVANControlCenterPath, "", "", true);
                    PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(false);
                }

                if (VCCFinishEvent != null)
                {
                    // Invoke blocks this worker thread until the handler has run on the UI thread.
                    AppCore.UIDispatcher.Invoke((Action)(() =>
                    {
                        VCCFinishEvent();
                    }), System.Windows.Threading.DispatcherPriority.DataBind);
                    
                }
            }));
            exeThread.Start();
        }

        /// <summary>
        /// Opens the URL cached by IsSupportVisible after putting the model name, with hyphens
        /// removed, in place of "*model*"; for example "AB-12C" becomes "AB12C". Nothing happens if
        /// no URL is cached.
        /// </summary>
        public void LaunchSupport()
        {
            if (_launchBrowser == null)
            {
                _launchBrowser = AppCore.ApplicationService.GetInstanceOf<ILaunchBrowser>();
            }

            if (!String.IsNullOrEmpty(_urlValue))
            {
                string model = string.Empty;
                if (_commonFuncAgent == null)
                {
                    _commonFuncAgent = AppCore.ApplicationService.GetInstanceOf<IHighPrivilegeCommonFunc>();
                }
                _commonFuncAgent.GetModelName(ref model);
                string model2 = model.Replace("-", string.Empty);
                _urlValue = _urlValue.Replace("*model*", model2);

                _launchBrowser.LaunchBrowser(_urlValue);
            }
        }

        /// <summary>
        /// Same sequence as LaunchVCC: signature check, launch and wait, then VECFinishEvent on the
        /// UI thread.
        /// </summary>
        public void LaunchVEC()
        {
            Thread exeThread = new Thread(new ThreadStart(() =>
            {
                if (!VCCommonFunc.Instance.VerifyDigitalSignature(ExternalAPPpathManager.Instance.PELVOVANEasyConnectPath))
                {
                    return;
                }

                if (IsVECInstalled())
                {
                    PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(true);
                    SolveCommonFunc.LaunchProgram(ExternalAPPpathManager.Instance.PELVOVANEasyConnectPath, "", "", true);
                    PELVOVANCareToolkit.ExternalStatus.ExternalStatus.SetExternalFlag(false);
                }
                if (VECFinishEvent != null)
                {
                    AppCore.UIDispatcher.Invoke((Action)(() =>
                    {
                        VECFinishEvent();
                    }), System.Windows.Threading.DispatcherPriority.DataBind); 
                }
            }));
            exeThread.Start();
        }

        /// <summary>
        /// Counts as installed only when the configured path is non-empty and the file exists.
        /// </summary>
        public bool IsVCCInstalled()
        {
            bool bResult = false;
            string installPath = ExternalAPPpathManager.Instance.PELVOVANControlCenterPath;
            if (!string.IsNullOrEmpty(installPath) && File.Exists(installPath))
            {
                bResult = true;
            }
            return bResult;
        }

        public bool IsVECInstalled()
        {
            bool bResult = false;
            string installPath = ExternalAPPpathManager.Instance.PELVOVANEasyConnectPath;
            if (!string.IsNullOrEmpty(installPath) && File.Exists(installPath))
            {
                bResult = true;
            }
            return bResult;
        }

        /// <summary>
        /// The pen query reaches the privileged agent only when SolveMgr reports that contact
        /// support applies.
        /// </summary>
        public bool IsSupportPen()
        {
            bool bResult = false;
            if (_solveMgr.IsContactSupport())
            {
                if (_commonFuncAgent == null)
                {
                    _commonFuncAgent = AppCore.ApplicationService.GetInstanceOf<IHighPrivilegeCommonFunc>();
                }
                bResult = _commonFuncAgent.IsSupportPen();
            }
            return bResult;
        }

        public void ClearPostList()
        {
            if (solveResult.PostRunOptions != null)
            {
                solveResult.PostRunOptions.Clear();
            }
        }

        /// <summary>
        /// Launches the recorder through the privileged agent without waiting, after checking its
        /// signature and making sure its data folder exists.
        /// </summary>
        public void RunFlightDataRecorder()
        {
            new Thread(new ThreadStart(() =>
            {
                if (!VCCommonFunc.Instance.VerifyDigitalSignature(VCPathManager.FDRPath))
                {
                    return;
                }
                string fdrFilePath = VCPathManager.FDRPath;
                if (File.Exists(fdrFilePath))
                {
                    // "FDR" is appended directly to the data path, with no separator added.
                    string pelvovanDataFile = VCPathManager.VCProgramDataPath + @"FDR";
                    if (!System.IO.Directory.Exists(pelvovanDataFile))
                    {
                        try
                        {
                            // A failure to create the folder is ignored and the launch still goes
                            // ahead.
                            System.IO.Directory.CreateDirectory(pelvovanDataFile);
                        }
                        catch
                        {
                        }
                    }
                    _commonFuncAgent.LaunchProgram(fdrFilePath, "", "", false);
                }
            })) { IsBackground = true, Priority = ThreadPriority.BelowNormal }.Start();
        }

        /// <summary>
        /// Returns false at once when SolveMgr gives no manual URL. Otherwise it tries, in order:
        /// the URL as a new path, the launcher's old registry path, two fixed relative locations,
        /// and the language-mapped manual file. It stops at the first match, and any exception
        /// leaves the result as it stood.
        /// </summary>
        public bool IsPELVOVANManualVisible()
        {
            bool isVisible = false;
            string pelvovanManualUrl = _solveMgr.GetPELVOVANManualUrl();
            string appPath = string.Empty;
            string pelvovanManualLauncher = "PELVOVANManualLauncher";

            if (!string.IsNullOrEmpty(pelvovanManualUrl))
            {
                try
                {
                    if (_solveMgr.IsNewPathValid(pelvovanManualUrl, ref appPath))
                    {
                        isVisible = true;
                    }
                    else if (_solveMgr.GetOldAppPath(pelvovanManualLauncher, ref appPath))
                    {
                        isVisible = true;
                    }
                    if (!isVisible)
                    {
                        try
                        {
                            if (!ExistPelvovanManual(@"Sony\Manual\PELVOVAN Manual\Viewer\Manual.exe", string.Empty, ref appPath))
                            {
                                if (!ExistPelvovanManual(@"Sony\PELVOVAN Manual\ManualLauncher.exe", "PELVOVANManualLauncher", ref appPath))
                                {
                                    if (_languageMapping == null)
                                    {
                                        _languageMapping = AppCore.ApplicationService.GetInstanceOf<PELVOVANCareToolkit.LanguageMappingMgr.ILanguageMapping>();
                                    }
                                    if (!string.IsNullOrEmpty(_languageMapping.PELVOVANManualFilePath))
                                    {
                                        isVisible = true;
                                    }
                                }
                                else
                                {
                                    isVisible = true;
                                }
                            }
                            else
                            {
                                isVisible = true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }
            return isVisible;
        }
        /// <summary>
        /// Tries the new-style path first and the old key second; fullPath receives whichever
        /// lookup succeeds.
        /// </summary>
        private bool ExistPelvovanManual(string path, string key, ref string fullPath)
        {
            bool isExist = false;
            if (_solveMgr.IsNewPathValid(path, ref fullPath))
            {
                isExist = true;
            }
            else if (_solveMgr.GetOldAppPath(key, ref fullPath))
            {
                isExist = true;
            }
            return isExist;
        }

        /// <summary>
        /// Also caches the URL in _urlValue for LaunchSupport, so this call must come first.
        /// </summary>
        public bool IsSupportVisible()
        {
            bool isVisible = false;
            _urlValue = _solveMgr.GetSupportUrl();
            if (!string.IsNullOrEmpty(_urlValue))
            {
                isVisible = true;
            }
            return isVisible;
        }
        #endregion
    }

    /// <summary>
    /// Pairs a category name with its entities; GetCategories depends on the list being held by
    /// reference so the loaders fill the stored list.
    /// </summary>
    public class CEntityList
    {
        List<TroubleshooterEntity> _entityList;
        string _name = string.Empty;

        public CEntityList(string name, List<TroubleshooterEntity> entityList)
        {
            _name = name;
            _entityList = entityList;
        }

        public string CategoryName
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public List<TroubleshooterEntity> EntityList
        {
            get
            {
                return _entityList;
            }
            set
            {
                _entityList = value;
            }
        }
    }

    [System.ComponentModel.Composition.Export(typeof(PELVOVANCareToolkit.Plugins.IModuleInit))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class SolveBLModuleInit : PELVOVANCareToolkit.Plugins.IModuleInit
    {
        #region IModuleInit Members
        /// <summary>
        /// Sets IsInitialized before hosting. The admin WCF host is opened and registered as
        /// "SolveHost" only in the CMDSHELL host process.
        /// </summary>
        public void Initialize()
        {
            this.IsInitialized = true;
            if (AppCore.HostProcess == PELVOVANCareToolkit.App.VCHostProcess.CMDSHELL)
            {
                // Host the Solve admin service in Main Process.
                SolveWCF.SolveAdminHost adminHost = new SolveWCF.SolveAdminHost();
                adminHost.Open();
                AppCore.WcfHosts.RegisterHost("SolveHost", adminHost);
            }
        }
        public void ConfigureLocalization()
        {
        }
        public bool IsInitialized { get; set; }
        public bool IsPublished { get; set; }
        #endregion
    }

    class Constants
    {
        public const string PLUGIN_BL_NAME = "SolveBL";

        public const string PLUGIN_NAME = "Solve";
        #region ConfigurationManager Keys

        public const string KEY_NAME_ESUPPORT = "eSupport";
        public const string KEY_NAME_BACKSTAGE_WEBSITE = "BackstageWebsite";
        #endregion

        /// <summary>
        /// Built once, when the type is first used, from the program-files path.
        /// </summary>
        public static string TOUCH_CALIBRATION_FILE_PATH =
            VCPathManager.VCProgramFilesPath + "TouchPen\\";
        public const string TOUCH_CALIBRATION_FILE_NAME = "CalibG4.exe";

    }

    namespace SolveWCF
    {
        /// <summary>
        /// The proxy takes its address from this same generic base, so the host and the client
        /// agree on the endpoint.
        /// </summary>
        public class SolveAdminHost : PELVOVANCareToolkit.WcfHelper.AbstractWcfHost<Solve, ISolveServiceContract>
        {
        }
    }
}
