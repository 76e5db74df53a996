// Stand-ins for the host application's toolkit services that the Solve module imports: logger,
// metrics, cross-module publish, audit mode, known folders, progress bar, search and plug-in
// contracts, WCF host helper and language mapping. Each prints what it is asked or reads the home
// folder (PELVOVANCareHost.Home); none fakes a Windows result.
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.ServiceModel;
using PELVOVANCareHost;

namespace PELVOVANCareToolkit
{
    public enum HistoryCategory
    {
        None
    }

    public enum SoftwareDataGroup
    {
        OSandDrivers
    }

    public enum SoftwareDataMethod
    {
        OCA
    }

    /// <summary>
    /// An entry of the host's update history.
    /// </summary>
    public class SoftwareDataXME
    {
        public HistoryCategory Category { get; set; }
        public SoftwareDataGroup Group { get; set; }
        public SoftwareDataMethod InstalledMethod { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string LinkText { get; set; }
        public DateTime Installed { get; set; }
        public string Status { get; set; }
    }
}

namespace PELVOVANCareToolkit.Logger
{
    public enum Category
    {
        Exception,
        Information
    }

    public enum Priority
    {
        Medium
    }

    public interface ILogger
    {
        void Log(string message, Category category, Priority priority);
    }

    [Export(typeof(ILogger))]
    public class ConsoleLogger : ILogger
    {
        public void Log(string message, Category category, Priority priority)
        {
            Console.WriteLine("[log] " + category + ": " + message);
        }
    }
}

namespace PELVOVANCareToolkit.Metrics
{
    public static class MetricsController
    {
        public static void LogItem(string feature, string item, string value)
        {
            Console.WriteLine("[metrics] " + feature + "/" + item + "/" + value);
        }
    }
}

namespace PELVOVANCareToolkit.PubSub
{
    public static class CrossModuleCommunication<T>
    {
        public static void Publish(T message)
        {
            string fields = string.Join(", ", typeof(T).GetProperties().Select(p => p.Name + "=" + p.GetValue(message, null)));
            Console.WriteLine("[publish] " + typeof(T).Name + ": " + fields);
        }
    }
}

namespace PELVOVANCareToolkit.AuditMode
{
    public interface IAuditMode
    {
        bool IsInAuditMode();
    }

    [Export(typeof(IAuditMode))]
    public class AuditModeMgr : IAuditMode
    {
        public bool IsInAuditMode()
        {
            return Home.IsOn("AuditMode", false);
        }
    }
}

namespace PELVOVANCareToolkit.KnownPath
{
    /// <summary>
    /// Known Windows folders, all under the home folder.
    /// </summary>
    [Export]
    public class KnownPathManager
    {
        public enum PathEnum
        {
            PELVOVANCarePrograms,
            WindowsFolderPath,
            System32FolderPath,
            SystemFolderPath,
            ProgramFiles,
            X64ProgramFiles
        }

        public string GetKnownPath(PathEnum path)
        {
            switch (path)
            {
                case PathEnum.PELVOVANCarePrograms:
                    return Home.Folder + "ProgramFiles\\PELVOVANCare";
                case PathEnum.WindowsFolderPath:
                    return Home.Folder + "Windows";
                case PathEnum.System32FolderPath:
                case PathEnum.SystemFolderPath:
                    return Home.Folder + "Windows\\System32";
                case PathEnum.ProgramFiles:
                    return Home.Folder + "ProgramFiles";
                default:
                    return Home.Folder + "ProgramFiles64";
            }
        }
    }
}

namespace PELVOVANCareToolkit.ProgressBar
{
    public interface IProgressData
    {
        int Progress { get; set; }
        string Title { get; set; }
        string Description { get; set; }
        bool IsVisible { get; set; }
        event EventHandler CancelRequested;
    }

    /// <summary>
    /// The host's progress bar: prints what it shows; the host's Cancel button is Cancel().
    /// </summary>
    [Export(typeof(IProgressData))]
    public class ProgressData : IProgressData
    {
        private int _progress;

        public event EventHandler CancelRequested;

        public int Progress
        {
            get { return _progress; }
            set
            {
                if (value != _progress)
                {
                    Console.WriteLine("[progress] " + value + "%");
                }
                _progress = value;
            }
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool IsVisible { get; set; }

        public void Cancel()
        {
            Console.WriteLine("[progress] cancel requested");
            EventHandler handler = CancelRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

namespace PELVOVANCareToolkit.Search
{
    public class SearchResult
    {
    }

    public interface ISearchProvider
    {
        SearchResult[] Search(string searchCriteria);
    }
}

namespace PELVOVANCareToolkit.Plugins
{
    public interface IModuleInit
    {
        void Initialize();
        void ConfigureLocalization();
        bool IsInitialized { get; set; }
        bool IsPublished { get; set; }
    }
}

namespace PELVOVANCareToolkit.WcfHelper
{
    public interface IWcfHost
    {
        bool IsOpen { get; }
    }

    /// <summary>
    /// A ServiceHost of the service class on a named pipe at EndpointAddress().
    /// </summary>
    public abstract class AbstractWcfHost<TService, TContract> : IWcfHost
    {
        private ServiceHost _host;

        public static EndpointAddress EndpointAddress()
        {
            return new EndpointAddress("net.pipe://localhost/PELVOVANCare/" + typeof(TService).FullName);
        }

        public bool IsOpen
        {
            get { return _host != null && _host.State == CommunicationState.Opened; }
        }

        public void Open()
        {
            _host = new ServiceHost(typeof(TService));
            _host.AddServiceEndpoint(typeof(TContract), new NetNamedPipeBinding(), EndpointAddress().Uri);
            _host.Open();
        }
    }
}

namespace PELVOVANCareToolkit.LanguageMappingMgr
{
    public interface ILanguageMapping
    {
        string PELVOVANManualFilePath { get; }
    }

    [Export(typeof(ILanguageMapping))]
    public class LanguageMapping : ILanguageMapping
    {
        public string PELVOVANManualFilePath
        {
            get { return Home.GetPath("ManualFilePath"); }
        }
    }
}
