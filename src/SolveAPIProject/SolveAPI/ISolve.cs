/*
 * Declares the calls the Solve screen makes into the module, along with two parameterless finish
 * notifications and a completion callback that receives a SolveEventArgs. Categories come from
 * GetCategories, are passed to GetEntitiesForCategory, and the entities returned there are what
 * ExecuteTroubleshooterAsync runs.
 */
using SolveAPI.Entities;

namespace SolveAPI
{
    public delegate void VCCFinishEventHandler();

    public delegate void VECFinishEventHandler();

    public delegate void ExecuteTroubleshooterCompletedEventHandler(object sender, SolveEventArgs e);

    /// <summary>
    /// The Solve screen's calls into the Solve module.
    /// </summary>
    public interface ISolve
    {
        event VCCFinishEventHandler VCCFinishEvent;
        event VECFinishEventHandler VECFinishEvent;

        TroubleshooterCategory[] GetCategories();
        TroubleshooterEntity[] GetEntitiesForCategory(TroubleshooterCategory category);
        /// <summary>
        /// Program passes false for bRemove on a first run and true when running a post-run option.
        /// </summary>
        void ExecuteTroubleshooterAsync(TroubleshooterEntity troubleshooter, ExecuteTroubleshooterCompletedEventHandler onComplete, bool bRemove);
        void ReleaseMyLock();
        void UpdateOCAFiles();
        void LaunchVCC();
        void LaunchSupport();
        void LaunchVEC();
        bool IsVCCInstalled();
        bool IsVECInstalled();
        bool IsSupportPen();
        void ClearPostList();
        void RunFlightDataRecorder();
        bool IsPELVOVANManualVisible();
        bool IsSupportVisible();
    }
}
