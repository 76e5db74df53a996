using PELVOVANCareToolkit.ProgressBar;

namespace SolveBL
{
    /// <summary>
    /// Class of OCA progress bar.
    /// </summary>
    internal class OCAProgressBar
    {
        private IProgressData _progressData = null;
        private bool _bIsCancel = false;
        private SolveMgr _solveMgr = null;

        /// <summary>
        /// Get if user cancelled the operation.
        /// </summary>
        public bool IsCancel
        {
            get
            {
                return _bIsCancel;
            }
        }

        public OCAProgressBar()
        {
            _progressData = PELVOVANCareToolkit.App.AppCore.ApplicationService.GetInstanceOf<IProgressData>();
        }

        /// <summary>
        /// When starting new progress, just increase progress status, and modify progress bar title and description. 
        /// </summary>
        /// <param name="progress">Progress status</param>
        /// <param name="title">Progress bar title"</param>
        /// <param name="desc">Progress bar description"</param>
        public void IncreaseProgress(int progress, string title, string desc)
        {
            if (null != _progressData)
            {
                _progressData.Progress = progress;
                _progressData.Title = title;
                _progressData.Description = desc;
            }
        }
        /// <summary>
        /// In the same progress, just modify progress bar title and description. 
        /// </summary>
        /// <param name="title">Progress bar title"</param>
        /// <param name="desc">Progress bar description"</param>
        public void IncreaseProgress(string title, string desc)
        {
            if (null != _progressData)
            {
                _progressData.Title = title;
                _progressData.Description = desc;
            }
        }

        /// <summary>
        /// Start OCA progress bar.
        /// </summary>
        /// <param name="title">Progress bar title"</param>
        /// <param name="desc">Progress bar description"</param>
        /// <param name="solveMgr">Solution Manager engine instance</param>
        public void StartProgressBar(string title, string desc, SolveMgr solveMgr)
        {
            _solveMgr = solveMgr;

            if (null != _progressData)
            {
                _progressData.Progress = 0;

                _progressData.Title = title;

                _progressData.Description = desc;

                _progressData.IsVisible = true;

                _progressData.CancelRequested -= OnCancel;

                _progressData.CancelRequested += OnCancel;
            }
        }
        /// <summary>
        /// Close OCA progress bar.
        /// </summary>
        public void EndProgressBar()
        {
            if (null != _progressData)
            {
                _progressData.IsVisible = false;

                _progressData.Progress = 0;
            }
        }
        /// <summary>
        /// User cancelled event function.
        /// </summary>
        /// <param name="sender">The object that triggered the event</param>
        /// <param name="eventArgs">Not used</param>
        public void OnCancel(object sender, System.EventArgs eventArgs)
        {
            _bIsCancel = true;
            _solveMgr.DoCancel();
        }
    }
}
