/*
 * Client for the Solve admin service over a named pipe, with unlimited send and receive timeouts,
 * forwarding each call to the channel. The address comes from the same generic host base that
 * SolveAdminHost uses. WaitForEvent retries opening until the host answers.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;
using PELVOVANCareToolkit.WcfHelper;
using System.Threading;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace SolveBL.SolveWCF
{
    public class SolveAdminProxy : ClientBase<ISolveServiceContract>, ISolveServiceContract
    {
        public SolveAdminProxy()
            : base(new NetNamedPipeBinding() { ReceiveTimeout = TimeSpan.MaxValue, SendTimeout = TimeSpan.MaxValue },
                   AbstractWcfHost<Solve, ISolveServiceContract>.EndpointAddress())
        { }
        public bool LaunchProgram(string fileName, string commandLine, string workDirectory, bool waitExit)
        {
            return Channel.LaunchProgram(fileName, commandLine, workDirectory, waitExit);
        }
        public bool GetPatchesByPriority(int priority, string cultureFolder)
        {
            return Channel.GetPatchesByPriority(priority , cultureFolder);
        }
        /// <summary>
        /// Tries to open up to 50 times, 500 ms apart (about 25 seconds). It returns true once an
        /// open succeeds; after 50 failures it returns false, leaving instance as a fresh, unopened
        /// proxy.
        /// </summary>
        public static bool WaitForEvent(ref SolveAdminProxy instance)
        {
            bool bRet = false;
            int iTryCnt = 0;
            for (instance = new SolveAdminProxy(); iTryCnt < 50; iTryCnt++)
            {
                try
                {
                    instance.Open();
                }
                catch
                {
                    instance.Abort();
                    instance = new SolveAdminProxy();
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }

            if (iTryCnt != 50)
            {
                bRet = true;
            }

            return bRet;
        }
    }

}
