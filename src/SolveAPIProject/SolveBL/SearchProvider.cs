using System.ComponentModel.Composition;
using PELVOVANCareToolkit.APIs;
using PELVOVANCareToolkit.App;
using PELVOVANCareToolkit.HighPrivilegeCommonFunc;
using PELVOVANCareToolkit.Logger;
using PELVOVANCareToolkit.Search;
using PELVOVANCareToolkit;

namespace SolveBL
{
    /// <summary>
    /// This class is a class called by OCA search right area.
    /// </summary>
    [Export(typeof(ISearchProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    class SearchProvider:ISearchProvider
    {
        #region ISearchProvider Members

        /// <summary>
        /// Interface for caller search result: some online searchs.
        /// If just return null, do not show any search result.
        /// </summary>
        /// <param name="searchCriteria">The search term entered by the customer</param>
        /// <returns>Search Result Array</returns>
        public SearchResult[] Search(string searchCriteria)
        {
            string strSearchURL = string.Empty;

            IHighPrivilegeCommonFunc highPrivilegeCommonFunc = AppCore.ApplicationService.GetInstanceOf<IHighPrivilegeCommonFunc>();

            string sSearchCriteria = searchCriteria.Replace(" ", "%20");

            //Launch online search.
            strSearchURL = "http://esupport.example/find/" + sSearchCriteria;

            searchCriteria = searchCriteria.Trim();

            if (string.IsNullOrEmpty(searchCriteria))
            {
                SolveCommonFunc.LaunchProgram("helppane", "-home", string.Empty, false);
            }
            else
            {
                if (null != highPrivilegeCommonFunc)
                {
                    highPrivilegeCommonFunc.LaunchWindowsHelp(searchCriteria, 1);
                }
            }

            IConfigurationMgr configurationMgr = AppCore.ApplicationService.GetInstanceOf<IConfigurationMgr>();
            if (configurationMgr.IsFeatureAvailable("ESupportSearch"))
            {
                ILaunchBrowser launchBrowser = AppCore.ApplicationService.GetInstanceOf<ILaunchBrowser>();

                if (!string.IsNullOrEmpty(strSearchURL) && null != launchBrowser)
                {
                    launchBrowser.LaunchBrowser(strSearchURL);
                }
            }
            return null;
        }

        #endregion
    }
}
