/*
 * Exposes Solve BL operations as a service: LaunchProgram forwards to SolveCommonFunc, and
 * GetPatchesByPriority reports whether a SelfHeal client returns any patches for a priority and
 * culture.
 */
using PELVOVANCareToolkit.Logger;

namespace SolveBL.SolveWCF
{
    /// <summary>
    /// This class is a WCF service class of Solve BL.
    /// </summary>
    public class Solve : ISolveServiceContract
    {
        #region ISolveServiceContract Members
        public bool LaunchProgram(string fileName, string commandLine, string workDirectory, bool waitExit)
        {
            return SolveCommonFunc.LaunchProgram(fileName, commandLine, workDirectory, waitExit);
        }
        public bool GetPatchesByPriority(int priority,string cultureFolder)
        {
           bool bret = false;

           try
           {
               
               SelfHeal.SelfHealClient sc = new SelfHeal.SelfHealClient();
               sc.SetLanguage(cultureFolder);

               // The int is cast straight to SelfHeal.Priority, so callers must pass that enum's
               // numeric values.
               SelfHeal.Patch[] tmpPatchArray = sc.GetPatchesByPriority((SelfHeal.Priority)priority);

               if (tmpPatchArray.Length > 0)
                   bret = true;
           }
           catch
           {
           }
           // Stays false when no patches come back or any exception is thrown.
           return bret;
        }

        #endregion

    }
}
