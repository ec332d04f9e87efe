using System;
using System.ComponentModel;
using LandaRia;
using NorriVik;

namespace MFTLicenseLib
{
    /// <summary>
    /// One machine of a product's licence summary in the activation form's grid, with the user's
    /// activate / deactivate request for it.
    /// </summary>
    public class ServerActivationItem : INotifyPropertyChanged
    {
        /// <summary>Rows the activation form shows, saved as the LicActOptions control value.</summary>
        [Flags]
        public enum ActivationDisplayOptions
        {
            Activated = 1,
            Deactivated = 2,
            Unactivated = 4
        }

        private readonly SyncLicense m_cSyncLicense;
        private bool m_RequestActivation;
        private bool m_RequestDeactivation;

        public event PropertyChangedEventHandler PropertyChanged;

        public ServerActivationItem(SyncLicense clsSyncLicense)
        {
            m_cSyncLicense = clsSyncLicense;
        }

        public SPIBase.ProductIds ProductId { get; set; }
        public string Key { get; set; }
        public string ComputerName { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string DaysRemaining { get; set; }
        public string BytesRemaining { get; set; }
        public bool FromPrimaryLicense { get; set; }
        public MELRADEXLicense.Activations_Flags ActivationFlags { get; set; }

        /// <summary>Licensed through the primary licence.</summary>
        public bool IsActivated { get; set; }

        /// <summary>Never activated: not from the primary licence (an activated or deactivated machine is).</summary>
        public bool IsUnactivated
        {
            get { return !FromPrimaryLicense; }
        }

        /// <summary>Only a machine not yet activated can be asked to activate.</summary>
        public bool AllowActivate
        {
            get { return !IsActivated; }
        }

        public bool RequestActivation
        {
            get { return m_RequestActivation; }
            set { m_RequestActivation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RequestActivation))); }
        }

        public bool RequestDeactivation
        {
            get { return m_RequestDeactivation; }
            set { m_RequestDeactivation = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RequestDeactivation))); }
        }
    }
}
