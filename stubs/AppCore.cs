// Stand-in for the host application's core (PELVOVANCareToolkit.App): the MEF application service,
// the state locks, the UI dispatcher (runs the delegate on the calling thread), the WCF host list,
// the host process kind and the external-program flag.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Windows.Threading;
using PELVOVANCareToolkit.StateManager;
using PELVOVANCareToolkit.WcfHelper;

namespace PELVOVANCareToolkit.App
{
    public enum VCHostProcess
    {
        None,
        CMDSHELL
    }

    public static class AppCore
    {
        private static readonly LockStateManager _stateManager = new LockStateManager();
        private static readonly UIDispatcher _uiDispatcher = new UIDispatcher();
        private static readonly WcfHostRegistry _wcfHosts = new WcfHostRegistry();

        public static ApplicationService ApplicationService { get; private set; }

        public static VCHostProcess HostProcess { get; private set; }

        public static LockStateManager StateManager
        {
            get { return _stateManager; }
        }

        public static UIDispatcher UIDispatcher
        {
            get { return _uiDispatcher; }
        }

        public static WcfHostRegistry WcfHosts
        {
            get { return _wcfHosts; }
        }

        /// <summary>
        /// What the host does at start: hands over its MEF container and says which process it is.
        /// </summary>
        public static void Initialize(CompositionContainer container, VCHostProcess hostProcess)
        {
            ApplicationService = new ApplicationService(container);
            HostProcess = hostProcess;
        }
    }

    public class ApplicationService
    {
        private readonly CompositionContainer _container;

        public ApplicationService(CompositionContainer container)
        {
            _container = container;
        }

        public T GetInstanceOf<T>()
        {
            return _container.GetExportedValueOrDefault<T>();
        }
    }

    public class UIDispatcher
    {
        public object Invoke(Delegate method, DispatcherPriority priority, params object[] args)
        {
            return method.DynamicInvoke(args);
        }
    }

    public class WcfHostRegistry
    {
        private readonly Dictionary<string, IWcfHost> _hosts = new Dictionary<string, IWcfHost>();

        public void RegisterHost(string name, IWcfHost host)
        {
            lock (_hosts)
            {
                _hosts[name] = host;
            }
            Console.WriteLine("[wcf] host registered: " + name);
        }

        /// <summary>
        /// Whether an admin service host is open in this process.
        /// </summary>
        public bool HasOpenHost
        {
            get
            {
                lock (_hosts)
                {
                    foreach (IWcfHost host in _hosts.Values)
                    {
                        if (host.IsOpen)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}

namespace PELVOVANCareToolkit.StateManager
{
    public enum LockType
    {
        UI,
        External
    }

    public class LockStateManager
    {
        private readonly Dictionary<LockType, object> _owners = new Dictionary<LockType, object>();

        public bool RequestLock(object owner, LockType lockType)
        {
            lock (_owners)
            {
                if (_owners.ContainsKey(lockType))
                {
                    return false;
                }
                _owners[lockType] = owner;
            }
            Console.WriteLine("[lock] " + lockType + " taken");
            return true;
        }

        public bool IsLocked(LockType lockType)
        {
            lock (_owners)
            {
                return _owners.ContainsKey(lockType);
            }
        }

        public void ReleaseLock(LockType lockType)
        {
            lock (_owners)
            {
                _owners.Remove(lockType);
            }
            Console.WriteLine("[lock] " + lockType + " released");
        }
    }
}

namespace PELVOVANCareToolkit.ExternalStatus
{
    public static class ExternalStatus
    {
        public static void SetExternalFlag(bool isExternal)
        {
            Console.WriteLine("[status] external flag " + (isExternal ? "set" : "cleared"));
        }
    }
}
