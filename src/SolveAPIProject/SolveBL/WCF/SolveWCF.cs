/*
 * WCF contract that both the admin host and the proxy use for program launch and patch queries.
 */
using System.Security;
using System.ServiceModel;

namespace SolveBL.SolveWCF
{
    [ServiceContract]
    public interface ISolveServiceContract
    {
        [OperationContract]
        bool LaunchProgram(string fileName, string commandLine, string workDirectory, bool waitExit);
        [OperationContract]
        bool GetPatchesByPriority(int priority,string cultureFolder);
    }

}
