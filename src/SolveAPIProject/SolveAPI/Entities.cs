/*
 * Holds the plain data passed between the Solve screen and the Solve module: categories named by a
 * string, troubleshooter entities with a name, description, elevation flag and action string, and
 * the result of one run. The two entity types take every value through their constructors and
 * expose only private setters. SolveEventArgs keeps public setters and carries an int result code
 * matching one of its constants, a message and a list of follow-up entities.
 */
using System;
using System.Collections.Generic;

namespace SolveAPI.Entities
{
    public class TroubleshooterCategory
    {
        public TroubleshooterCategory(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class TroubleshooterEntity
    {
        public TroubleshooterEntity(string name, string description, bool requiresElevation, string action)
        {
            Name = name;
            Description = description;
            RequiresElevation = requiresElevation;
            Action = action;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public bool RequiresElevation { get; private set; }

        public string Action { get; private set; }
    }

    /// <summary>
    /// Result of a troubleshooter run: its code, a message and the options offered after it.
    /// </summary>
    public class SolveEventArgs : EventArgs
    {
        #region Result codes
        /// <summary>
        /// The codes run from 0 to 11 without gaps, and Program finds a code's name by casting each
        /// literal field here to int, so every constant in this class has to stay an int.
        /// </summary>
        public const int SOLVE_SUCESS = 0;
        public const int SOLVE_SUCESS_SHOW_MESSAGE = 1;
        public const int SOLVE_LOAD_CATEGORY_FILE_FAILURE = 2;
        public const int SOLVE_NEED_UAC_OPENNED = 3;
        public const int SOLVE_SD_NO_SONY_ADVISORS = 4;
        public const int SOLVE_WEB_HASE_DOWNLOADED = 5;
        public const int SOLVE_WEB_SPACE_NOT_ENOUGH = 6;
        public const int SOLVE_WEB_POWER_NOT_PLUGIN = 7;
        public const int SOLVE_WEB_NO_INTERNET = 8;
        public const int SOLVE_WEB_ON_A_PAY_CONNECTION = 9;
        public const int SOLVE_WEB_FAILURE_TRY_LATER = 10;
        public const int SOLVE_WEB_USER_CANCEL = 11;
        #endregion

        public int SolveResult { get; set; }

        public string MessageToShow { get; set; }

        /// <summary>
        /// Entities offered after a run; Program numbers them from 1 and hands the chosen one back
        /// to ExecuteTroubleshooterAsync.
        /// </summary>
        public List<TroubleshooterEntity> PostRunOptions { get; set; }
    }
}
