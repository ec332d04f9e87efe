/*
 * Holds the state shared between the wizard window and an object's RunWizard: the window sets the
 * requested move, and RunWizard reports next and previous availability, errors and an optional
 * data context back.
 */
namespace MFTDesktop
{
    public class WizardNavigation
    {
        const string ModuleName = "WizardNavigation";

        public enum Direction
        {
            Start,
            GoToNext,
            GoToPrevious,
            Cancel,
            Finish
        }

        public Direction NextOperation { get; set; }
        public bool HasNext { get; set; }
        public bool HasPrevious { get; set; }
        public bool HasErrors { get; set; }
        public MFTObject DataContextOverride { get; set; }

        public bool SkipApplyUpdates { get; set; }

        public bool IsNestedWizard { get; set; }
    }
}
