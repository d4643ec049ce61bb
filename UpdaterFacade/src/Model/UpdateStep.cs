/*
 * Holds one step of an update run as data only: the constructor fixes the step's type, its list of
 * action callbacks, a cleanup callback, four flags and three texts, and sets Status to Pending.
 * Status is the one property with a public setter, so only it changes after construction.
 */
using System.Collections.Generic;

namespace UpdaterFacade.Model
{
    /// <summary>
    /// One step of an update run: the actions to run in order, the cleanup to run when one of
    /// them throws, the texts shown for it, and how far it has got.
    /// </summary>
    public class UpdateStep
    {
        public enum UpdateStepStatus
        {
            Pending,
            InProgress,
            Finished,
            Failure,
            CompatFailure,
            NoDataWritten,
            Skipped
        }

        public UpdateStep(EUpdateStep type, List<StepActionCallback> actions, StepActionCallback cleanup,
            bool isCheckpoint, string title, string textForUser, string sectionTitle, bool isStepCritical,
            bool hasToClearLog, bool isFallThrough)
        {
            UpdateStepType = type;
            // The list is stored by reference, not copied, so later changes the caller makes to it
            // show through StepActions.
            StepActions = actions;
            ErrorActionHandler = cleanup;
            IsCheckpoint = isCheckpoint;
            Title = title;
            UserText = textForUser;
            SectionTitle = sectionTitle;
            IsCritical = isStepCritical;
            HasToClearLog = hasToClearLog;
            IsFallThrough = isFallThrough;
            // Every new step begins as Pending, whatever the other arguments are.
            Status = UpdateStepStatus.Pending;
        }

        public EUpdateStep UpdateStepType { get; private set; }
        public List<StepActionCallback> StepActions { get; private set; }
        public StepActionCallback ErrorActionHandler { get; private set; }
        public bool IsCheckpoint { get; private set; }
        public string Title { get; private set; }
        public string UserText { get; private set; }
        public string SectionTitle { get; private set; }
        public bool IsCritical { get; private set; }
        public bool HasToClearLog { get; private set; }
        public bool IsFallThrough { get; private set; }
        /// <summary>
        /// The public setter is how a step's progress through the other statuses gets recorded.
        /// </summary>
        public UpdateStepStatus Status { get; set; }
    }
}
