/*
 * Wraps an FtpProfile as a read-only tree object whose display name and id come straight from that
 * profile. Every edit, delete, wizard and change-tracking override throws NotSupportedException,
 * so only its name, type name, id and icon are usable.
 */
using Microsoft.Win32;
using MFTDbHubLib;
using MFTLicenseLib;
using WelreRix;
using LandaRia;
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace MFTDesktop
{
    public class FtpProfileObject : MFTObject
    {
        /// <summary>
        /// The wrapped profile; name and id are read from it on each access, so they follow later
        /// changes to it.
        /// </summary>
        private FtpProfile m_FtpProfile;

        public override string TreeNodeText => ObjectName;

        public FtpProfileObject(FtpProfile FtpProfile)
        {
            // The profile is stored before the icon name is set.
            m_FtpProfile = FtpProfile;
            SetObjectImageName();
        }

        #region Properties

        public override string ObjectName
        {
            get { return m_FtpProfile.ProfileName; }
            // The name can't be set here; it is only read from the profile.
            set { throw new NotSupportedException(); }
        }

        public override string ObjectTypeName
        {
            get { return "FtpProfile"; }
        }

        public Guid FtpProfileId => m_FtpProfile.FtpProfileId;


        #endregion

        #region Methods

        public override void ApplyUpdates(MftEntities PassedContext = null)
        {
            throw new NotSupportedException();
        }

        public override void CancelUpdates()
        {
            throw new NotSupportedException();
        }

        protected override void SetUIProperties()
        {
            throw new NotSupportedException();
        }

        protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteItem(MftEntities PassedContext = null)
        {
            throw new NotSupportedException();
        }

        public override bool CreateWithWizard(WizardOptionFlags WizardOptions = WizardOptionFlags.None)
        {
            throw new NotSupportedException();
        }

        public override PropTabItem RunWizard(ref WizardNavigation WizNav)
        {
            throw new NotSupportedException();
        }

        internal override void SetObjectImageName()
        {
            // Uses the same icon name as GeneralOptions.
            ObjectImageName = "AgentIcon";
        }


        #endregion
    }
}
